// Host example standing in for nopCommerce 4.60 (Nop.Web admin area): the admin pages that the plugin's jobs use.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Events;
using Nop.Services.Common;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>The host's admin pages: for customers with the admin panel permission</summary>
    public abstract class AdminHostController : BaseAdminController
    {
        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            if (await HttpContext.RequestServices.GetRequiredService<IPermissionService>().AuthorizeAsync(StandardPermissionProvider.AccessAdminPanel))
                await next();
            else
                context.Result = AccessDeniedView();
        }
    }

    public class HomeController : AdminHostController
    {
        public IActionResult Index() => View();
    }

    public class CommonController : AdminHostController
    {
        /// <summary>The system warnings: the host's, then what the consumers of SystemWarningCreatedEvent add</summary>
        public async Task<IActionResult> Warnings([FromServices] IEventPublisher eventPublisher)
        {
            // The host's own checks are not run here: the JSON holds only what the event's
            // consumers add. nopCommerce's Warnings page first gathers its own warnings and then
            // appends the event's warnings in a view.
            var warningEvent = new SystemWarningCreatedEvent();
            await eventPublisher.PublishAsync(warningEvent);
            return Json(warningEvent.SystemWarnings);
        }
    }

    public class PluginController : AdminHostController
    {
        private readonly IPluginService _pluginService;

        public PluginController(IPluginService pluginService) => _pluginService = pluginService;

        public async Task<IActionResult> List()
        {
            var descriptors = await _pluginService.GetPluginDescriptorsAsync();
            ViewBag.ConfigurationUrls = (await _pluginService.GetPluginsAsync<IPlugin>())
                .ToDictionary(plugin => plugin.PluginDescriptor.SystemName, plugin => plugin.GetConfigurationPageUrl());
            return View(descriptors);
        }

        [HttpPost]
        public async Task<IActionResult> Install(string systemName)
        {
            await _pluginService.InstallPluginAsync(systemName);
            return RedirectToAction(nameof(List));
        }

        [HttpPost]
        public async Task<IActionResult> Uninstall(string systemName)
        {
            await _pluginService.UninstallPluginAsync(systemName);
            return RedirectToAction(nameof(List));
        }
    }

    public class SettingController : AdminHostController
    {
        /// <summary>The store whose settings the settings pages edit (0: all stores)</summary>
        public async Task<IActionResult> ChangeStoreScopeConfiguration(int storeid, string returnUrl, [FromServices] IWorkContext workContext,
            [FromServices] IGenericAttributeService genericAttributeService)
        {
            // Any id is saved, even one that names no store, and a non-local returnUrl makes
            // LocalRedirect throw. nopCommerce saves only an existing store or 0 and sends a
            // non-local address to the admin home page. An unknown id still reads back as 0
            // through WebStoreContext.GetActiveStoreScopeConfigurationAsync.
            await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), WebStoreContext.StoreScopeAttribute, storeid);
            return LocalRedirect(returnUrl ?? "/Admin");
        }
    }

    public class TaxController : AdminHostController
    {
        [HttpPost]
        public async Task<IActionResult> CategoryDelete(int id, [FromServices] ITaxCategoryService taxCategoryService)
        {
            var taxCategory = await taxCategoryService.GetTaxCategoryByIdAsync(id);
            if (taxCategory == null)
                return NotFound();
            await taxCategoryService.DeleteTaxCategoryAsync(taxCategory);
            return Json(new { Result = true });
        }
    }

    public class OrderController : AdminHostController
    {
        private readonly IOrderService _orderService;

        public OrderController(IOrderService orderService) => _orderService = orderService;

        public async Task<IActionResult> Edit(int id, [FromServices] IOrderModelFactory orderModelFactory)
        {
            var order = await _orderService.GetOrderByIdAsync(id);
            return order == null ? NotFound() : Json(await orderModelFactory.PrepareOrderModelAsync(order));
        }

        /// <summary>The order's invoice (the stand-in PDF service writes plain text)</summary>
        public async Task<IActionResult> PdfInvoice(int id, [FromServices] IPdfService pdfService)
        {
            var order = await _orderService.GetOrderByIdAsync(id);
            if (order == null)
                return NotFound();
            var stream = new MemoryStream();
            await pdfService.PrintOrderToPdfAsync(stream, order);
            return File(stream.ToArray(), "text/plain", $"order_{order.Id}.txt");
        }

        /// <summary>The tokens of the order's e-mails</summary>
        public async Task<IActionResult> EmailTokens(int id, [FromServices] IMessageTokenProvider messageTokenProvider)
        {
            var order = await _orderService.GetOrderByIdAsync(id);
            if (order == null)
                return NotFound();
            var tokens = new List<Token>();
            await messageTokenProvider.AddOrderTokensAsync(tokens, order);
            return Json(tokens.ToDictionary(token => token.Key, token => token.Value));
        }
    }
}
