/*
 * Keeps the plugin's English locale strings in one dictionary keyed by resource name and writes
 * them through the ILocalizationService that EngineContext resolves at call time. InstallAsync and
 * UpdateAsync make the same add-or-update call, so running either again overwrites values already
 * stored and adds keys that are new. UnInstallAsync deletes by whatever name prefix its caller
 * passes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Tax.MultipleTaxes;

/// <summary>
/// The plugin's locale resources
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// The keys are the names that labels and messages are looked up by: ConfigurationModel's
    /// attributes use three of them, so renaming a key here breaks those lookups. The indexer form
    /// of the initializer means a repeated key keeps its last value instead of throwing. The
    /// IncorrectFactory text is a format string and needs two arguments.
    /// </summary>
    private static readonly Dictionary<string, string> _resources = new()
    {
        ["ZENDATRATax.PluginTitle"] = "Multiple taxes",
        ["Plugins.MelveVo.MultipleTaxes.Admin.PluginSystemInfo"] = "Plugin system info",
        ["Plugins.MelveVo.MultipleTaxes.Admin.Debug"] = "Debug",
        ["Plugins.MelveVo.MultipleTaxes.Fields.ShowDebugInfo"] = "Write the debug log",
        ["Plugins.MelveVo.MultipleTaxes.Fields.SerialNumber"] = "Registration key",
        ["Plugins.MelveVo.MultipleTaxes.Fields.DisplayTaxRates"] = "Display tax rates",
        ["Plugins.MelveVo.MultipleTaxes.Success.SaveConfig"] = "The settings have been saved.",
        ["Plugins.MelveVo.MultipleTaxes.Err.LicenseExpired"] = "The plugin's registration has expired.",
        ["Plugins.MelveVo.MultipleTaxes.Err.LicenseNotRegistered"] = "The plugin is not registered.",
        ["Plugins.MelveVo.MultipleTaxes.Err.IncorrectFactory"] = "{0} is replaced by {1}: the taxes are not shown by name.",
        ["MelveVo.MultipleTaxes.UpdatePluginVersion"] = "The plugin's registration has expired: update the plugin.",
        ["MelveVo.MultipleTaxes.PluginNotRegister"] = "The plugin is not registered: enter its registration key on its settings page.",
        ["Trial Period Expires"] = "The trial period has expired.",
        ["Register Wizard"] = "The plugin is not registered: enter its registration key on its settings page.",
        ["Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.TaxCategory"] = "Tax category",
        ["Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Country"] = "Country",
        ["Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.StateProvince"] = "State / province",
        ["Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Zip"] = "Zip",
        ["Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Percentage"] = "Percentage",
        ["Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Name"] = "Name",
        ["Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Percentage2"] = "Percentage 2",
        ["Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Name2"] = "Name 2",
        ["Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Percentage3"] = "Percentage 3",
        ["Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Name3"] = "Name 3",
    };

    public static Task InstallAsync() => EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);

    /// <summary>Adds the resources that a newer version brings</summary>
    public static Task UpdateAsync() => InstallAsync();

    /// <summary>
    /// A prefix removes only names that start with it, and these keys start in several different
    /// ways. For example, the prefix Plugins.MelveVo.MultipleTaxes removes its nine keys but leaves
    /// Register Wizard, Trial Period Expires and the Admin.MelveVo keys in place.
    /// </summary>
    public static Task UnInstallAsync(string prefix) => EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(prefix);
}
