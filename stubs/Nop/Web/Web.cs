// Stands in for nopCommerce 4.60 (Nop.Web, Nop.Web.Areas.Admin), which no registry serves: only what the plugin and the host example call.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure.Mapper;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Models.Order;
using Nop.Web.Models.ShoppingCart;

namespace Nop.Web.Models.ShoppingCart
{
    public partial record OrderTotalsModel : BaseNopModel
    {
        public string SubTotal { get; set; }
        public string Shipping { get; set; }
        public string Tax { get; set; }
        public bool DisplayTaxRates { get; set; }
        public IList<TaxRate> TaxRates { get; set; } = new List<TaxRate>();

        public partial record TaxRate : BaseNopModel
        {
            public string Rate { get; set; }
            public string Value { get; set; }
        }
    }
}

namespace Nop.Web.Models.Order
{
    public partial record OrderDetailsModel : BaseNopEntityModel
    {
        public string OrderSubtotal { get; set; }
        public string OrderShipping { get; set; }
        public string Tax { get; set; }
        public string OrderTotal { get; set; }
        public bool DisplayTaxRates { get; set; }
        public IList<TaxRate> TaxRates { get; set; } = new List<TaxRate>();

        public partial record TaxRate : BaseNopModel
        {
            public string Rate { get; set; }
            public string Value { get; set; }
        }
    }
}

namespace Nop.Web.Factories
{
    public interface IShoppingCartModelFactory
    {
        Task<OrderTotalsModel> PrepareOrderTotalsModelAsync(IList<ShoppingCartItem> cart);
    }

    public class ShoppingCartModelFactory : IShoppingCartModelFactory
    {
        protected readonly IOrderTotalCalculationService _orderTotalCalculationService;
        protected readonly IPriceFormatter _priceFormatter;
        protected readonly TaxSettings _taxSettings;

        public ShoppingCartModelFactory(IOrderTotalCalculationService orderTotalCalculationService, IPriceFormatter priceFormatter, TaxSettings taxSettings)
        {
            _orderTotalCalculationService = orderTotalCalculationService;
            _priceFormatter = priceFormatter;
            _taxSettings = taxSettings;
        }

        /// <summary>The cart's totals; a line for each tax rate when TaxSettings say so</summary>
        public virtual async Task<OrderTotalsModel> PrepareOrderTotalsModelAsync(IList<ShoppingCartItem> cart)
        {
            var model = new OrderTotalsModel();
            if (!cart.Any())
                return model;
            var (_, subTotal, _, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, false);
            var (shipping, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, false);
            var (tax, taxRates) = await _orderTotalCalculationService.GetTaxTotalAsync(cart);
            model.SubTotal = await _priceFormatter.FormatPriceAsync(subTotal);
            model.Shipping = shipping.HasValue ? await _priceFormatter.FormatPriceAsync(shipping.Value) : null;
            model.Tax = await _priceFormatter.FormatPriceAsync(tax);
            // Rates are shown whenever TaxSettings.DisplayTaxRates holds and a positive rate
            // exists, whereas nopCommerce also weighs the settings that hide zero tax or tax in
            // the order summary.
            model.DisplayTaxRates = _taxSettings.DisplayTaxRates && taxRates.Any(r => r.Key > decimal.Zero);
            if (model.DisplayTaxRates)
                model.TaxRates = (await _priceFormatter.FormatTaxRatesAsync(taxRates)).Select(r => new OrderTotalsModel.TaxRate { Rate = r.Rate, Value = r.Value }).ToList();
            return model;
        }
    }

    public interface IOrderModelFactory
    {
        Task<OrderDetailsModel> PrepareOrderDetailsModelAsync(Order order);
    }

    public class OrderModelFactory : IOrderModelFactory
    {
        protected readonly IOrderService _orderService;
        protected readonly IPriceFormatter _priceFormatter;
        protected readonly TaxSettings _taxSettings;

        public OrderModelFactory(IOrderService orderService, IPriceFormatter priceFormatter, TaxSettings taxSettings)
        {
            _orderService = orderService;
            _priceFormatter = priceFormatter;
            _taxSettings = taxSettings;
        }

        /// <summary>The order's totals; a line for each stored tax rate when TaxSettings say so</summary>
        public virtual async Task<OrderDetailsModel> PrepareOrderDetailsModelAsync(Order order)
        {
            var taxRates = _orderService.ParseTaxRates(order, order.TaxRates);
            // Subtotal and shipping are always shown excluding tax, whereas nopCommerce picks
            // including or excluding tax by the order's customer tax display type.
            return new OrderDetailsModel
            {
                Id = order.Id,
                OrderSubtotal = await _priceFormatter.FormatPriceAsync(order.OrderSubtotalExclTax),
                OrderShipping = await _priceFormatter.FormatPriceAsync(order.OrderShippingExclTax),
                Tax = await _priceFormatter.FormatPriceAsync(order.OrderTax),
                OrderTotal = await _priceFormatter.FormatPriceAsync(order.OrderTotal),
                DisplayTaxRates = _taxSettings.DisplayTaxRates && taxRates.Any(),
                TaxRates = _taxSettings.DisplayTaxRates ? await _priceFormatter.FormatTaxRatesAsync(taxRates) : new List<OrderDetailsModel.TaxRate>()
            };
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.Admin)]
    [AuthorizeAdmin]
    public abstract class BaseAdminController : BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    public partial record OrderModel : BaseNopEntityModel
    {
        public int CustomerId { get; set; }
        public string OrderSubtotalExclTax { get; set; }
        public string OrderShippingExclTax { get; set; }
        public string Tax { get; set; }
        public string OrderTotal { get; set; }
        public IList<TaxRate> TaxRates { get; set; } = new List<TaxRate>();

        public partial record TaxRate : BaseNopModel
        {
            public string Rate { get; set; }
            public string Value { get; set; }
        }
    }
}

namespace Nop.Web.Areas.Admin.Factories
{
    public interface IOrderModelFactory
    {
        Task<OrderModel> PrepareOrderModelAsync(Order order);
    }

    public class OrderModelFactory : IOrderModelFactory
    {
        protected readonly IOrderService _orderService;
        protected readonly IPriceFormatter _priceFormatter;

        public OrderModelFactory(IOrderService orderService, IPriceFormatter priceFormatter)
        {
            _orderService = orderService;
            _priceFormatter = priceFormatter;
        }

        /// <summary>The order's totals, with a line for each stored tax rate</summary>
        public virtual async Task<OrderModel> PrepareOrderModelAsync(Order order)
        {
            var taxRates = await _priceFormatter.FormatTaxRatesAsync(_orderService.ParseTaxRates(order, order.TaxRates));
            return new OrderModel
            {
                Id = order.Id,
                CustomerId = order.CustomerId,
                OrderSubtotalExclTax = await _priceFormatter.FormatPriceAsync(order.OrderSubtotalExclTax),
                OrderShippingExclTax = await _priceFormatter.FormatPriceAsync(order.OrderShippingExclTax),
                Tax = await _priceFormatter.FormatPriceAsync(order.OrderTax),
                OrderTotal = await _priceFormatter.FormatPriceAsync(order.OrderTotal),
                TaxRates = taxRates.Select(r => new OrderModel.TaxRate { Rate = r.Rate, Value = r.Value }).ToList()
            };
        }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Warning
    }

    public partial record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published while the system warnings page is built, so that plugins add theirs</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Areas.Admin.Models.Directory
{
    public partial record StateProvinceModel : BaseNopEntityModel
    {
        public string Name { get; set; }
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    public static class MappingExtensions
    {
        public static TModel ToSettingsModel<TModel>(this ISettings settings) where TModel : BaseNopModel, ISettingsModel
        {
            return AutoMapperConfiguration.Mapper.Map<TModel>(settings);
        }

        public static TSettings ToSettings<TSettings, TModel>(this TModel model, TSettings settings)
            where TSettings : class, ISettings where TModel : BaseNopModel, ISettingsModel
        {
            return AutoMapperConfiguration.Mapper.Map(model, settings);
        }
    }
}
