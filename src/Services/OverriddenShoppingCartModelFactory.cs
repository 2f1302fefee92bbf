/*
 * Extends the public ShoppingCartModelFactory for the cart's totals. The base builds the
 * OrderTotalsModel from the cart, and then its tax-rate lines go to
 * MultipleTaxesTaxService.PrepareTaxRatesAsync, whose result replaces them. There is no saved
 * order yet at this point, so the cart itself is passed in place of an order. The constructor's
 * remaining services go straight to the base.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Web.Factories;
using Nop.Web.Models.ShoppingCart;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Services;

/// <summary>
/// The cart's totals with each tax line by its name
/// </summary>
public class OverriddenShoppingCartModelFactory : ShoppingCartModelFactory
{
    private readonly MultipleTaxesTaxService _multipleTaxesTaxService;

    public OverriddenShoppingCartModelFactory(IOrderTotalCalculationService orderTotalCalculationService, IPriceFormatter priceFormatter,
        TaxSettings taxSettings, MultipleTaxesTaxService multipleTaxesTaxService)
        : base(orderTotalCalculationService, priceFormatter, taxSettings)
    {
        _multipleTaxesTaxService = multipleTaxesTaxService;
    }

    public override async Task<OrderTotalsModel> PrepareOrderTotalsModelAsync(IList<ShoppingCartItem> cart)
    {
        var model = await base.PrepareOrderTotalsModelAsync(cart);
        model.TaxRates = await _multipleTaxesTaxService.PrepareTaxRatesAsync(cart, model.TaxRates);
        return model;
    }
}
