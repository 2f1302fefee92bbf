// Stands in for nopCommerce 4.60 (Nop.Core), which no registry serves: only what the plugin and the host example call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LinqToDB.Mapping;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        [PrimaryKey, Identity]
        public int Id { get; set; }
    }

    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IQueryable<T> source, int pageIndex, int pageSize)
        {
            PageIndex = Math.Max(pageIndex, 0);
            PageSize = Math.Max(pageSize, 1);
            TotalCount = source.Count();
            AddRange(source.Skip(PageIndex * PageSize).Take(PageSize).ToList());
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
    }

    public static class MimeTypes
    {
        public const string ApplicationZip = "application/zip";
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
        string GetStoreHost(bool useSsl);
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
    }

    /// <summary>The current store: the one whose URL has the request's host, else the first one</summary>
    public class WebStoreContext : IStoreContext
    {
        public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreService _storeService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IWorkContext _workContext;

        public WebStoreContext(IHttpContextAccessor httpContextAccessor, IStoreService storeService,
            IGenericAttributeService genericAttributeService, IWorkContext workContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeService = storeService;
            _genericAttributeService = genericAttributeService;
            _workContext = workContext;
        }

        public async Task<Store> GetCurrentStoreAsync()
        {
            var stores = await _storeService.GetAllStoresAsync();
            var host = _httpContextAccessor.HttpContext?.Request.Host.Value;
            // This stub matches a store's URL authority against the request host and returns null
            // when there is no store. nopCommerce matches the store's Hosts list, caches the store
            // per request and throws when no store loads.
            return stores.FirstOrDefault(s => host != null && Uri.TryCreate(s.Url, UriKind.Absolute, out var url) && url.Authority.Equals(host, StringComparison.OrdinalIgnoreCase))
                ?? stores.FirstOrDefault();
        }

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            if (customer == null)
                return 0;
            // This stub gives the saved id even when there is a single store, where nopCommerce
            // returns 0 whenever there are fewer than two stores.
            var storeId = await _genericAttributeService.GetAttributeAsync<int>(customer, StoreScopeAttribute);
            return await _storeService.GetStoreByIdAsync(storeId) != null ? storeId : 0;
        }
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreContext _storeContext;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeContext = storeContext;
        }

        /// <summary>The request's scheme and host; with no request, the current store's URL</summary>
        public string GetStoreHost(bool useSsl)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request != null && request.Host.HasValue)
                return $"{(useSsl ? "https" : request.Scheme)}://{request.Host.Value}/";
            // Without a request, this stub falls back to the store URL or localhost, and useSsl
            // false keeps the request's scheme. nopCommerce's GetStoreHost returns an empty string
            // without a request and uses http unless useSsl is set.
            var url = _storeContext.GetCurrentStoreAsync().Result?.Url;
            return string.IsNullOrWhiteSpace(url) ? "http://localhost/" : url.EndsWith('/') ? url : url + "/";
        }

        public string GetStoreLocation()
        {
            return GetStoreHost(false).TrimEnd('/') + _httpContextAccessor.HttpContext?.Request.PathBase.Value + "/";
        }
    }

    /// <summary>Stand-in sign-in: the customer whose id the sign-in cookie holds, no password</summary>
    public class WebWorkContext : IWorkContext
    {
        public const string CustomerCookie = "Nop.customer";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ICustomerService _customerService;

        public WebWorkContext(IHttpContextAccessor httpContextAccessor, ICustomerService customerService)
        {
            _httpContextAccessor = httpContextAccessor;
            _customerService = customerService;
        }

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            var cookie = _httpContextAccessor.HttpContext?.Request.Cookies[CustomerCookie];
            // This stub returns null when no customer matches, where nopCommerce creates a guest
            // customer.
            return int.TryParse(cookie, out var id) ? await _customerService.GetCustomerByIdAsync(id) : null;
        }
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes = prefixes ?? Array.Empty<string>();
        }

        public string Key { get; }
        public string[] Prefixes { get; }
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    /// <summary>Caches by key in memory and removes by prefix</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (object Value, string[] Prefixes)> _entries = new();

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            // Raw parameters go into string.Format as they are, so an entity gives its type name.
            // nopCommerce first turns an entity into its Id.
            return new CacheKey(string.Format(cacheKey.Key, cacheKeyParameters),
                cacheKey.Prefixes.Select(prefix => string.Format(prefix, cacheKeyParameters)).ToArray());
        }

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_entries.TryGetValue(key.Key, out var entry))
                return (T)entry.Value;
            var value = await acquire();
            _entries[key.Key] = (value, key.Prefixes);
            return value;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = string.Format(prefix, prefixParameters);
            foreach (var entry in _entries.Where(e => e.Key.StartsWith(prefix) || e.Value.Prefixes.Any(p => p.StartsWith(prefix))).ToList())
                _entries.TryRemove(entry.Key, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Settings loaded and saved through ISettingService</summary>
    public interface ISettings
    {
    }
}
