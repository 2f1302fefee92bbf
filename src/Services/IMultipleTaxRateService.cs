/*
 * Declares the storage operations on MultipleTaxRate rows that MultipleTaxRateService implements
 * over a repository: a paged listing filtered by category, lookup by id, insert, update and
 * delete.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Services;

public interface IMultipleTaxRateService
{
    /// <summary>The rates of a tax category (0: of every category)</summary>
    Task<IPagedList<MultipleTaxRate>> GetAllTaxRatesAsync(int taxCategoryId = 0, int pageIndex = 0, int pageSize = int.MaxValue);

    Task<MultipleTaxRate> GetTaxRateByIdAsync(int taxRateId);

    Task InsertTaxRateAsync(MultipleTaxRate taxRate);

    Task UpdateTaxRateAsync(MultipleTaxRate taxRate);

    Task DeleteTaxRateAsync(MultipleTaxRate taxRate);
}
