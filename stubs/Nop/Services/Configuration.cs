// Stands in for nopCommerce 4.60 (Nop.Services.Configuration, Nop.Services.Localization), which no registry serves: only what the plugin and the host example call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqToDB;
using LinqToDB.Async;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain;
using Nop.Data;

namespace Nop.Services.Configuration
{
    /// <summary>
    /// Settings and locale resources kept in repositories: the settings service caches all stored
    /// settings under one key until a save or delete clears it, and the localization service looks
    /// up a table of named strings that has no language.
    /// </summary>
    public interface ISettingService
    {
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>Settings kept as "type.property" keys per store (0: all stores), cached until saved</summary>
    public class SettingService : ISettingService
    {
        private static readonly CacheKey _allSettingsCacheKey = new("nop.setting.all", "nop.setting.");
        private readonly IRepository<Setting> _settingRepository;
        private readonly IStaticCacheManager _staticCacheManager;

        public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
        {
            _settingRepository = settingRepository;
            _staticCacheManager = staticCacheManager;
        }

        private static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
        {
            // A selector whose body is not a property access throws InvalidCastException here,
            // whereas nopCommerce throws ArgumentException.
            return GetKey(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);
        }

        private async Task<Setting> FindAsync(string key, int storeId, bool loadSharedValueIfNotFound = false)
        {
            var settings = await _staticCacheManager.GetAsync(_allSettingsCacheKey, async () => await _settingRepository.GetAllAsync());
            bool Match(Setting s, int id) => s.Name.Equals(key, StringComparison.OrdinalIgnoreCase) && s.StoreId == id;
            return settings.FirstOrDefault(s => Match(s, storeId))
                ?? (loadSharedValueIfNotFound && storeId > 0 ? settings.FirstOrDefault(s => Match(s, 0)) : null);
        }

        private async Task SetSettingAsync(string key, Type type, object value, int storeId)
        {
            var text = TypeDescriptor.GetConverter(type).ConvertToInvariantString(value) ?? string.Empty;
            var setting = await FindAsync(key, storeId);
            if (setting == null)
                await _settingRepository.InsertAsync(new Setting { Name = key.ToLowerInvariant(), Value = text, StoreId = storeId });
            else
            {
                setting.Value = text;
                await _settingRepository.UpdateAsync(setting);
            }
        }

        public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = await FindAsync(key, storeId, loadSharedValueIfNotFound);
            return setting == null ? defaultValue : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(setting.Value);
        }

        public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                var setting = await FindAsync(GetKey(type, property.Name), storeId, true);
                if (setting != null)
                    property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(setting.Value));
            }

            return settings;
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                await SetSettingAsync(GetKey(typeof(T), property.Name), property.PropertyType, property.GetValue(settings), storeId);
            await ClearCacheAsync();
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            await SetSettingAsync(GetKey(keySelector), typeof(TPropType), keySelector.Compile()(settings), storeId);
            if (clearCache)
                await ClearCacheAsync();
        }

        /// <summary>Saves the value for the store when it overrides the shared one, else removes the store's own value</summary>
        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
            {
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
                return;
            }

            var setting = await FindAsync(GetKey(keySelector), storeId);
            if (setting != null)
                await _settingRepository.DeleteAsync(setting);
            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            return await FindAsync(GetKey(keySelector), storeId) != null;
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            foreach (var setting in await _settingRepository.GetAllAsync(query => query.Where(s => s.Name.StartsWith(prefix))))
                await _settingRepository.DeleteAsync(setting);
            await ClearCacheAsync();
        }

        public Task ClearCacheAsync() => _staticCacheManager.RemoveByPrefixAsync(_allSettingsCacheKey.Prefixes[0]);
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }

    /// <summary>Locale resources by name (case-insensitive); a missing one gives its key</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _lsrRepository;
        public LocalizationService(IRepository<LocaleStringResource> lsrRepository) => _lsrRepository = lsrRepository;

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var name = resourceKey.Trim().ToLowerInvariant();
            // The name is looked up with no language here, whereas nopCommerce keeps resources per
            // language and reads those of the current working language.
            return (await _lsrRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == name))?.ResourceValue ?? resourceKey;
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var (key, value) in resources)
            {
                var name = key.ToLowerInvariant();
                var resource = await _lsrRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == name);
                if (resource == null)
                    await _lsrRepository.InsertAsync(new LocaleStringResource { ResourceName = name, ResourceValue = value });
                else if (resource.ResourceValue != value)
                {
                    resource.ResourceValue = value;
                    await _lsrRepository.UpdateAsync(resource);
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
        {
            var prefix = resourceNamePrefix.ToLowerInvariant();
            foreach (var resource in await _lsrRepository.GetAllAsync(query => query.Where(r => r.ResourceName.StartsWith(prefix))))
                await _lsrRepository.DeleteAsync(resource);
        }
    }
}
