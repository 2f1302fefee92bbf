using MelveVo.Plugin.Tax.MultipleTaxes.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Factories;

namespace MelveVo.Plugin.Tax.MultipleTaxes
{
    /// <summary>
    /// Represents object for the configuring services on application startup
    /// </summary>
    public class NopStartup : INopStartup
    {
        /// <summary>
        /// Configure services for application
        /// </summary>
        /// <param name="services">Collection of service descriptors</param>
        /// <param name="configuration">Configuration of the application</param>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            //register custom services
            services.AddScoped<IMultipleTaxRateService, MultipleTaxRateService>();

            services.AddScoped<IShoppingCartModelFactory, OverriddenShoppingCartModelFactory>();
            services.AddScoped<IPdfService, OverriddenPdfService>();
            services.AddScoped<IMessageTokenProvider, OverriddenMessageTokenProvider>();
            services.AddScoped<IOrderModelFactory, OverriddenOrderModelFactory>();
            services.AddScoped<Nop.Web.Areas.Admin.Factories.IOrderModelFactory, OverriddenAdminOrderModelFactory>();
            services.AddScoped<IOrderTotalCalculationService, MultipleTaxesOrderTotalCalculationService>();
            services.AddScoped<MultipleTaxesTaxService>();
        }

        /// <summary>
        /// Configure the using of added middleware
        /// </summary>
        /// <param name="application">Builder for configuring an application's request pipeline</param>
        public void Configure(IApplicationBuilder application)
        {
        }

        /// <summary>
        /// Gets order of this startup configuration implementation
        /// </summary>
        public int Order => 20011;
    }
}
