// Host example standing in for nopCommerce 4.60 (Nop.Web), which no registry serves: it loads the plugin as nopCommerce does.
using System;
using System.IO;
using System.Linq;
using AutoMapper;
using FluentMigrator.Runner;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Factories;
using Nop.Web.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

//plugins: each Plugins/*/plugin.json with the assembly that it names
PluginService.Descriptors = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Plugins"), "plugin.json", SearchOption.AllDirectories)
    .Select(PluginDescriptor.Load).ToList();
var pluginAssemblies = PluginService.Descriptors.Select(d => d.ReferencedAssembly).ToList();
var assemblies = pluginAssemblies.Prepend(typeof(BaseEntity).Assembly).ToList();
NopDataConnection.Initialize(assemblies);
string ConnectionString(IServiceProvider serviceProvider) => $"Data Source={HostData.MapPath(serviceProvider.GetRequiredService<IConfiguration>(), "Database")}";

//the host's services
services.AddHttpContextAccessor();
services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
services.AddSingleton<INopFileProvider, NopFileProvider>();
services.AddScoped(serviceProvider => new NopDataConnection(ConnectionString(serviceProvider)));
services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
// SQLite holds the data here, in a file whose path comes from the "Database" configuration key;
// nopCommerce itself offers SQL Server, MySQL and PostgreSQL as its data providers.
services.AddFluentMigratorCore().ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(ConnectionString));
services.AddScoped<MigrationManager>();
services.AddScoped<IEventPublisher, EventPublisher>();
services.AddScoped<ISettingService, SettingService>();
services.AddScoped<ILocalizationService, LocalizationService>();
services.AddScoped<INotificationService, NotificationService>();
services.AddScoped<ILogger, DefaultLogger>();
services.AddScoped<IStoreService, StoreService>();
services.AddScoped<IStoreContext, WebStoreContext>();
services.AddScoped<IWebHelper, WebHelper>();
services.AddScoped<IWorkContext, WebWorkContext>();
services.AddScoped<ICustomerService, CustomerService>();
services.AddScoped<IPermissionService, PermissionService>();
services.AddScoped<IGenericAttributeService, GenericAttributeService>();
services.AddScoped<IAddressService, AddressService>();
services.AddScoped<ICountryService, CountryService>();
services.AddScoped<IStateProvinceService, StateProvinceService>();
services.AddScoped<IGeoLookupService, GeoLookupService>();
services.AddScoped<IProductService, ProductService>();
services.AddScoped<IPriceFormatter, PriceFormatter>();
services.AddScoped<IPaymentService, PaymentService>();
services.AddScoped<IOrderService, OrderService>();
services.AddScoped<IPluginService, PluginService>();
services.AddScoped<ITaxPluginManager, TaxPluginManager>();
services.AddScoped<ITaxCategoryService, TaxCategoryService>();
services.AddScoped<ITaxService, TaxService>();
services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
services.AddScoped<IShoppingCartModelFactory, ShoppingCartModelFactory>();
services.AddScoped<IOrderModelFactory, OrderModelFactory>();
services.AddScoped<Nop.Web.Areas.Admin.Factories.IOrderModelFactory, Nop.Web.Areas.Admin.Factories.OrderModelFactory>();
services.AddScoped<IPdfService, PdfService>();
services.AddScoped<IMessageTokenProvider, MessageTokenProvider>();
services.AddScoped<AdminMenu>();

//then the plugins' startups by their order, so that theirs replace the host's
var startups = assemblies.SelectMany(a => a.GetTypes())
    .Where(t => typeof(INopStartup).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
    .Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);

//settings, event consumers and mapper profiles
var types = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract).ToList();
foreach (var type in types.Where(t => typeof(ISettings).IsAssignableFrom(t)))
    services.AddScoped(type, serviceProvider => serviceProvider.GetRequiredService<ISettingService>()
        .LoadSettingAsync(type, serviceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result?.Id ?? 0).Result);
foreach (var type in types)
    foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);
AutoMapperConfiguration.Init(new MapperConfiguration(config =>
{
    foreach (var profile in types.Where(t => typeof(IOrderedMapperProfile).IsAssignableFrom(t))
        .Select(t => (IOrderedMapperProfile)Activator.CreateInstance(t)).OrderBy(p => p.Order))
        config.AddProfile((Profile)profile);
}));

var mvc = services.AddControllersWithViews().AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);
foreach (var assembly in pluginAssemblies)
    mvc.AddApplicationPart(assembly);

var app = builder.Build();
EngineContext.Current.Initialize(app.Services);
await HostData.InitializeAsync(app.Services);

app.UseRouting();
foreach (var startup in startups)
    startup.Configure(app);
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller}/{action}/{id?}");
app.Run();

public partial class Program
{
}
