/*
 * Deletes the multiple tax rates of a tax category when that category is deleted, so no stored
 * rate is left referring to it. The handler reads the category from the deleted-entity event,
 * fetches that category's rates through the tax rate service and deletes them one by one.
 */
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Tax.MultipleTaxes.Services;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Services.Events;

namespace MelveVo.Plugin.Misc.Tax.MultipleTaxes.Caching;

/// <summary>
/// Represents an event consumer to tax categories cache
/// </summary>
public class TaxCategoryEventConsumer : IConsumer<EntityDeletedEvent<TaxCategory>>
{
    #region Fields

    private readonly IMultipleTaxRateService _taxRateService;

    #endregion

    #region Ctor

    public TaxCategoryEventConsumer(IMultipleTaxRateService taxRateService)
    {
        _taxRateService = taxRateService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Handle entity deleted event
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    public async Task HandleEventAsync(EntityDeletedEvent<TaxCategory> eventMessage)
    {
        // An event that is null or carries no entity is ignored.
        var taxCategory = eventMessage?.Entity;
        if (taxCategory == null)
            return;

        // ToList holds the whole set of rates before the loop starts deleting them.
        var taxRates = (await _taxRateService.GetAllTaxRatesAsync(taxCategory.Id, 0, int.MaxValue)).ToList();
        foreach (var taxRate in taxRates)
        {
            // Each rate goes through the service's own delete call, one call per rate.
            await _taxRateService.DeleteTaxRateAsync(taxRate);
        }
    }

    #endregion
}
