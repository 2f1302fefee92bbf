/*
 * One rate row, keyed by store, tax category, country, state or province and zip, holding up to
 * three named percentages as separate column pairs.
 */
using Nop.Core;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Domain;
public class MultipleTaxRate : BaseEntity
{
    public int StoreId { get; set; }

    public int TaxCategoryId { get; set; }

    public int CountryId { get; set; }

    public int StateProvinceId { get; set; }

    public string? Zip { get; set; }

    public decimal Percentage { get; set; }
    public string? Name { get; set; }

    public decimal Percentage2 { get; set; }
    public string? Name2 { get; set; }

    /// <summary>
    /// CanadaTax never sets this third pair, so its rows store 0 and an empty name here.
    /// </summary>
    public decimal Percentage3 { get; set; }
    public string? Name3 { get; set; }
}
