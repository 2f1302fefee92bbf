/*
 * Carries one multiple-tax-rate row for admin views, keyed by store, tax category, country, state
 * or province and zip code, with up to three percentage and name pairs. Each store, category or
 * location key is an integer id next to a string name, and the row's own id comes from
 * BaseNopEntityModel.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Models;

/// <summary>
/// Represents a multiple tax rate model
/// </summary>
public record MultipleTaxRateModel : BaseNopEntityModel
{
    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Store")]
    public int StoreId { get; set; }

    /// <summary>
    /// The name uses the same resource key as StoreId, so the id and its name share one display
    /// caption; tax category, country and state or province are paired the same way.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Store")]
    public string StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.TaxCategory")]
    public int TaxCategoryId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.TaxCategory")]
    public string TaxCategoryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Country")]
    public int CountryId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Country")]
    public string CountryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.StateProvince")]
    public int StateProvinceId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.StateProvince")]
    public string StateProvinceName { get; set; }

    /// <summary>
    /// Zip is a string rather than a number, so codes with letters or leading zeros are kept as
    /// entered.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Zip")]
    public string Zip { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Percentage")]
    public decimal Percentage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Name")]
    public string Name { get; set; }

    /// <summary>
    /// The second and third pairs repeat the first, each with its own label key.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Percentage2")]
    public decimal Percentage2 { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Name2")]
    public string Name2 { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Percentage3")]
    public decimal Percentage3 { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Name3")]
    public string Name3 { get; set; }
    #endregion
}
