/*
 * Overrides only the protected hook in which PdfService builds an invoice's tax lines. The base's
 * list for the order is built first and then passed with the order to
 * MultipleTaxesTaxService.PrepareTaxRatesAsync, whose result is returned as the invoice's tax
 * lines.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Web.Models.Order;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Services;

/// <summary>
/// The invoice with each tax line by its name
/// </summary>
public class OverriddenPdfService : PdfService
{
    private readonly MultipleTaxesTaxService _multipleTaxesTaxService;

    public OverriddenPdfService(IOrderService orderService, IPriceFormatter priceFormatter, IProductService productService,
        MultipleTaxesTaxService multipleTaxesTaxService)
        : base(orderService, priceFormatter, productService)
    {
        _multipleTaxesTaxService = multipleTaxesTaxService;
    }

    protected override async Task<IList<OrderDetailsModel.TaxRate>> PrepareTaxRatesAsync(Order order)
    {
        return await _multipleTaxesTaxService.PrepareTaxRatesAsync(order, await base.PrepareTaxRatesAsync(order));
    }
}
