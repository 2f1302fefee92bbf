// Host example standing in for nopCommerce 4.60 (Nop.Web): its database, sample data, schema and admin menu.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using FluentMigrator;
using LinqToDB.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Services.Plugins;
using Nop.Web.Framework.Menu;

namespace Nop.Web.Infrastructure
{
    public static class HostData
    {
        private static IEnumerable<Type> EntityTypes => typeof(BaseEntity).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseEntity)));

        /// <summary>A path that a setting names, from the content root</summary>
        public static string MapPath(IConfiguration configuration, string key)
        {
            return Path.Combine(configuration[WebHostDefaults.ContentRootKey] ?? AppContext.BaseDirectory, configuration[key]);
        }

        /// <summary>A new database gets the host's tables and the sample data; installed plugins of an older version are updated</summary>
        public static async Task InitializeAsync(IServiceProvider services)
        {
            var configuration = services.GetRequiredService<IConfiguration>();
            var database = MapPath(configuration, "Database");
            var isNew = !File.Exists(database);
            Directory.CreateDirectory(Path.GetDirectoryName(database));
            Directory.CreateDirectory(services.GetRequiredService<INopFileProvider>().MapPath("~/Logs"));

            using var scope = services.CreateScope();
            scope.ServiceProvider.GetRequiredService<MigrationManager>().ApplyUpMigrations(typeof(HostData).Assembly);
            if (isNew)
            {
                var dataConnection = scope.ServiceProvider.GetRequiredService<NopDataConnection>();
                var insert = typeof(HostData).GetMethod(nameof(Insert), BindingFlags.NonPublic | BindingFlags.Static);
                foreach (var (name, rows) in JsonNode.Parse(await File.ReadAllTextAsync(MapPath(configuration, "SampleData"))).AsObject())
                    insert.MakeGenericMethod(EntityTypes.Single(t => t.Name == name)).Invoke(null, new object[] { dataConnection, rows });
            }

            await scope.ServiceProvider.GetRequiredService<IPluginService>().UpdatePluginsAsync();
        }

        private static void Insert<T>(NopDataConnection dataConnection, JsonNode rows) where T : BaseEntity
        {
            dataConnection.BulkCopy(new BulkCopyOptions { KeepIdentity = true }, rows.Deserialize<List<T>>());
        }

        /// <summary>The host's tables</summary>
        [NopMigration("2022/12/01 00:00:00:0000000", "Nop.Web base schema", MigrationProcessType.Installation)]
        public class SchemaMigration : Migration
        {
            public override void Up()
            {
                foreach (var type in EntityTypes)
                    Create.TableFor(type);
            }

            public override void Down()
            {
                foreach (var type in EntityTypes)
                    Delete.Table(NameCompatibilityManager.GetTableName(type));
            }
        }
    }

    /// <summary>The admin menu: the host's nodes, then what each installed IAdminMenuPlugin adds</summary>
    public class AdminMenu
    {
        private readonly IPluginService _pluginService;

        public AdminMenu(IPluginService pluginService) => _pluginService = pluginService;

        public async Task<SiteMapNode> GetRootNodeAsync()
        {
            // The host's nodes are fixed here, three under the root, where nopCommerce loads its
            // admin menu from its sitemap file. A plugin that looks for a node by system name
            // finds only these nodes.
            var rootNode = new SiteMapNode { SystemName = "Home", Title = "Home", Visible = true };
            rootNode.ChildNodes.Add(new SiteMapNode { SystemName = "Dashboard", Title = "Dashboard", Url = "Admin", Visible = true });
            rootNode.ChildNodes.Add(new SiteMapNode { SystemName = "Local plugins", Title = "Plugins", Url = "Admin/Plugin/List", Visible = true });
            rootNode.ChildNodes.Add(new SiteMapNode { SystemName = "Warnings", Title = "System warnings", Url = "Admin/Common/Warnings", Visible = true });
            foreach (var plugin in await _pluginService.GetPluginsAsync<IAdminMenuPlugin>())
                await plugin.ManageSiteMapAsync(rootNode);
            return rootNode;
        }
    }
}
