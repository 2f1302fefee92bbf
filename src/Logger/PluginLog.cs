using System;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Logger;

/// <summary>
/// Names and dates that the plugin's log and registration check use
/// </summary>
public static class PluginLog
{
    /// <summary>The plugin's system name and folder</summary>
    public const string SystemName = "MelveVo.Tax.MultipleTaxes";

    /// <summary>The strings that the registration check mixes with the store URL: this plugin's, and all plugins'</summary>
    public const string SystemName2 = "MultipleTaxes";
    public const string SystemName2All = "ZENDATRAAllPlugins";

    /// <summary>The setting key that holds the registration key (MultipleTaxesSettings.SerialNumber)</summary>
    public const string SystemName3 = "multipletaxessettings.serialnumber";

    /// <summary>The release date of nopCommerce 4.60, which this build targets</summary>
    public static readonly DateTime NopCommerceReleaseDate = new(2022, 12, 14);
}
