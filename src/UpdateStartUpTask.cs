/*
 * Brings an installed plugin up to version 200 at startup. It returns early when the plugin is not
 * installed or its settings already hold version 200 or higher; otherwise it raises the version,
 * runs the version 200 locale and SQL updates through the object context, and saves the settings.
 */
using MelveVo.Plugin.Tax.MultipleTaxes.Data;
using MelveVo.Plugin.Tax.MultipleTaxes.Logger;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Tax.MultipleTaxes
{
    /// <summary>
    /// Represents the object for the plugin installation
    /// </summary>
    public class UpdateStartUpTask : Nop.Core.Infrastructure.IStartupTask
    {
        /// <summary>
        /// Executes the installation.
        /// </summary>
        public void Execute()
        {
            var pluginDescriptor = EngineContext.Current.Resolve<IPluginService>()
                .GetPluginDescriptorBySystemName<IPlugin>(PluginLog.SystemName, LoadPluginsMode.InstalledOnly) as PluginDescriptor;

            if (pluginDescriptor == null || !pluginDescriptor.Installed)
                return;

            var settings = EngineContext.Current.Resolve<ISettingService>();
            var objectContext = EngineContext.Current.Resolve<MultipleTaxesObjectContext>();

            var packageSettings = EngineContext.Current.Resolve<MultipleTaxesSettings>();

            if (packageSettings.Version >= 200)
                return;

            packageSettings.Version = 200;

            objectContext.UpdateInstallationScript(packageSettings.Version);

            // Saved only after the scripts succeed, so a throw there leaves the stored version
            // below 200 and the guard lets a later startup retry.
            settings.SaveSetting(packageSettings);
        }

        /// <summary>
        /// Gets the order in pipeline.
        /// </summary>
        public int Order
        {
            get
            {
                return 100;
            }
        }
    }
}
