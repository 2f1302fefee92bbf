/*
 * Extends the nopCommerce TaxService so that product prices and the tax lines shown on carts and
 * orders can carry up to three named taxes from the plugin's MultipleTaxProvider. GetTaxRatesAsync
 * loads that provider for the current store, decides taxability from the base exemption checks,
 * and produces three rate entries. GetProductPriceTaxRatesAsync turns those entries into per-tax
 * amounts and an adjusted price. The three PrepareTaxRatesAsync overloads gather the distinct tax
 * categories of a cart or order, copy the incoming rate lines, and pass them to
 * PrepareTaxRateChangedAsync, which relabels each line whose rate text matches a provider
 * percentage with that tax's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;
using MelveVo.Plugin.Tax.MultipleTaxes.Logger;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using Nop.Web.Models.Order;
using Nop.Web.Models.ShoppingCart;
using System.Text;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Services
{
    public class MultipleTaxesTaxService : TaxService
    {
        #region Fields

        private readonly ILocalizationService _localizationService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IProductService _productService;
        private readonly IOrderService _orderService;
        private MultipleTaxesSettings _multipleTaxesSettings;
        /// <summary>
        /// Read from the settings once in the constructor, so a later change to showDebugInfo does
        /// not switch LogMessageAsync on or off.
        /// </summary>
        private readonly bool _showDebugInfo = false;
        private readonly ZENDATRALogger ZENDATRA_Logger;

        #endregion

        #region Ctor

        public MultipleTaxesTaxService(AddressSettings addressSettings,
            CustomerSettings customerSettings,
            IAddressService addressService,
            ICountryService countryService,
            ICustomerService customerService,
            IEventPublisher eventPublisher,
            IGenericAttributeService genericAttributeService,
            IGeoLookupService geoLookupService,
            ILogger logger,
            IStateProvinceService stateProvinceService,
            IStoreContext storeContext,
            ITaxPluginManager taxPluginManager,
            IWebHelper webHelper,
            IWorkContext workContext,
            ShippingSettings shippingSettings,
            TaxSettings taxSettings,
            ILocalizationService localizationService,
            IPriceFormatter priceFormatter,
            IProductService productService, 
            IOrderService orderService,
            MultipleTaxesSettings multipleTaxesSettings)
            : base(addressSettings, customerSettings,
                  addressService, countryService, customerService,
                  eventPublisher, genericAttributeService, geoLookupService,
                  logger, stateProvinceService, storeContext,
                  taxPluginManager, webHelper, workContext,
                  shippingSettings, taxSettings)
        {
            this._localizationService = localizationService;
            this._priceFormatter = priceFormatter;
            this._productService = productService;
            this._orderService = orderService;
            this._multipleTaxesSettings = multipleTaxesSettings;
            this._showDebugInfo = multipleTaxesSettings.showDebugInfo;
            // The logger gets the same flag, so its own behaviour follows the debug setting
            // captured here.
            this.ZENDATRA_Logger = new ZENDATRALogger(this._showDebugInfo);
        }

        #endregion

        #region Utility

        /// <summary>
        /// Does nothing unless the debug flag was set at construction, so callers can build and
        /// pass messages without checking the setting first.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            if (this._showDebugInfo)
            {
                await ZENDATRA_Logger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Returns the raw rates and a taxability flag, with no amounts filled in;
        /// GetProductPriceTaxRatesAsync sets the amounts and zeroes the rates when isTaxable is
        /// false.
        /// </summary>
        protected virtual async Task<(IList<TaxRateAmount> taxRates, bool isTaxable)> GetTaxRatesAsync(Product product, int taxCategoryId,
            Customer customer, decimal price)
        {
            var taxRates = new List<TaxRateAmount>();
            var isTaxable = true;

            // Loads the plugin registered under PluginLog.SystemName for this customer and store.
            // If nothing loads, an empty list is returned with isTaxable still true, so the caller
            // computes no per-tax amounts.
            var activeTaxProvider = (MultipleTaxProvider)await _taxPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName, customer, (await _storeContext.GetCurrentStoreAsync()).Id);

            if (activeTaxProvider == null)
                return (taxRates, isTaxable);

            //construct the tax request from the specific parameters
            var calculateTaxRequest = await PrepareTaxRateRequestAsync(product, taxCategoryId, customer, price);

            // Exemption only clears isTaxable, and the provider is still queried below, so the
            // caller gets the tax names back with their rates and amounts set to zero.
            if (await IsTaxExemptAsync(product, calculateTaxRequest.Customer))
            {
                //when tax exempt, the tax rate is 0%
                isTaxable = false;
            }
            else
            {
                // The VAT exemption applies only when EU VAT is enabled in the tax settings, and
                // it is checked against the address and customer resolved into the request.
                var shouldVatBeIgnored = _taxSettings.EuVatEnabled && await IsVatExemptAsync(calculateTaxRequest.Address, calculateTaxRequest.Customer);
                if (shouldVatBeIgnored)
                    //when tax exempt, the tax rate is 0%
                    isTaxable = false;
            }

            //get VAT rate
            var taxRateComputed = await activeTaxProvider.GetTaxRatesAsync(calculateTaxRequest);

            // When the provider returns a result, all three entries are added even if a percentage
            // is zero or a name is empty; callers sum the three rates.
            if (taxRateComputed != null)
            {
                taxRates.Add(new TaxRateAmount
                {
                    Name = taxRateComputed.Name,
                    Rate = taxRateComputed.Percentage
                });

                taxRates.Add(new TaxRateAmount
                {
                    Name = taxRateComputed.Name2,
                    Rate = taxRateComputed.Percentage2
                });

                taxRates.Add(new TaxRateAmount
                {
                    Name = taxRateComputed.Name3,
                    Rate = taxRateComputed.Percentage3
                });
            }

            return (taxRates, isTaxable);
        }

        public virtual async Task<(decimal price, IList<TaxRateAmount> taxRates)> GetProductPriceTaxRatesAsync(Product product, decimal price, Customer customer)
        {
            // Uses tax category 0 and takes the inclusive or exclusive pricing mode from the
            // store's PricesIncludeTax setting.
            return await GetProductPriceTaxRatesAsync(product, 0, price, customer, _taxSettings.PricesIncludeTax);
        }

        public virtual async Task<(decimal price, IList<TaxRateAmount> taxRates)>
            GetProductPriceTaxRatesAsync(Product product, int taxCategoryId,
            decimal price, Customer customer, bool priceIncludesTax)
        {
            //no need to calculate tax rate if passed "price" is 0
            if (price == decimal.Zero)
                return (decimal.Zero, new List<TaxRateAmount>());

            // A zero price has already returned with an empty list, so the provider is only
            // consulted for prices that are not zero.
            var (taxRates, isTaxable) = await GetTaxRatesAsync(product, taxCategoryId, customer, price);

            // The combined rate is taken before any zeroing below, so removing tax from a gross
            // price of an exempt customer uses the real combined rate.
            var sumTax = taxRates.Sum(t => t.Rate);

            if (priceIncludesTax)
            {
                //price includes tax

                if (!isTaxable)
                {
                    //remove tax
                    price = CalculatePrice(price, sumTax, false);
                }
                else
                {
                    foreach (var taxRate in taxRates)
                    {
                        // Splits a gross price among the taxes in proportion to their rates. For
                        // example, a price of 115 with rates 5 and 10 gives a sumTax of 15, so the
                        // amounts are 115/115*5 = 5 and 115/115*10 = 10. The price stays 115.
                        taxRate.Amount = price / (100 + sumTax) * taxRate.Rate;
                    }
                }
            }
            else
            {
                //price doesn't include tax

                //add tax
                if (isTaxable)
                {
                    foreach (var taxRate in taxRates)
                    {
                        // Each amount is a plain percentage of the net price. For example, 100
                        // with rates 5 and 10 gives amounts of 5 and 10.
                        taxRate.Amount = price * taxRate.Rate / 100;
                    }

                    // After the amounts are taken from the net price, the price itself is raised
                    // by the combined percentage through the base CalculatePrice.
                    price = CalculatePrice(price, sumTax, true);
                }
            }

            // Exempt results keep one entry per tax name but carry a rate and amount of zero,
            // whichever pricing mode applied above.
            if (!isTaxable)
            {
                foreach (var taxRate in taxRates)
                {
                    taxRate.Rate = decimal.Zero;
                    taxRate.Amount = decimal.Zero;
                }
            }

            return (price, taxRates);
        }

        /// <summary>
        /// Rewrites displayed tax lines, whose Rate holds formatted text, into lines labelled with
        /// provider tax names. The passed list is changed, because matched entries are removed from
        /// it, so callers pass a copy. If the provider cannot be loaded it returns an empty list,
        /// and callers then keep their original lines.
        /// </summary>
        private async Task<IList<TaxRateChanged>> PrepareTaxRateChangedAsync(Customer customer, Product product, IList<int> taxCategoryIds, IList<TaxRateChanged> taxRates)
        {
            var activeTaxProvider = (MultipleTaxProvider)await _taxPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName, customer, (await _storeContext.GetCurrentStoreAsync()).Id);

            if (activeTaxProvider == null)
                return new List<TaxRateChanged>();

            var logContent = new StringBuilder();

            // The log text is built on every call; it is only written out at the end when debug
            // output is on.
            logContent.AppendLine($"Taxes before recalculate: {taxRates.Count()}");

            foreach (var tr in taxRates)
            {
                logContent.AppendLine($"[{tr.Rate}]-[{tr.Value}");
            }

            var multipleTaxRates = new List<MultipleTaxRate>();

            // Each distinct category is queried with the same product the caller passed and a
            // price of zero, because only the percentages and names are needed here.
            foreach (var taxCategoryId in taxCategoryIds)
            {
                //construct the tax request from the specific parameters
                var calculateTaxRequest = await PrepareTaxRateRequestAsync(product, taxCategoryId, customer, decimal.Zero);

                var taxRateComputed = await activeTaxProvider.GetTaxRatesAsync(calculateTaxRequest);

                if (taxRateComputed != null)
                    multipleTaxRates.Add(taxRateComputed);
            }

            logContent.AppendLine($"Taxes collected by the Tax Provider: {multipleTaxRates.Count()}");

            foreach (var mtr in multipleTaxRates)
            {
                logContent.AppendLine($"[{mtr.Percentage}]-[{mtr.Percentage2}]-[{mtr.Percentage3}");
            }

            var taxRatesNewValue = new List<TaxRateChanged>();

            foreach (var mt in multipleTaxRates)
            {
                if (mt.Percentage != decimal.Zero)
                {
                    // Matching works on strings: the provider percentage is formatted with the
                    // same price formatter used for display and compared with the line's Rate
                    // text. A zero percentage is skipped, so it can never claim a line.
                    var taxRateOld = taxRates.FirstOrDefault(r => r.Rate.Equals(_priceFormatter.FormatTaxRate(mt.Percentage)));

                    if (taxRateOld != null)
                    {
                        taxRatesNewValue.Add(new TaxRateChanged
                        {
                            Rate = $"{mt.Name} ({taxRateOld.Rate}",
                            Value = taxRateOld.Value
                        });

                        // Removing the matched line stops a second category with the same
                        // percentage from relabelling it again, and keeps it out of the leftover
                        // pass below.
                        taxRates.Remove(taxRateOld);
                    }
                }

                if (mt.Percentage2 != decimal.Zero)
                {
                    var taxRateOld = taxRates.FirstOrDefault(r => r.Rate.Equals(_priceFormatter.FormatTaxRate(mt.Percentage2)));

                    if (taxRateOld != null)
                    {
                        taxRatesNewValue.Add(new TaxRateChanged
                        {
                            Rate = $"{mt.Name2} ({taxRateOld.Rate}",
                            Value = taxRateOld.Value
                        });

                        taxRates.Remove(taxRateOld);
                    }
                }

                if (mt.Percentage3 != decimal.Zero)
                {
                    var taxRateOld = taxRates.FirstOrDefault(r => r.Rate.Equals(_priceFormatter.FormatTaxRate(mt.Percentage3)));

                    if (taxRateOld != null)
                    {
                        taxRatesNewValue.Add(new TaxRateChanged
                        {
                            Rate = $"{mt.Name3} ({taxRateOld.Rate}",
                            Value = taxRateOld.Value
                        });

                        taxRates.Remove(taxRateOld);
                    }
                }
            }

            // Lines that no provider rate matched are kept unchanged, except those whose text is
            // exactly "0%", which are dropped.
            foreach (var taxRateNotChanged in taxRates)
            {
                if (!taxRateNotChanged.Rate.Equals("0%"))
                {
                    taxRatesNewValue.Add(new TaxRateChanged
                    {
                        Rate = taxRateNotChanged.Rate,
                        Value = taxRateNotChanged.Value
                    });
                }
            }


            logContent.AppendLine("Taxes After recalculate:");

            foreach (var tr in taxRatesNewValue)
            {
                logContent.AppendLine($"[{tr.Rate}]-[{tr.Value}");
            }

            // Both this settings flag and the flag captured at construction must be on for the log
            // to be written.
            if (this._multipleTaxesSettings.showDebugInfo)
            {
                await this.LogMessageAsync(logContent.ToString());
            }

            return taxRatesNewValue;
        }

        /// <summary>
        /// Builds the tax lines for cart totals. It collects the distinct tax categories of the
        /// cart items and returns either the relabelled lines or, when relabelling yields nothing,
        /// the lines it was given.
        /// </summary>
        public virtual async Task<IList<OrderTotalsModel.TaxRate>> PrepareTaxRatesAsync(IList<ShoppingCartItem> cart, IList<OrderTotalsModel.TaxRate> taxRates)
        {
            Customer customer = null;
            Product product = null;

            var taxCategoryIds = new List<int>();

            foreach (ShoppingCartItem item in cart)
            {
                // The customer is looked up from the first item whose customer can be found; later
                // items reuse it.
                if (customer == null)
                    customer = await _customerService.GetCustomerByIdAsync(item.CustomerId);

                // A tax-exempt customer gets an empty list, so no tax lines are shown for the
                // cart.
                if (customer != null && customer.IsTaxExempt)
                    return new List<OrderTotalsModel.TaxRate>();

                // After the loop, product holds the last item's product, and that product is the
                // one used for every category request.
                product = await _productService.GetProductByIdAsync(item.ProductId);

                // Duplicate categories are skipped, so each category is sent to the provider only
                // once.
                if (!taxCategoryIds.Any(t => t == product.TaxCategoryId))
                {
                    taxCategoryIds.Add(product.TaxCategoryId);
                }
            }

            var newTaxRates = new List<TaxRateChanged>();

            // The incoming model lines are copied into TaxRateChanged objects so that the removals
            // in PrepareTaxRateChangedAsync do not alter the caller's list.
            foreach (var taxRate in taxRates)
            {
                newTaxRates.Add(new TaxRateChanged
                {
                    Rate = taxRate.Rate,
                    Value = taxRate.Value
                });
            }

            var taxRatesNewValue = await PrepareTaxRateChangedAsync(customer, product, taxCategoryIds, newTaxRates);

            // An empty result occurs when the provider did not load or every line was dropped as
            // "0%"; in both cases the original lines are returned.
            if (taxRatesNewValue.Any())
            {
                var newTaxRate = new List<OrderTotalsModel.TaxRate>();

                foreach (var tr in taxRatesNewValue)
                {
                    newTaxRate.Add(new OrderTotalsModel.TaxRate
                    {
                        Rate = tr.Rate,
                        Value = tr.Value
                    });
                }

                return newTaxRate;
            }
            else
            {
                return taxRates;
            }
        }

        /// <summary>
        /// Order-details version of the cart overload. It reads the customer and items from the
        /// stored order instead of the cart.
        /// </summary>
        public virtual async Task<IList<OrderDetailsModel.TaxRate>> PrepareTaxRatesAsync(Order order, IList<OrderDetailsModel.TaxRate> taxRates)
        {
            Product product = null;

            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

            // A missing or tax-exempt customer yields an empty list, so no tax lines are shown.
            if ((customer == null) || customer.IsTaxExempt)
                return new List<OrderDetailsModel.TaxRate>();

            var taxCategoryIds = new List<int>();

            var items = await _orderService.GetOrderItemsAsync(order.Id);

            // A null item collection is treated as an order with no items.
            foreach (OrderItem item in items ?? new List<Nop.Core.Domain.Orders.OrderItem>())
            {
                product = await _productService.GetProductByIdAsync(item.ProductId);

                // Items whose product cannot be found add no category.
                if (product != null && !taxCategoryIds.Any(t => t == product.TaxCategoryId))
                {
                    taxCategoryIds.Add(product.TaxCategoryId);
                }
            }

            // Product is whatever the last item's lookup returned. If that lookup failed, or the
            // order has no items, an empty list is returned even when earlier items had products.
            if (product == null)
                return new List<OrderDetailsModel.TaxRate>();

            // This is a copy for the same reason as in the cart overload:
            // PrepareTaxRateChangedAsync removes matched entries from the list it receives.
            var newTaxRates = new List<TaxRateChanged>();

            foreach (var taxRate in taxRates)
            {
                newTaxRates.Add(new TaxRateChanged
                {
                    Rate = taxRate.Rate,
                    Value = taxRate.Value
                });
            }

            var taxRatesNewValue = await PrepareTaxRateChangedAsync(customer, product, taxCategoryIds, newTaxRates);

            // Falls back to the lines passed in when relabelling produced nothing.
            if (taxRatesNewValue.Any())
            {
                var newTaxRate = new List<OrderDetailsModel.TaxRate>();

                foreach (var tr in taxRatesNewValue)
                {
                    newTaxRate.Add(new OrderDetailsModel.TaxRate
                    {
                        Rate = tr.Rate,
                        Value = tr.Value
                    });
                }

                return newTaxRate;
            }
            else
            {
                return taxRates;
            }
        }

        /// <summary>
        /// Same flow as the order-details overload, but for the admin order model. It has no null
        /// checks on the customer, the item collection or each product, and no early return when no
        /// product was found.
        /// </summary>
        public virtual async Task<IList<Nop.Web.Areas.Admin.Models.Orders.OrderModel.TaxRate>> PrepareTaxRatesAsync(Order order, IList<Nop.Web.Areas.Admin.Models.Orders.OrderModel.TaxRate> taxRates)
        {
            Product product = null;

            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

            if (customer.IsTaxExempt)
                return new List<Nop.Web.Areas.Admin.Models.Orders.OrderModel.TaxRate>();

            var taxCategoryIds = new List<int>();

            var items = await _orderService.GetOrderItemsAsync(order.Id);

            foreach (OrderItem item in items)
            {
                product = await _productService.GetProductByIdAsync(item.ProductId);

                // Each order item's category is added once, and the product from the last item is
                // passed on for all category requests.
                if (!taxCategoryIds.Any(t => t == product.TaxCategoryId))
                {
                    taxCategoryIds.Add(product.TaxCategoryId);
                }
            }

            var newTaxRates = new List<TaxRateChanged>();

            foreach (var taxRate in taxRates)
            {
                newTaxRates.Add(new TaxRateChanged
                {
                    Rate = taxRate.Rate,
                    Value = taxRate.Value
                });
            }

            var taxRatesNewValue = await PrepareTaxRateChangedAsync(customer, product, taxCategoryIds, newTaxRates);

            // As in the other overloads, the original admin lines are returned unchanged when the
            // relabelled list is empty.
            if (taxRatesNewValue.Any())
            {
                var newTaxRate = new List<Nop.Web.Areas.Admin.Models.Orders.OrderModel.TaxRate>();

                foreach (var tr in taxRatesNewValue)
                {
                    newTaxRate.Add(new Nop.Web.Areas.Admin.Models.Orders.OrderModel.TaxRate
                    {
                        Rate = tr.Rate,
                        Value = tr.Value
                    });
                }

                return newTaxRate;
            }
            else
            {
                return taxRates;
            }
        }
        #endregion
    }
}
