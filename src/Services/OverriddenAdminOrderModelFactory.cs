/*
 * Extends the admin OrderModelFactory by letting the base build the order model first. It then
 * passes the order and the base's tax-rate lines to MultipleTaxesTaxService.PrepareTaxRatesAsync
 * and puts the returned lines in their place, leaving every other field as the base set it.
 */
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Models.Orders;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Services;

/// <summary>
/// The admin order page with each tax line by its name
/// </summary>
public class OverriddenAdminOrderModelFactory : OrderModelFactory
{
    private readonly MultipleTaxesTaxService _multipleTaxesTaxService;

    public OverriddenAdminOrderModelFactory(IOrderService orderService, IPriceFormatter priceFormatter, MultipleTaxesTaxService multipleTaxesTaxService)
        : base(orderService, priceFormatter)
    {
        _multipleTaxesTaxService = multipleTaxesTaxService;
    }

    public override async Task<OrderModel> PrepareOrderModelAsync(Order order)
    {
        var model = await base.PrepareOrderModelAsync(order);
        model.TaxRates = await _multipleTaxesTaxService.PrepareTaxRatesAsync(order, model.TaxRates);
        return model;
    }
}
