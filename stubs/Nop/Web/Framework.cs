// Stands in for nopCommerce 4.60 (Nop.Web.Framework), which no registry serves: only what the plugin and the host example call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// Answers 403 with plain text, whereas nopCommerce redirects to the admin access-denied
        /// page.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => new ContentResult { Content = "Access denied", StatusCode = 403 };

        protected virtual Task<IActionResult> AccessDeniedDataTablesJson()
        {
            return Task.FromResult<IActionResult>(Json(new { error = "You do not have permission to perform the selected operation." }));
        }
    }

    public abstract class BasePluginController : BaseController
    {
    }
}

namespace Nop.Web.Framework.Menu
{
    public class SiteMapNode
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
        public RouteValueDictionary RouteValues { get; set; }
        public string Url { get; set; }
        public IList<SiteMapNode> ChildNodes { get; set; } = new List<SiteMapNode>();
        public string IconClass { get; set; }
        public bool Visible { get; set; }
    }

    public interface IAdminMenuPlugin : IPlugin
    {
        Task ManageSiteMapAsync(SiteMapNode rootNode);
    }
}

namespace Nop.Web.Framework.Models
{
    public partial record BaseNopModel
    {
        public Dictionary<string, string> CustomProperties { get; set; } = new();
    }

    public partial record BaseNopEntityModel : BaseNopModel
    {
        public int Id { get; set; }
    }

    public partial record BaseSearchModel : BaseNopModel
    {
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 10;
    }

    public abstract partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public int RecordsTotal { get; set; }
        public int RecordsFiltered { get; set; }
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListModelExtensions
    {
        /// <summary>Fills a grid page: its rows and the number of records</summary>
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            listModel.Data = await dataFillFunction().ToListAsync();
            listModel.RecordsTotal = listModel.RecordsFiltered = objectList.TotalCount;
            return listModel;
        }

        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    public class NullJsonResult : JsonResult
    {
        public NullJsonResult() : base(null)
        {
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>The admin area wants a signed-in customer; each page checks its own permission</summary>
    public sealed class AuthorizeAdminAttribute : TypeFilterAttribute
    {
        public AuthorizeAdminAttribute() : base(typeof(AuthorizeAdminFilter))
        {
        }

        private class AuthorizeAdminFilter : IAsyncAuthorizationFilter
        {
            private readonly IWorkContext _workContext;
            public AuthorizeAdminFilter(IWorkContext workContext) => _workContext = workContext;

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                // Only a missing current customer is refused, with 401, whereas nopCommerce
                // requires the permission to access the admin panel.
                if (await _workContext.GetCurrentCustomerAsync() == null)
                    context.Result = new UnauthorizedResult();
            }
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the locale resources</summary>
    public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).Result;
    }
}
