// Stands in for nopCommerce 4.60 (Nop.Services.Plugins), which no registry serves: only what the plugin and the host example call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using LinqToDB;
using LinqToDB.Async;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Services.Plugins
{
    /// <summary>
    /// Plugin loading and lifecycle: descriptors are read from plugin.json files, and the service
    /// installs, uninstalls and updates plugins by running their assemblies' migrations and calling
    /// their hooks, keeping what is installed in a repository.
    /// </summary>
    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public interface IMiscPlugin : IPlugin
    {
    }

    /// <summary>A plugin as its plugin.json describes it</summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        [JsonIgnore] public Assembly ReferencedAssembly { get; set; }
        [JsonIgnore] public Type PluginType { get; set; }
        public bool Installed { get; set; }

        /// <summary>Reads plugin.json and loads the assembly that its FileName names</summary>
        public static PluginDescriptor Load(string pluginJsonPath)
        {
            var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(pluginJsonPath));
            // The assembly is loaded by name into the default context here, whereas nopCommerce
            // loads plugin assemblies from the plugin's own folder.
            descriptor.ReferencedAssembly = AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(Path.GetFileNameWithoutExtension(descriptor.FileName)));
            descriptor.PluginType = descriptor.ReferencedAssembly.GetTypes().Single(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            return descriptor;
        }
    }

    public interface IPluginService
    {
        Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync();
        Task<IList<T>> GetPluginsAsync<T>() where T : class, IPlugin;
        Task InstallPluginAsync(string systemName);
        Task UninstallPluginAsync(string systemName);
        Task UpdatePluginsAsync();
    }

    /// <summary>The loaded plugins; which are installed, and at which version, is kept in the database</summary>
    public class PluginService : IPluginService
    {
        private readonly IRepository<InstalledPlugin> _installedPluginRepository;
        private readonly MigrationManager _migrationManager;
        private readonly IServiceProvider _serviceProvider;

        public PluginService(IRepository<InstalledPlugin> installedPluginRepository, MigrationManager migrationManager, IServiceProvider serviceProvider)
        {
            _installedPluginRepository = installedPluginRepository;
            _migrationManager = migrationManager;
            _serviceProvider = serviceProvider;
        }

        public static IList<PluginDescriptor> Descriptors { get; set; } = new List<PluginDescriptor>();

        private IPlugin CreateInstance(PluginDescriptor descriptor)
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(_serviceProvider, descriptor.PluginType);
            plugin.PluginDescriptor = descriptor;
            return plugin;
        }

        private Task<InstalledPlugin> GetInstalledAsync(string systemName) => _installedPluginRepository.Table.FirstOrDefaultAsync(p => p.SystemName == systemName);

        public async Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync()
        {
            var installed = (await _installedPluginRepository.GetAllAsync()).Select(p => p.SystemName).ToList();
            foreach (var descriptor in Descriptors)
                descriptor.Installed = installed.Contains(descriptor.SystemName);
            return Descriptors;
        }

        public async Task<IList<T>> GetPluginsAsync<T>() where T : class, IPlugin
        {
            return (await GetPluginDescriptorsAsync()).Where(d => d.Installed && typeof(T).IsAssignableFrom(d.PluginType))
                .Select(d => (T)CreateInstance(d)).ToList();
        }

        /// <summary>Installation migrations, then the plugin's own install</summary>
        public async Task InstallPluginAsync(string systemName)
        {
            // The plugin is installed at once here, whereas nopCommerce marks it for install,
            // installs it at the next application start, and keeps the list in a plugins file
            // rather than the database.
            var descriptor = Descriptors.Single(d => d.SystemName == systemName);
            if (await GetInstalledAsync(systemName) != null)
                return;
            _migrationManager.ApplyUpMigrations(descriptor.ReferencedAssembly);
            await CreateInstance(descriptor).InstallAsync();
            await _installedPluginRepository.InsertAsync(new InstalledPlugin { SystemName = systemName, Version = descriptor.Version });
        }

        /// <summary>The plugin's own uninstall, then its migrations down</summary>
        public async Task UninstallPluginAsync(string systemName)
        {
            var descriptor = Descriptors.Single(d => d.SystemName == systemName);
            var installed = await GetInstalledAsync(systemName);
            if (installed == null)
                return;
            await CreateInstance(descriptor).UninstallAsync();
            _migrationManager.ApplyDownMigrations(descriptor.ReferencedAssembly);
            await _installedPluginRepository.DeleteAsync(installed);
        }

        /// <summary>An installed version older than the descriptor's: update migrations, then the plugin's own update</summary>
        public async Task UpdatePluginsAsync()
        {
            foreach (var installed in await _installedPluginRepository.GetAllAsync())
            {
                var descriptor = Descriptors.FirstOrDefault(d => d.SystemName == installed.SystemName);
                if (descriptor == null || Version.Parse(installed.Version) >= Version.Parse(descriptor.Version))
                    continue;
                _migrationManager.ApplyUpMigrations(descriptor.ReferencedAssembly, true);
                await CreateInstance(descriptor).UpdateAsync(installed.Version, descriptor.Version);
                installed.Version = descriptor.Version;
                await _installedPluginRepository.UpdateAsync(installed);
            }
        }
    }
}
