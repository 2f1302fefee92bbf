/*
 * Replaces the cart subtotal's tax-rate breakdown with one built from MultipleTaxesTaxService,
 * keeping the base calculation's four amounts unchanged. Each cart line's product price times
 * quantity is run through GetProductPriceTaxRatesAsync. The amount of each positive rate it
 * returns is then summed into one entry per distinct rate, so every tax stays listed under its own
 * rate instead of under a combined one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Services;

/// <summary>
/// Order totals whose subtotal keeps its tax amounts by each tax's own rate (5 and 7, not 12),
/// so that MultipleTaxProvider merges the shipping and fee taxes into them
/// </summary>
public class MultipleTaxesOrderTotalCalculationService : OrderTotalCalculationService
{
    private readonly MultipleTaxesTaxService _multipleTaxesTaxService;

    public MultipleTaxesOrderTotalCalculationService(ICustomerService customerService, IProductService productService,
        IRepository<ShippingMethod> shippingMethodRepository, IStoreContext storeContext, ITaxService taxService,
        MultipleTaxesTaxService multipleTaxesTaxService)
        : base(customerService, productService, shippingMethodRepository, storeContext, taxService)
    {
        _multipleTaxesTaxService = multipleTaxesTaxService;
    }

    public override async Task<(decimal subTotal, decimal subTotalExclTax, decimal subTotalInclTax, decimal subTotalTax, SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
    {
        // Only the base's rate dictionary is discarded. The totals returned are still the base's,
        // so the rebuilt amounts need not add up exactly to subTotalTax.
        var (subTotal, subTotalExclTax, subTotalInclTax, subTotalTax, _) = await base.GetShoppingCartSubTotalAsync(cart, includingTax);
        var customer = await GetCustomerAsync(cart);
        var taxRates = new SortedDictionary<decimal, decimal>();
        foreach (var item in cart)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            // The amount taxed is the product's own Price times the quantity, not the line's
            // computed subtotal. Any price adjustment the base calculation makes for a line is
            // therefore not reflected in these amounts.
            var (_, itemTaxRates) = await _multipleTaxesTaxService.GetProductPriceTaxRatesAsync(product, product.Price * item.Quantity, customer);
            // Zero rates are dropped, and a rate that appears on several lines adds up. For
            // example, one line taxed 1.00 at 5 and 1.40 at 7, plus another taxed 0.50 at 5, gives
            // {5: 1.50, 7: 1.40}, kept in ascending rate order by the SortedDictionary.
            foreach (var taxRate in itemTaxRates.Where(taxRate => taxRate.Rate > decimal.Zero))
                taxRates[taxRate.Rate] = taxRates.GetValueOrDefault(taxRate.Rate) + taxRate.Amount;
        }

        return (subTotal, subTotalExclTax, subTotalInclTax, subTotalTax, taxRates);
    }
}
