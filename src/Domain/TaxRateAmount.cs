/*
 * Plain holder pairing a name with a rate and an amount; it has no logic.
 */
namespace MelveVo.Plugin.Tax.MultipleTaxes.Domain;
public class TaxRateAmount
{
    public string? Name { get; set; }

    public decimal Rate { get; set; }

    public decimal Amount { get; set; }
}
