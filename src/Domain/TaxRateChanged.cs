/*
 * Carries a rate and a value as strings; nothing here parses or checks them.
 */
namespace MelveVo.Plugin.Tax.MultipleTaxes.Domain;
public class TaxRateChanged
{
    public string? Rate { get; set; }
    public string? Value { get; set; }
}
