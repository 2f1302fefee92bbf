using MelveVo.Plugin.Tax.MultipleTaxes.Infrastructure.Cache;

namespace MelveVo.Plugin.Tax.MultipleTaxes;

public static class MultipleTaxesDefaults
{
    /// <summary>The prefix under which MultipleTaxProvider caches the tax rates</summary>
    public const string MultipleTaxRateAllPrefixCacheKey = ModelCacheEventConsumer.Taxrate_Pattern_PrefixCacheKey;
}
