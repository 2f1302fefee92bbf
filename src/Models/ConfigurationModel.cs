/*
 * Carries the settings page's fields between the admin view and its controller; each
 * NopResourceDisplayName points at a key that InstallLocaleResources adds, and the
 * _OverrideForStore flag pairs with ActiveStoreScopeConfiguration to mark a value set for one
 * store.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Models;

/// <summary>
/// Represents the settings page model
/// </summary>
public record ConfigurationModel : BaseNopModel, ISettingsModel
{
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Plugins.MelveVo.MultipleTaxes.Fields.ShowDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Plugins.MelveVo.MultipleTaxes.Fields.SerialNumber")]
    public string? SerialNumber { get; set; }

    [NopResourceDisplayName("Plugins.MelveVo.MultipleTaxes.Fields.DisplayTaxRates")]
    public bool DisplayTaxRates { get; set; }
    public bool DisplayTaxRates_OverrideForStore { get; set; }

    public string? StoreUrl { get; set; }
    public bool IsRegisted { get; set; }
}
