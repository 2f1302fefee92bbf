/*
 * Serves the admin page and AJAX endpoints for keeping tax rates keyed by store, tax category,
 * country, state and zip, each rate carrying up to three named percentages. Configure builds the
 * search model with its drop-down lists and renders the plugin view. The grid then posts to
 * RatesByCountryStateZipList for one page of rates, and the add, update and delete actions change
 * single rows through the rate service. Every action first checks the ManageTaxSettings
 * permission. Posted zips pass through ClearZipInputData before storage, so placeholder entries
 * are stored as null and shown back as "*".
 */
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;
using MelveVo.Plugin.Tax.MultipleTaxes.Logger;
using MelveVo.Plugin.Tax.MultipleTaxes.Models;
using MelveVo.Plugin.Tax.MultipleTaxes.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Controllers
{
    /// <summary>
    /// Controller to manage tax by country/state/zip
    /// </summary>
    public class MultipleTaxesCountryStateZipController : BaseAdminController
    {
        #region Fields
        private readonly ICountryService _countryService;
        private readonly IMultipleTaxRateService _taxRateService;
        private readonly IPermissionService _permissionService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly IStoreService _storeService;
        private readonly ITaxCategoryService _taxCategoryService;

        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        /// <summary>
        /// Read in the constructor to set the debug flag for this controller and its logger.
        /// </summary>
        private readonly MultipleTaxesSettings _multipleTaxesSettings;
        /// <summary>
        /// Created in the constructor rather than injected; its IsExpired and IsRegisted flags
        /// drive the notices and the model's IsRegisted value.
        /// </summary>
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// Copied from the settings once per controller instance, so PrintDebugInfo logs only when
        /// showDebugInfo was on when the controller was built.
        /// </summary>
        private bool debug;
        private readonly ZENDATRALogger _logger;

        #endregion

        #region Ctor

        /// <summary>
        /// The container supplies the services; the test-data object and the logger are built here,
        /// and the logger gets the same debug flag.
        /// </summary>
        public MultipleTaxesCountryStateZipController(ICountryService countryService,
            IMultipleTaxRateService taxRateService,
            IPermissionService permissionService,
            IStateProvinceService stateProvinceService,
            IStoreService storeService,
            ITaxCategoryService taxCategoryService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            MultipleTaxesSettings multipleTaxesSettings)
        {
            _countryService = countryService;
            _taxRateService = taxRateService;
            _permissionService = permissionService;
            _stateProvinceService = stateProvinceService;
            _storeService = storeService;
            _taxCategoryService = taxCategoryService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _testDataPlugin = new TestDataPlugin();
            _multipleTaxesSettings = multipleTaxesSettings;
            this.debug = multipleTaxesSettings.showDebugInfo;
            this._logger = new ZENDATRALogger(this.debug);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Forwards to the notification service; by default the message is kept for the next
        /// request rather than shown only in the current one.
        /// </summary>
        private void ErrorNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.ErrorNotification(message, persistForTheNextRequest);
        }
        /// <summary>
        /// Queues at most one error notice. The expiry message takes precedence, and the
        /// registration prompt appears only when the plugin is not expired and not registered. Both
        /// strings are used as locale resource keys, so the text shown depends on the resources
        /// defined for them.
        /// </summary>
        private async Task PrintTrialPeriodMessage()
        {
            if (this._testDataPlugin.IsExpired)
            {
                string localeKey = "Trial Period Expires";
                this.ErrorNotification(await _localizationService.GetResourceAsync(localeKey), true);
            }
            else if (!(this._testDataPlugin.IsRegisted))
            {
                string localeKey = "Register Wizard";
                this.ErrorNotification(await _localizationService.GetResourceAsync(localeKey), true);
            }
        }
        /// <summary>
        /// When debug is off the call completes without logging anything.
        /// </summary>
        private async Task PrintDebugInfo(string message)
        {
            if (debug)
            {
                await this._logger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Normalizes a zip for storage. Null, empty or whitespace-only values are returned as they
        /// are, without trimming. Other values are trimmed, and the placeholders become null. For
        /// example " * " trims to "*" and becomes null, while " 12345 " becomes "12345".
        /// </summary>
        private string ClearZipInputData(string value)
        {
            // Removing spaces sequences
            if (string.IsNullOrWhiteSpace(value))
                return value;
            value = value.Trim();
            // The grid shows a missing zip as "*", so editing a row can post "*" back; mapping it
            // to null keeps the stored zip empty instead of a literal asterisk.
            if (value == "Empty Zip" || value == "*")
            {
                // Avoid to duplicate 'Empty Zip' string
                value = null;
            }
            return value;
        }

        /// <summary>
        /// Builds the view path inside the plugin's Resources folder; for example, "Configure" maps
        /// to Resources/Configure.cshtml.
        /// </summary>
        private string GetLocalResource(string resKey)
        {
            return string.Format("/Plugins/MelveVo.Tax.MultipleTaxes/Resources/{0}.cshtml", resKey);
        }

        #endregion

        #region Tax Index

        /// <summary>
        /// Without the tax-settings permission this returns the access-denied view, and it returns
        /// plain text instead of the page when no tax categories exist. The store, category and
        /// state lists start with a "*" entry of value 0. Countries get no such entry, so the state
        /// list is filled from the first country returned.
        /// </summary>
        public async Task<IActionResult> Configure()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
                return AccessDeniedView();

            //prepare columns
            var taxCategories = await _taxCategoryService.GetAllTaxCategoriesAsync();
            if (!taxCategories.Any())
                return Content("No tax categories can be loaded");

            var model = new MultipleTaxRateSearchModel
            {
                IsRegisted = _testDataPlugin.IsRegisted
            };
            //stores
            model.AvailableStores.Add(new SelectListItem { Text = "*", Value = "0" });
            foreach (var store in await _storeService.GetAllStoresAsync())
            {
                model.AvailableStores.Add(new SelectListItem { Text = store.Name, Value = store.Id.ToString() });
            }
            //tax categories
            model.AvailableTaxCategories.Add(new SelectListItem { Text = "*", Value = "0" });
            foreach (var taxCategory in taxCategories)
            {
                model.AvailableTaxCategories.Add(new SelectListItem { Text = taxCategory.Name, Value = taxCategory.Id.ToString() });
            }
            //countries
            var availableCountries = await _countryService.GetAllCountriesAsync(showHidden: true);
            foreach (var country in availableCountries)
            {
                model.AvailableCountries.Add(new SelectListItem { Text = country.Name, Value = country.Id.ToString() });
            }
            //'everywhere' state
            model.AvailableStates.Add(new SelectListItem { Text = "*", Value = "0" });
            //states of the first country
            var firstCountry = availableCountries.FirstOrDefault();
            // With no countries at all, the state list keeps only the "*" entry.
            if (firstCountry != null)
            {
                var states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(firstCountry.Id);
                foreach (var state in states)
                {
                    model.AvailableStates.Add(new SelectListItem { Text = state.Name, Value = state.Id.ToString() });
                }
            }

            // Notices are queued after the model is built, so an expired or unregistered plugin
            // still renders the page, with the notice shown.
            await this.PrintTrialPeriodMessage();
            return View(GetLocalResource("Configure"), model);
        }

        /// <summary>
        /// The grid's page number is 1-based, while the service takes a 0-based index, so page 1
        /// requests index 0. Each rate is projected with four lookups for display names. An id with
        /// no matching store, category, country or state, such as 0, shows as "*", and so does an
        /// empty zip.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> RatesByCountryStateZipList(MultipleTaxRateSearchModel searchModel)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
                return await AccessDeniedDataTablesJson();

            //get tax rates
            var taxRates = await _taxRateService.GetAllTaxRatesAsync(
                pageIndex: searchModel.Page - 1,
                pageSize: searchModel.PageSize);

            //prepare list model
            var model = await new MultipleTaxRateListModel().PrepareToGridAsync(searchModel, taxRates, () =>
            {
                return taxRates.SelectAwait(async taxRate =>
                {
                    //fill in model values from the entity
                    var taxRateModel = new MultipleTaxRateModel
                    {
                        Id = taxRate.Id,
                        StoreId = taxRate.StoreId,
                        StoreName = (await _storeService.GetStoreByIdAsync(taxRate.StoreId))?.Name ?? "*",
                        TaxCategoryId = taxRate.TaxCategoryId,
                        TaxCategoryName = (await _taxCategoryService.GetTaxCategoryByIdAsync(taxRate.TaxCategoryId))?.Name ?? "*",
                        CountryId = taxRate.CountryId,
                        CountryName = (await _countryService.GetCountryByIdAsync(taxRate.CountryId))?.Name ?? "*",
                        StateProvinceId = taxRate.StateProvinceId,
                        StateProvinceName = (await _stateProvinceService.GetStateProvinceByIdAsync(taxRate.StateProvinceId))?.Name ?? "*",
                        Zip = !string.IsNullOrEmpty(taxRate.Zip) ? taxRate.Zip : "*",
                        Percentage = taxRate.Percentage,
                        Name = taxRate.Name,
                        Percentage2 = taxRate.Percentage2,
                        Name2 = taxRate.Name2,
                        Percentage3 = taxRate.Percentage3,
                        Name3 = taxRate.Name3
                    };

                    return taxRateModel;
                });
            });

            return Json(model);
        }

        #endregion

        #region Add/update/delete tax rate by country

        /// <summary>
        /// Inserts a new row on every call, using the Add* fields of the search model. The ids are
        /// taken as posted, so a 0 for store, category or state comes from the "*" entries. Without
        /// permission it replies with plain text rather than a JSON error.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AddRateByCountryStateZip(MultipleTaxRateSearchModel model)
        {
            if (!await this._permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
                return Content("Access denied");

            await _taxRateService.InsertTaxRateAsync(new MultipleTaxRate
            {
                StoreId = model.AddStoreId,
                TaxCategoryId = model.AddTaxCategoryId,
                CountryId = model.AddCountryId,
                StateProvinceId = model.AddStateProvinceId,
                Zip = ClearZipInputData(model.AddZip),
                Percentage = model.AddPercentage,
                Name = model.AddName,
                Percentage2 = model.AddPercentage2,
                Name2 = model.AddName2,
                Percentage3 = model.AddPercentage3,
                Name3 = model.AddName3
            });
            return Json(new { Result = true });
        }

        /// <summary>
        /// Only the zip and the three name and percentage pairs are copied. The store, category,
        /// country and state of an existing rate are kept, so changing those means deleting the
        /// rate and adding a new one.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UpdateRateByCountryStateZip(MultipleTaxRateModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
                return Content("Access denied");

            var taxRate = await _taxRateService.GetTaxRateByIdAsync(model.Id);
            taxRate.Zip = this.ClearZipInputData(model.Zip);
            taxRate.Percentage = model.Percentage;
            taxRate.Name = model.Name;
            taxRate.Percentage2 = model.Percentage2;
            taxRate.Name2 = model.Name2;
            taxRate.Percentage3 = model.Percentage3;
            taxRate.Name3 = model.Name3;
            await _taxRateService.UpdateTaxRateAsync(taxRate);
            return new NullJsonResult();
        }

        /// <summary>
        /// An id that matches no rate is skipped, so deleting the same rate twice still returns the
        /// empty JSON result.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> DeleteRateByCountryStateZip(int id)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
                return Content("Access denied");

            var taxRate = await _taxRateService.GetTaxRateByIdAsync(id);
            if (taxRate != null)
            {
                await _taxRateService.DeleteTaxRateAsync(taxRate);
            }
            return new NullJsonResult();
        }
        #endregion
    }
}
