// Stands in for nopCommerce 4.60 (Nop.Services.Orders, Nop.Services.Common.PdfService, Nop.Services.Messages), which no registry serves: only what the plugin and the host example call.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Tax;
using Nop.Web.Models.Order;

namespace Nop.Services.Orders
{
    /// <summary>
    /// Order services: orders and their items come from repositories, and cart totals from product
    /// prices, the first shipping method and the tax service. Invoices and e-mail tokens are
    /// written from an order's items and its stored tax-rate string.
    /// </summary>
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) => _orderItemRepository.GetAllAsync(query => query.Where(i => i.OrderId == orderId));

        /// <summary>Reads "rate:amount;" pairs</summary>
        public SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr)
        {
            var taxRates = new SortedDictionary<decimal, decimal>();
            // A malformed pair throws here, and a repeated rate keeps its last amount, whereas
            // nopCommerce skips pairs that do not parse and keeps the first amount of a rate.
            foreach (var pair in (taxRatesStr ?? string.Empty).Split(';', System.StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')))
                taxRates[decimal.Parse(pair[0], CultureInfo.InvariantCulture)] = decimal.Parse(pair[1], CultureInfo.InvariantCulture);
            return taxRates;
        }
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal subTotal, decimal subTotalExclTax, decimal subTotalInclTax, decimal subTotalTax, SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
        Task<(decimal? shippingTotal, decimal taxRate, ShippingMethod shippingMethod)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
        Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true);
    }

    /// <summary>Sums a cart: its items, the shipping rate, and the tax provider's tax total</summary>
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        protected readonly ICustomerService _customerService;
        protected readonly IProductService _productService;
        protected readonly IRepository<ShippingMethod> _shippingMethodRepository;
        protected readonly IStoreContext _storeContext;
        protected readonly ITaxService _taxService;

        public OrderTotalCalculationService(ICustomerService customerService, IProductService productService,
            IRepository<ShippingMethod> shippingMethodRepository, IStoreContext storeContext, ITaxService taxService)
        {
            _customerService = customerService;
            _productService = productService;
            _shippingMethodRepository = shippingMethodRepository;
            _storeContext = storeContext;
            _taxService = taxService;
        }

        protected Task<Customer> GetCustomerAsync(IList<ShoppingCartItem> cart) => _customerService.GetCustomerByIdAsync(cart.FirstOrDefault()?.CustomerId ?? 0);

        public virtual async Task<(decimal subTotal, decimal subTotalExclTax, decimal subTotalInclTax, decimal subTotalTax, SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            var customer = await GetCustomerAsync(cart);
            var taxRates = new SortedDictionary<decimal, decimal>();
            // No discounts are applied to these subtotals, whereas nopCommerce subtracts them.
            decimal exclTax = 0, inclTax = 0;
            foreach (var item in cart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                var (itemExclTax, taxRate) = await _taxService.GetProductPriceAsync(product, product.Price * item.Quantity, false, customer);
                var (itemInclTax, _) = await _taxService.GetProductPriceAsync(product, product.Price * item.Quantity, true, customer);
                exclTax += itemExclTax;
                inclTax += itemInclTax;
                if (taxRate > decimal.Zero)
                    taxRates[taxRate] = taxRates.GetValueOrDefault(taxRate) + itemInclTax - itemExclTax;
            }

            return (includingTax ? inclTax : exclTax, exclTax, inclTax, inclTax - exclTax, taxRates);
        }

        public virtual async Task<(decimal? shippingTotal, decimal taxRate, ShippingMethod shippingMethod)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            // Shipping is the Rate of the lowest-Id shipping method here, whereas nopCommerce gets
            // rates from its shipping rate providers for the option the customer chose.
            var shippingMethod = cart.Any() ? (await _shippingMethodRepository.GetAllAsync(query => query.OrderBy(m => m.Id))).FirstOrDefault() : null;
            if (shippingMethod == null)
                return (null, decimal.Zero, null);
            var (shippingTotal, taxRate) = await _taxService.GetShippingPriceAsync(shippingMethod.Rate, includingTax, await GetCustomerAsync(cart));
            return (shippingTotal, taxRate, shippingMethod);
        }

        public virtual async Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true)
        {
            var result = await _taxService.GetTaxTotalAsync(new TaxTotalRequest
            {
                ShoppingCart = cart,
                Customer = await GetCustomerAsync(cart),
                StoreId = (await _storeContext.GetCurrentStoreAsync()).Id,
                UsePaymentMethodAdditionalFee = usePaymentMethodAdditionalFee
            });
            return (result?.TaxTotal ?? decimal.Zero, result?.TaxRates ?? new SortedDictionary<decimal, decimal>());
        }
    }
}

namespace Nop.Services.Common
{
    public interface IPdfService
    {
        Task PrintOrderToPdfAsync(Stream stream, Order order);
    }

    /// <summary>A renderer in nopCommerce; the stand-in writes a plain-text invoice</summary>
    public class PdfService : IPdfService
    {
        protected readonly IOrderService _orderService;
        protected readonly IPriceFormatter _priceFormatter;
        protected readonly IProductService _productService;

        public PdfService(IOrderService orderService, IPriceFormatter priceFormatter, IProductService productService)
        {
            _orderService = orderService;
            _priceFormatter = priceFormatter;
            _productService = productService;
        }

        public virtual async Task PrintOrderToPdfAsync(Stream stream, Order order)
        {
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
            await writer.WriteLineAsync($"Invoice for order #{order.Id}");
            foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
                await writer.WriteLineAsync($"{(await _productService.GetProductByIdAsync(item.ProductId))?.Name} x {item.Quantity}: {await _priceFormatter.FormatPriceAsync(item.PriceExclTax)}");
            await writer.WriteLineAsync($"Sub-total: {await _priceFormatter.FormatPriceAsync(order.OrderSubtotalExclTax)}");
            await writer.WriteLineAsync($"Shipping: {await _priceFormatter.FormatPriceAsync(order.OrderShippingExclTax)}");
            foreach (var taxRate in await PrepareTaxRatesAsync(order))
                await writer.WriteLineAsync($"Tax {taxRate.Rate}: {taxRate.Value}");
            await writer.WriteLineAsync($"Tax: {await _priceFormatter.FormatPriceAsync(order.OrderTax)}");
            await writer.WriteLineAsync($"Order total: {await _priceFormatter.FormatPriceAsync(order.OrderTotal)}");
        }

        /// <summary>The tax lines of the invoice, from the order's stored tax rates</summary>
        protected virtual Task<IList<OrderDetailsModel.TaxRate>> PrepareTaxRatesAsync(Order order)
        {
            return _priceFormatter.FormatTaxRatesAsync(_orderService.ParseTaxRates(order, order.TaxRates));
        }
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool persistForTheNextRequest = true);
        void ErrorNotification(string message, bool persistForTheNextRequest = true);
    }

    /// <summary>Notifications kept in TempData, so that they survive a redirect, until a page shows them</summary>
    public class NotificationService : INotificationService
    {
        public const string NotificationListKey = "NopNotifications";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        public void SuccessNotification(string message, bool persistForTheNextRequest = true) => Add("success", message);
        public void ErrorNotification(string message, bool persistForTheNextRequest = true) => Add("error", message);

        private void Add(string type, string message)
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var list = tempData.Peek(NotificationListKey) is string json ? JsonSerializer.Deserialize<List<string[]>>(json) : new List<string[]>();
            list.Add(new[] { type, message });
            tempData[NotificationListKey] = JsonSerializer.Serialize(list);
        }

        /// <summary>Takes the notifications that the page shows</summary>
        public static IList<string[]> TakeNotifications(ITempDataDictionary tempData)
        {
            return tempData[NotificationListKey] is string json ? JsonSerializer.Deserialize<List<string[]>>(json) : new List<string[]>();
        }
    }

    public class Token
    {
        public Token(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; }
    }

    public interface IMessageTokenProvider
    {
        Task AddOrderTokensAsync(IList<Token> tokens, Order order);
    }

    /// <summary>The order tokens of the order e-mails</summary>
    public class MessageTokenProvider : IMessageTokenProvider
    {
        protected readonly IOrderService _orderService;
        protected readonly IPriceFormatter _priceFormatter;
        protected readonly IProductService _productService;

        public MessageTokenProvider(IOrderService orderService, IPriceFormatter priceFormatter, IProductService productService)
        {
            _orderService = orderService;
            _priceFormatter = priceFormatter;
            _productService = productService;
        }

        public virtual async Task AddOrderTokensAsync(IList<Token> tokens, Order order)
        {
            // Only three tokens are added here, whereas nopCommerce adds many more order tokens,
            // such as addresses, payment details and totals.
            tokens.Add(new Token("Order.OrderNumber", order.Id.ToString()));
            var html = new StringBuilder("<table>");
            foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
                html.Append($"<tr><td>{(await _productService.GetProductByIdAsync(item.ProductId))?.Name} x {item.Quantity}</td><td>{await _priceFormatter.FormatPriceAsync(item.PriceExclTax)}</td></tr>");
            foreach (var taxRate in await PrepareTaxRatesAsync(order))
                html.Append($"<tr><td>Tax {taxRate.Rate}</td><td>{taxRate.Value}</td></tr>");
            tokens.Add(new Token("Order.Product(s)", html.Append("</table>").ToString()));
            tokens.Add(new Token("Order.OrderTotal", await _priceFormatter.FormatPriceAsync(order.OrderTotal)));
        }

        /// <summary>The tax lines of the order's totals, from the order's stored tax rates</summary>
        protected virtual Task<IList<OrderDetailsModel.TaxRate>> PrepareTaxRatesAsync(Order order)
        {
            return _priceFormatter.FormatTaxRatesAsync(_orderService.ParseTaxRates(order, order.TaxRates));
        }
    }
}
