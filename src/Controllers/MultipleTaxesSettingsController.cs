/*
 * Serves the nopCommerce admin configuration page for the multiple-taxes plugin. The GET Configure
 * action builds a ConfigurationModel from the plugin's global settings and the store-scoped
 * TaxSettings. It then resolves six services from the engine container and raises an error for
 * each one that is not the plugin's replacement type. The POST action writes two plugin settings
 * globally and DisplayTaxRates per store, clears the settings cache, refreshes the plugin context,
 * then rebuilds the page through the GET action. Two further actions clear or download the file
 * held by the logger built in the constructor.
 */
using MelveVo.Plugin.Tax.MultipleTaxes.Logger;
using MelveVo.Plugin.Tax.MultipleTaxes.Models;
using Nop.Core;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Factories;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Plugins;
using Nop.Core.Domain.Customers;
using Nop.Services.Directory;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Web.Areas.Admin.Models.Directory;

using Nop.Core.Caching;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Controllers
{
    /// <summary>
    /// Limits every action to the Admin area and admin users; each action still checks the
    /// ManageTaxSettings permission on its own.
    /// </summary>
    [AuthorizeAdmin]
    [Area(AreaNames.Admin)]
    public class MultipleTaxesSettingsController : BasePluginController
    {
        #region Fields

        private readonly ISettingService _settingService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IPermissionService _permissionService;
        private readonly IStoreContext _storeContext;
        /// <summary>
        /// Created per controller instance rather than injected, so its registration and expiry
        /// state is whatever a fresh TestDataPlugin reports; the POST action refreshes it before
        /// the page is rebuilt.
        /// </summary>
        private readonly TestDataPlugin _PluginContext;
        /// <summary>
        /// Read only once, when the constructor builds the logger; since it is passed by value,
        /// changing it afterwards does not affect that logger.
        /// </summary>
        private bool _EnableLog = false;
        private readonly ZENDATRALogger _logger;
        #endregion

        #region Constructors

        public MultipleTaxesSettingsController(ISettingService settingService, ILocalizationService localizationService,
            INotificationService notificationService, IPermissionService permissionService, IStoreContext storeContext)
        {
            _settingService = settingService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _permissionService = permissionService;
            _storeContext = storeContext;
            _PluginContext = new TestDataPlugin();
            _logger = new ZENDATRALogger(_EnableLog);
        }
        #endregion
        #region Utilities

        /// <summary>
        /// Both helpers default to persisting the message for the next request, so messages raised
        /// before a redirect or re-render still appear.
        /// </summary>
        private void ErrorNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.ErrorNotification(message, persistForTheNextRequest);
        }
        private void SuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.SuccessNotification(message, persistForTheNextRequest);
        }

        /// <summary>
        /// For a parameter "abc" this returns "?ZENDATRAParam=abc&amp;ZENDATRACheckSum=", ending
        /// with an empty checksum value.
        /// </summary>
        private string GetParamChecksum(string ZENDATRAParam)
        {
            return "?ZENDATRAParam=" + ZENDATRAParam + "&ZENDATRACheckSum=";
        }
        #endregion

        #region Methods

        /// <summary>
        /// Raises at most one error: expiry is tested first, so a plugin that is both expired and
        /// unregistered reports only the expiry message.
        /// </summary>
        private async Task ShowPluginStatusInfo()
        {
            if (_PluginContext.IsExpired)
            {
                ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.MultipleTaxes.Err.LicenseExpired"));
            }
            else if (!_PluginContext.IsRegisted )
            {
                ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.MultipleTaxes.Err.LicenseNotRegistered"));
            }
        }
        public async Task<IActionResult> Configure()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings)) return AccessDeniedView();
            // Runs before any resource string below is fetched.
            await InstallLocaleResources.UpdateAsync();            
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // Plugin settings are loaded without a store id, so they are shared by all stores;
            // only TaxSettings below follow the active scope.
            var multipleTaxesSettings = await _settingService.LoadSettingAsync<MultipleTaxesSettings>();
            var model = multipleTaxesSettings.ToSettingsModel<ConfigurationModel>();
            model.IsRegisted = _PluginContext.IsRegisted;
            model.StoreUrl = _PluginContext.StoreUrl;
            model.ActiveStoreScopeConfiguration = storeScope;

            var taxSettings = await _settingService.LoadSettingAsync<TaxSettings>(storeScope);
            model.DisplayTaxRates = taxSettings.DisplayTaxRates;            
            
            // Scope 0 means all stores, which have no per-store override to show; for a specific
            // store the flag tells whether a store-specific DisplayTaxRates value exists.
            if (storeScope > 0)
            {
                model.DisplayTaxRates_OverrideForStore = await _settingService.SettingExistsAsync(taxSettings, x => x.DisplayTaxRates, storeScope);
            }

            // Each check compares the service the container actually resolves with the plugin's
            // replacement. When another registration wins, the message names the expected stock
            // type and the type found. All six checks run, so several errors can appear at once.
            var shoppingCartModelFactory = EngineContext.Current.Resolve<Nop.Web.Factories.IShoppingCartModelFactory>();
            if (!(shoppingCartModelFactory is Services.OverriddenShoppingCartModelFactory))
                ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.MultipleTaxes.Err.IncorrectFactory"), "Nop.Web.Factories.ShoppingCartModelFactory", shoppingCartModelFactory.GetType().Name));
            var pdfService = EngineContext.Current.Resolve<IPdfService>();
            if (!(pdfService is Services.OverriddenPdfService))
                ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.MultipleTaxes.Err.IncorrectFactory"), "Nop.Services.Common.PdfService", pdfService.GetType().Name)); 

            var messageTokenProvider = EngineContext.Current.Resolve<IMessageTokenProvider>();
            if (!(messageTokenProvider is Services.OverriddenMessageTokenProvider))
                ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.MultipleTaxes.Err.IncorrectFactory"), "Nop.Services.Messages.MessageTokenProvider", messageTokenProvider.GetType().Name));

            var orderModelFactory = EngineContext.Current.Resolve<Nop.Web.Factories.IOrderModelFactory>();
            if (!(orderModelFactory is Services.OverriddenOrderModelFactory))
                ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.MultipleTaxes.Err.IncorrectFactory"), "Nop.Web.Factories.OrderModelFactory", orderModelFactory.GetType().Name));

            var orderTotalCalculationService = EngineContext.Current.Resolve<IOrderTotalCalculationService>();
            if (!(orderTotalCalculationService is Services.MultipleTaxesOrderTotalCalculationService))
                ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.MultipleTaxes.Err.IncorrectFactory"), "Nop.Services.Orders.OrderTotalCalculationService", orderTotalCalculationService.GetType().Name));

            var adminOrderModelFactory = EngineContext.Current.Resolve<Nop.Web.Areas.Admin.Factories.IOrderModelFactory>();
            if (!(adminOrderModelFactory is Services.OverriddenAdminOrderModelFactory))
                ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.MultipleTaxes.Err.IncorrectFactory"), "Nop.Services.Orders.AdminOrderModelFactory", adminOrderModelFactory.GetType().Name));

            // Status errors are added after the container checks, so they are listed last.
            await ShowPluginStatusInfo();
            return View("~/Plugins/MelveVo.Tax.MultipleTaxes/Views/Configure.cshtml", model);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings)) return AccessDeniedView();
            if (ModelState.IsValid)
            {
                var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
                var multipleTaxesSettings = await _settingService.LoadSettingAsync<MultipleTaxesSettings>();
                multipleTaxesSettings = model.ToSettings(multipleTaxesSettings);                

                // Only these two plugin properties are written, both at store id 0 with cache
                // clearing deferred.
                await _settingService.SaveSettingAsync(multipleTaxesSettings, x => x.showDebugInfo, 0, false);
                await _settingService.SaveSettingAsync(multipleTaxesSettings, x => x.SerialNumber, 0, false);

                var taxSettings = await _settingService.LoadSettingAsync<TaxSettings>(storeScope);
                taxSettings.DisplayTaxRates = model.DisplayTaxRates;
                // For a specific store with the override box unchecked, the store-specific value
                // is removed and the shared value applies; at scope 0 the value is saved as the
                // shared default.
                await _settingService.SaveSettingOverridablePerStoreAsync(taxSettings, x => x.DisplayTaxRates, model.DisplayTaxRates_OverrideForStore, storeScope, false);

                // One cache clear covers the three saves above, each made with clearCache set to
                // false.
                await _settingService.ClearCacheAsync();
                // Runs after the new settings are saved and the cache cleared, so the rebuilt page
                // shows the refreshed registration state.
                await _PluginContext.RefreshRegisterAsync();
            }
            else
            {
                // Each model-state error becomes its own error notification.
                foreach (var value in ModelState.Values)
                {
                    foreach (var error in value.Errors)
                    {
                        ErrorNotification(error.ErrorMessage);
                    }
                }
            }

            SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.MultipleTaxes.Success.SaveConfig"));
            // Calls the GET action directly instead of redirecting. The posted model is discarded,
            // and settings are reloaded from storage. The permission check, service checks and
            // status messages all run again.
            return await Configure();
        }

        /// <summary>
        /// Both actions render the same configuration page as Configure.
        /// </summary>
        public Task<IActionResult> PluginSystemInfo() => Configure();

        public Task<IActionResult> Debug() => Configure();

        public async Task<IActionResult> ClearLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
                return AccessDeniedView();

            // The redirect passes its message only as a route value named errorMessage.
            _logger.ClearLogFile();
            return RedirectToAction(nameof(Configure), "MultipleTaxesSettings", new { errorMessage = $"Log file has been cleared" });
        }
        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageTaxSettings))
                return AccessDeniedView();

            // A null result sends the request to the redirect below. Otherwise the bytes are
            // returned as a download named after the last segment of the logger's file path.
            var logFileContent = await _logger.ReadAllBytesAsync();
            if (logFileContent != null)
            {
                var logFileName = Path.GetFileName(_logger.GetLogFilePath());
                return File(logFileContent, MimeTypes.ApplicationZip, logFileName);
            }
            return RedirectToAction(nameof(Configure), "MultipleTaxesSettings", new { errorMessage = "There is no log file currently." });
        }
        #endregion
    }
}
