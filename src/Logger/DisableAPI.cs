namespace MelveVo.Plugin.Tax.MultipleTaxes.Logger;

public static class DisableAPI
{
    /// <summary>The store URL shown before one is found</summary>
    public static string e2 = string.Empty;
}
