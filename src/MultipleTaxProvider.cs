/*
 * Acts as a store tax provider plugin: it works out tax rates from a cached list of configured
 * rate records, totals the taxes on a cart, adds admin menu entries, and handles install,
 * uninstall and update. Both rate lookups load every record through the static cache, filter by
 * country, tax category, store, state and zip (0 or blank means "any"), and keep the most specific
 * match. GetTaxTotalAsync takes the product subtotal taxes from the order total calculation
 * service, adds shipping and payment fee taxes computed through MultipleTaxesTaxService, and sums
 * amounts per rate. It stores the result in the current HTTP request's items so later calls in the
 * same request reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;
using MelveVo.Plugin.Tax.MultipleTaxes.Infrastructure.Cache;
using MelveVo.Plugin.Tax.MultipleTaxes.Logger;
using MelveVo.Plugin.Tax.MultipleTaxes.Services;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Framework.Menu;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Tax.MultipleTaxes
{
    /// <summary>
    /// Serves as the plugin entry point and as the tax provider itself, so one instance answers
    /// both rate lookups and cart tax totals.
    /// </summary>
    public class MultipleTaxProvider : BasePlugin, IMiscPlugin, IAdminMenuPlugin, ITaxProvider
    {
        private readonly IActionContextAccessor _actionContextAccessor;
        private readonly IMultipleTaxRateService _multipleTaxRateService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IPaymentService _paymentService;
        private readonly IWebHelper _webHelper;
        private readonly TaxSettings _taxSettings;
        /// <summary>
        /// Read once from the settings in the constructor, so changing showDebugInfo affects only
        /// instances created afterwards.
        /// </summary>
        private bool _debug;
        /// <summary>
        /// Built with the same debug flag, and every log call is also guarded by _debug through
        /// LogMessageAsync.
        /// </summary>
        private readonly ZENDATRALogger _logger;

        public MultipleTaxProvider(
            IActionContextAccessor actionContextAccessor,
            IMultipleTaxRateService multipleTaxRateService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IGenericAttributeService genericAttributeService,
            IStaticCacheManager staticCacheManager,
            IPaymentService paymentService,
            IWebHelper webHelper,
            TaxSettings taxSettings, 
            MultipleTaxesSettings multipleTaxesSettings)
        {
            _actionContextAccessor = actionContextAccessor;
            _multipleTaxRateService = multipleTaxRateService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _genericAttributeService = genericAttributeService;
            _staticCacheManager = staticCacheManager;
            _paymentService = paymentService;
            _webHelper = webHelper;
            _taxSettings = taxSettings;
            _debug = multipleTaxesSettings.showDebugInfo;
            _logger = new ZENDATRALogger(_debug);
        }

        #region ITaxProvider

        public override string GetConfigurationPageUrl()
        {
            return $"{_webHelper.GetStoreLocation()}Admin/MultipleTaxesSettings/Configure";
        }


        /// <summary>
        /// Returns a result with an error when there is no address, an empty result (rate 0) for
        /// tax-exempt customers, and otherwise the summed percentages of the best matching record,
        /// or 0 when none matches.
        /// </summary>
        public async Task<TaxRateResult> GetTaxRateAsync(TaxRateRequest taxRateRequest)
        {
            var result = new TaxRateResult();
            if (taxRateRequest.Address == null)
            {
                result.Errors.Add("Address is not set");
                return result;
            }
            if (taxRateRequest.Customer.IsTaxExempt)
            {
                return result;
            }

            // The same shared key is used by GetTaxRatesAsync, so both lookups read one cached
            // list.
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.All_Taxrates_CacheKey);

            // On a cache miss, the factory loads all rate records from the service and
            // materialises them into a list, which is then kept under the shared key.
            var rates = await _staticCacheManager.GetAsync(cacheKey, async () => (await _multipleTaxRateService.GetAllTaxRatesAsync()).ToList());

            var storeId = taxRateRequest.CurrentStoreId;
            var taxCategoryId = taxRateRequest.TaxCategoryId;
            var countryId = taxRateRequest.Address.CountryId;
            var stateProvinceId = taxRateRequest.Address.StateProvinceId;
            // Trimmed so that surrounding spaces do not stop a match, and a missing zip becomes
            // empty, so it only matches records whose zip is blank.
            var zip = taxRateRequest.Address.ZipPostalCode?.Trim() ?? string.Empty;


            // False sorts before true, so specific values win in order of priority: store first,
            // then state, then zip. With a request for store 2 and state 5, a record with store 2
            // and any state beats one with any store and state 5, because store is compared first.
            // Tax category is not a sort key, and OrderBy is stable, so a specific-category record
            // and an any-category record that tie are picked by their order in the cached list.
            var foundRecord = rates
                .Where(taxRate => taxRate.CountryId == countryId && (taxRate.TaxCategoryId == taxCategoryId || taxRate.TaxCategoryId == 0))
                .Where(taxRate => storeId == taxRate.StoreId || taxRate.StoreId == 0)
                .Where(taxRate => stateProvinceId == taxRate.StateProvinceId || taxRate.StateProvinceId == 0)
                .Where(taxRate => string.IsNullOrWhiteSpace(taxRate.Zip) || taxRate.Zip.Equals(zip, StringComparison.InvariantCultureIgnoreCase))
                .OrderBy(r => r.StoreId == 0)
                .ThenBy(r => r.StateProvinceId == 0)
                .ThenBy(r => string.IsNullOrEmpty(r.Zip))
                .FirstOrDefault();

            if (foundRecord != null)
            {
                // A record can carry up to three component percentages; the provider reports their
                // sum as one rate, e.g. 5 + 9.975 + 0 gives 14.975.
                result.TaxRate = foundRecord.Percentage + foundRecord.Percentage2 + foundRecord.Percentage3;
            }

            return result;
        }


        /// <summary>
        /// Runs the same selection as GetTaxRateAsync but returns the matching record itself, so
        /// callers can read the separate percentages. It returns null when there is no address or
        /// no match, and applies no tax-exempt check.
        /// </summary>
        public async Task<MultipleTaxRate> GetTaxRatesAsync(TaxRateRequest taxRateRequest)
        {
            if (taxRateRequest.Address == null)
            {
                return null;
            }

            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.All_Taxrates_CacheKey);

            var rates = await _staticCacheManager.GetAsync(cacheKey, async () => (await _multipleTaxRateService.GetAllTaxRatesAsync()).ToList());

            var storeId = taxRateRequest.CurrentStoreId;
            var taxCategoryId = taxRateRequest.TaxCategoryId;
            var countryId = taxRateRequest.Address.CountryId;
            var stateProvinceId = taxRateRequest.Address.StateProvinceId;
            var zip = taxRateRequest.Address.ZipPostalCode?.Trim() ?? string.Empty;


            return rates
                .Where(taxRate => taxRate.CountryId == countryId && (taxRate.TaxCategoryId == taxCategoryId || taxRate.TaxCategoryId == 0))
                .Where(taxRate => storeId == taxRate.StoreId || taxRate.StoreId == 0)
                .Where(taxRate => stateProvinceId == taxRate.StateProvinceId || taxRate.StateProvinceId == 0)
                .Where(taxRate => string.IsNullOrWhiteSpace(taxRate.Zip) || taxRate.Zip.Equals(zip, StringComparison.InvariantCultureIgnoreCase))
                .OrderBy(r => r.StoreId == 0)
                .ThenBy(r => r.StateProvinceId == 0)
                .ThenBy(r => string.IsNullOrEmpty(r.Zip))
                .FirstOrDefault();
        }


        /// <summary>
        /// Builds the total in three parts: product taxes, shipping taxes (when shipping is
        /// taxable) and payment fee taxes (when the fee is used and taxable). It merges each part's
        /// amounts into one per-rate map, then clamps a negative total to 0.
        /// </summary>
        public async Task<TaxTotalResult> GetTaxTotalAsync(TaxTotalRequest taxTotalRequest)
        {
            var sb = new StringBuilder();
            if (_debug)
            {
                sb.AppendLine("**TAXES**");
            }

            // The key includes the fee flag, so requests with and without the payment fee are
            // cached separately, e.g. "GetTaxTotalAsync-True".
            var cacheKey = $"{nameof(GetTaxTotalAsync)}-{taxTotalRequest.UsePaymentMethodAdditionalFee}";
            // Needs an active action context; outside a web request ActionContext would be null
            // here. Only a value of the expected type is reused.
            if (_actionContextAccessor.ActionContext.HttpContext.Items.TryGetValue(cacheKey, out var result))
            {
                if (result is TaxTotalResult taxTotalResult)
                {
                    return taxTotalResult;
                }
            }

            // Resolved from the engine on each call rather than injected.
            var taxService = EngineContext.Current.Resolve<MultipleTaxesTaxService>();

            // Keyed by rate percentage with the summed tax amount as the value, kept in ascending
            // rate order.
            var taxRates = new SortedDictionary<decimal, decimal>();

            // Only the per-rate tax map from the subtotal is used; its amounts form the product
            // tax part and seed the per-rate map.
            var (shoppingCartSubTotal, _, _, _, subTotalTaxRates) =
                await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(taxTotalRequest.ShoppingCart, false);

            decimal shoppingProductTaxes = 0;
            foreach (var pair in subTotalTaxRates)
            {
                var rate = pair.Key;
                var value = pair.Value;

                shoppingProductTaxes += value;

                // Same add-or-sum logic as MergeTaxRates, applied to the dictionary pairs from the
                // subtotal.
                if (!taxRates.ContainsKey(rate))
                {
                    taxRates.Add(rate, value);
                }
                else
                {
                    taxRates[rate] = taxRates[rate] + value;
                }
            }

            if (_debug)
            {
                sb.AppendLine("productrates:");
                foreach (var pair in subTotalTaxRates)
                {
                    var rate = pair.Key;
                    var value = pair.Value;
                    sb.AppendLine($"rate: {rate}, tax: {value}");
                }
            }

            decimal shippingTotalTaxes = 0;
            if (_taxSettings.ShippingIsTaxable)
            {
                // Both shipping totals are fetched and both must have a value to continue, but
                // only the first is passed on to the rate calculation.
                var (shoppingCartShippingBase, _, _) =
                        await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(taxTotalRequest.ShoppingCart,
                            false);
                var (shoppingCartShippingExclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(
                    taxTotalRequest.ShoppingCart, true);

                if (shoppingCartShippingBase.HasValue && shoppingCartShippingExclTax.HasValue)
                {
                    var shippingTaxClassId = _taxSettings.ShippingTaxClassId;
                    var includingTax = _taxSettings.ShippingPriceIncludesTax;
                    var (_, shippingTaxRates) =
                        await taxService.GetProductPriceTaxRatesAsync(product: null, shippingTaxClassId, shoppingCartShippingBase.Value,
                            taxTotalRequest.Customer, includingTax);

                    // The shipping part of the total is the sum over its rates. The same amounts
                    // are then merged per rate; for example, product tax 2.60 at rate 13 plus
                    // shipping tax 1.30 at rate 13 gives 13 → 3.90.
                    shippingTotalTaxes = shippingTaxRates.Sum(t => t.Amount);

                    MergeTaxRates(taxRates, shippingTaxRates);
                    if (_debug)
                    {
                        sb.AppendLine("shippingrates:");
                        foreach (var pair in shippingTaxRates)
                        {
                            sb.AppendLine($"rate: {pair.Rate}, tax: {pair.Amount}");
                        }
                    }
                }
            }

            decimal paymentTaxes = 0;
            if (taxTotalRequest.UsePaymentMethodAdditionalFee)
            {
                if (_taxSettings.PaymentMethodAdditionalFeeIsTaxable)
                {
                    // Without a customer, the selected payment method falls back to an empty
                    // string before the handling fee is looked up.
                    var paymentmethod = taxTotalRequest.Customer != null ? await _genericAttributeService.GetAttributeAsync<string>(taxTotalRequest.Customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, taxTotalRequest.StoreId): string.Empty;
                    var paymentMethodAdditionalFee = await _paymentService.GetAdditionalHandlingFeeAsync(taxTotalRequest.ShoppingCart, paymentmethod);

                    // The fee is first converted with false as the second argument, and that
                    // figure becomes the base for the per-rate payment tax calculation.
                    var (paymentMethodNoTax, _) =
                        await taxService.GetPaymentMethodAdditionalFeeAsync(paymentMethodAdditionalFee, false, taxTotalRequest.Customer);
                    var paymentTaxClassId = _taxSettings.PaymentMethodAdditionalFeeTaxClassId;
                    var includingTax = _taxSettings.PaymentMethodAdditionalFeeIncludesTax;

                    var (_, paymentTaxRates) =
                        await taxService.GetProductPriceTaxRatesAsync(product: null, paymentTaxClassId, paymentMethodNoTax, taxTotalRequest.Customer, includingTax);

                    paymentTaxes = paymentTaxRates.Sum(t => t.Amount);

                    MergeTaxRates(taxRates, paymentTaxRates);
                    if (_debug)
                    {
                        sb.AppendLine("Payment rates:");
                        foreach (var pair in paymentTaxRates)
                        {
                            sb.AppendLine($"rate: {pair.Rate}, tax: {pair.Amount}");
                        }
                    }
                }
            }

            // Ensures the result always carries at least one rate entry, a 0 rate with 0 tax, when
            // no part produced any rate.
            if (!taxRates.Any())
            {
                taxRates.Add(0, 0);
            }

            var taxTotal = shoppingProductTaxes + shippingTotalTaxes + paymentTaxes;

            // Clamps the total at zero, e.g. product taxes of -1.00 with no other taxes give 0.
            // The per-rate values are left unchanged.
            if (taxTotal < 0)
            {
                taxTotal = 0;
            }

            var totalResult = new TaxTotalResult()
            {
                TaxTotal = taxTotal,
                TaxRates = taxRates
            };
            if (_debug)
            {
                sb.AppendLine($"Total product ptaxes: {shoppingProductTaxes}");
                sb.AppendLine($"Total shipping ptaxes: {shippingTotalTaxes}");
                sb.AppendLine($"Total payment ptaxes: {paymentTaxes}");
                sb.AppendLine($"FinalTaxTotal: {taxTotal}");

                sb.AppendLine($"countTaxesRates: {taxRates.Count}");
                foreach (var pair in taxRates)
                {
                    sb.AppendLine($"rate: {pair.Key}, tax: {pair.Value}");
                }
                await LogMessageAsync(sb.ToString());
            }
            // TryAdd keeps any value already stored under this key instead of overwriting it.
            _actionContextAccessor.ActionContext.HttpContext.Items.TryAdd(cacheKey, totalResult);
            return totalResult;
        }

        #endregion

        #region IAdminMenuPlugin method

        /// <summary>
        /// Returns without adding nodes unless the current user may manage tax settings.
        /// </summary>
        public async Task ManageSiteMapAsync(SiteMapNode rootNode)
        {

            var permissionService = EngineContext.Current.Resolve<IPermissionService>();
            if (!await permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
            {
                return;
            }

            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

            // Reuses an existing parent node found by SystemName, or creates and attaches one, so
            // several plugins can share it.
            var companyNode = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == "Fox NetSoft");

            if (companyNode is null)
            {
                companyNode = new SiteMapNode
                {
                    Title = "Fox NetSoft",
                    ControllerName = "",
                    ActionName = "",
                    Visible = true,
                    RouteValues = new RouteValueDictionary { { "area", null } },
                    SystemName = "Fox NetSoft",
                    IconClass = ""
                };
                rootNode.ChildNodes.Add(companyNode);
            }

            // The plugin node has no URL of its own and only groups the two child links added
            // below.
            var pluginNode = new SiteMapNode
            {
                Title = await localizationService.GetResourceAsync("ZENDATRATax.PluginTitle"),
                ControllerName = "",
                ActionName = "",
                Visible = true,
                RouteValues = new RouteValueDictionary { { "area", null } },
                SystemName = "ZENDATRATax",
                IconClass = "fa fa-percent"
            };

            companyNode.ChildNodes.Add(pluginNode);
            // sort all
            companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

            // Navigation uses the Url property; controller and action names are left empty.
            var SystemInfo = new SiteMapNode
            {
                Title = await localizationService.GetResourceAsync("Plugins.MelveVo.MultipleTaxes.Admin.PluginSystemInfo"),
                ControllerName = "",
                ActionName = "",
                Url = "Admin/MultipleTaxesSettings/PluginSystemInfo",
                Visible = true,
                RouteValues = new RouteValueDictionary { { "area", null } },
                SystemName = "ZENDATRATaxesSystemInfo",
                IconClass = "fa fa-dot-circle-o"
            };
            pluginNode.ChildNodes.Add(SystemInfo);

            var Debug = new SiteMapNode
            {
                Title = await localizationService.GetResourceAsync("Plugins.MelveVo.MultipleTaxes.Admin.Debug"),
                ControllerName = "",
                ActionName = "",
                Url = "Admin/MultipleTaxesSettings/Debug",
                Visible = true,
                RouteValues = new RouteValueDictionary { { "area", null } },
                SystemName = "ZENDATRADebugTaxes",
                IconClass = "fa fa-dot-circle-o"
            };
            pluginNode.ChildNodes.Add(Debug);

        }

        #endregion


        /// <summary>
        /// Install the plugin
        /// </summary>
        public override async Task InstallAsync()
        {

            // Default settings are saved first with Version 200, which is the threshold
            // UpdateAsync checks.
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var settings = new MultipleTaxesSettings
            {
                SerialNumber = "",
                showDebugInfo = false,
                Version = 200
            };
            await settingService.SaveSettingAsync(settings);
            // Locale resources are installed, then the CanadaTax.CreateTaxesAsync step runs,
            // before the base install completes.
            await InstallLocaleResources.InstallAsync();
            await Extensions.CanadaTax.CreateTaxesAsync();
            await base.InstallAsync();
        }


        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            // Removes the locale resources under the plugin prefix, then deletes the stored
            // settings.
            await InstallLocaleResources.UnInstallAsync("Plugins.MelveVo.MultipleTaxes");
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            await settingService.DeleteSettingAsync<MultipleTaxesSettings>();

            await base.UninstallAsync();
        }

        /// <summary>
        /// Update tables and settings
        /// </summary>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var multipleTaxesSettings = EngineContext.Current.Resolve<MultipleTaxesSettings>();
            // Only raises the stored version when it is below 200, so running the update again
            // changes nothing.
            if (multipleTaxesSettings.Version < 200)
            {
                // update the version number
                multipleTaxesSettings.Version = 200;
                await settingService.SaveSettingAsync(multipleTaxesSettings);
            }
        }

        /// <summary>
        /// Checks _debug again, so callers may call this without their own guard.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            if (_debug)
            {
                await _logger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Adds each rate's amount into the map, creating the entry when the rate is new and
        /// summing otherwise; an empty list leaves the map unchanged.
        /// </summary>
        private void MergeTaxRates(SortedDictionary<decimal, decimal> taxRates, IList<TaxRateAmount> taxRateAmounts)
        {
            foreach (var taxRateAmount in taxRateAmounts)
            {

                if (!taxRates.ContainsKey(taxRateAmount.Rate))
                {
                    taxRates.Add(taxRateAmount.Rate, taxRateAmount.Amount);
                }
                else
                {
                    taxRates[taxRateAmount.Rate] = taxRates[taxRateAmount.Rate] + taxRateAmount.Amount;
                }
            }
        }
    }
}
