using System.Threading.Tasks;
using MelveVo.Plugin.Tax.MultipleTaxes;
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;
using Nop.Services.Caching;

namespace MelveVo.Plugin.Misc.Tax.MultipleTaxes.Caching;

/// <summary>
/// Represents an event consumer to multiple tax rates cache
/// </summary>
public class MultipleTaxRateEventConsumer : CacheEventConsumer<MultipleTaxRate>
{
    protected override async Task ClearCacheAsync(MultipleTaxRate entity)
    {
        await RemoveByPrefixAsync(MultipleTaxesDefaults.MultipleTaxRateAllPrefixCacheKey);
    }
}
