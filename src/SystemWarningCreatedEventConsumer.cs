/*
 * Adds at most one warning to the admin system-warnings list each time a SystemWarningCreatedEvent
 * is handled. A new TestDataPlugin is checked on every event, and the localized resource matching
 * its state becomes the warning text, prefixed with PluginLog.SystemName.
 */
using MelveVo.Plugin.Tax.MultipleTaxes.Logger;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Tax.MultipleTaxes
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        #region Fields
        private readonly ILocalizationService _localizationService;
        #endregion

        #region Ctor
        public SystemWarningCreatedEventConsumer(ILocalizationService localizationService)
        {
            _localizationService = localizationService;
        }
        #endregion

        #region Methods
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            string warningText = "";
            var plugin = new TestDataPlugin();

            // Expiry is checked first, so an expired plugin reports only the update message even
            // when it is also unregistered.
            if (plugin.IsExpired)
            {
                warningText = await _localizationService.GetResourceAsync("MelveVo.MultipleTaxes.UpdatePluginVersion");
            }
            else if (!plugin.IsRegisted)
            {
                warningText = await _localizationService.GetResourceAsync("MelveVo.MultipleTaxes.PluginNotRegister");
            }

            // The warning is skipped when neither condition holds or the resource lookup yields
            // null or empty text.
            if (string.IsNullOrEmpty(warningText))
                return;

            eventMessage.SystemWarnings.Add(new SystemWarningModel() { Level = SystemWarningLevel.Warning, Text = PluginLog.SystemName + ": " + warningText, DontEncode = true });
        }
        #endregion
    }
}
