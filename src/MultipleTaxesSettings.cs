using Nop.Core.Configuration;

namespace MelveVo.Plugin.Tax.MultipleTaxes;

/// <summary>
/// Represents settings of the tax rate calculation functionality
/// </summary>
public class MultipleTaxesSettings : ISettings
{
    /// <summary>
    /// Gets or sets a value indicating whether to show debug information
    /// </summary>
    public bool showDebugInfo { get; set; }

    public string? SerialNumber { get; set; }
    public int Version { get; set; }
}
