/*
 * Extends the public OrderModelFactory for the order details page. The base must run first,
 * because its TaxRates list is the input that MultipleTaxesTaxService.PrepareTaxRatesAsync
 * receives together with the order. The returned lines replace the base's, and every other field
 * of the model stays as the base built it.
 */
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Web.Factories;
using Nop.Web.Models.Order;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Services;

/// <summary>
/// The order details page with each tax line by its name
/// </summary>
public class OverriddenOrderModelFactory : OrderModelFactory
{
    private readonly MultipleTaxesTaxService _multipleTaxesTaxService;

    public OverriddenOrderModelFactory(IOrderService orderService, IPriceFormatter priceFormatter, TaxSettings taxSettings,
        MultipleTaxesTaxService multipleTaxesTaxService)
        : base(orderService, priceFormatter, taxSettings)
    {
        _multipleTaxesTaxService = multipleTaxesTaxService;
    }

    public override async Task<OrderDetailsModel> PrepareOrderDetailsModelAsync(Order order)
    {
        var model = await base.PrepareOrderDetailsModelAsync(order);
        model.TaxRates = await _multipleTaxesTaxService.PrepareTaxRatesAsync(order, model.TaxRates);
        return model;
    }
}
