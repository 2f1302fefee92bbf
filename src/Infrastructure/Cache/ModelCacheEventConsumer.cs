/*
 * Builds the cache key for the full rate list on each read, registering it under the shared prefix
 * so that clearing entries by that prefix also clears this key.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Infrastructure.Cache;
public class ModelCacheEventConsumer
{
    public const string Taxrate_Pattern_PrefixCacheKey = "melvevo.multipletaxes.";
    public static CacheKey All_Taxrates_CacheKey
    {
        get
        {
            return new CacheKey("melvevo.multipletaxes.alltaxrates", new string[] { Taxrate_Pattern_PrefixCacheKey });
        }
    }
}
