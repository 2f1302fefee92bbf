/*
 * Implements IMultipleTaxRateService by handing each call straight to the injected
 * IRepository<MultipleTaxRate>; only the listing adds its own logic, a filter and a fixed sort
 * order, before the repository pages the result.
 */
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Services;

public class MultipleTaxRateService : IMultipleTaxRateService
{
    private readonly IRepository<MultipleTaxRate> _taxRateRepository;

    public MultipleTaxRateService(IRepository<MultipleTaxRate> taxRateRepository)
    {
        _taxRateRepository = taxRateRepository;
    }

    public Task<IPagedList<MultipleTaxRate>> GetAllTaxRatesAsync(int taxCategoryId = 0, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // A taxCategoryId of 0 turns the filter off, so the rates of all categories come back.
        // Rows sort by store, country, state, zip and then category, so the rows for one store and
        // place sit together. With the default pageSize of int.MaxValue, page 0 holds the whole
        // list.
        return _taxRateRepository.GetAllPagedAsync(query => query
            .Where(taxRate => taxCategoryId == 0 || taxRate.TaxCategoryId == taxCategoryId)
            .OrderBy(taxRate => taxRate.StoreId).ThenBy(taxRate => taxRate.CountryId).ThenBy(taxRate => taxRate.StateProvinceId)
            .ThenBy(taxRate => taxRate.Zip).ThenBy(taxRate => taxRate.TaxCategoryId), pageIndex, pageSize);
    }

    public Task<MultipleTaxRate> GetTaxRateByIdAsync(int taxRateId) => _taxRateRepository.GetByIdAsync(taxRateId);

    public Task InsertTaxRateAsync(MultipleTaxRate taxRate) => _taxRateRepository.InsertAsync(taxRate);

    public Task UpdateTaxRateAsync(MultipleTaxRate taxRate) => _taxRateRepository.UpdateAsync(taxRate);

    public Task DeleteTaxRateAsync(MultipleTaxRate taxRate) => _taxRateRepository.DeleteAsync(taxRate);
}
