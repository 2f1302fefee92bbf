// Host example standing in for nopCommerce 4.60 (Nop.Web): the public pages that the plugin's jobs show on; they answer with JSON of their model.
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Models.Directory;
using Nop.Web.Factories;

namespace Nop.Web.Controllers
{
    public class CustomerController : Controller
    {
        /// <summary>Stand-in sign-in: by customer id, no password</summary>
        [HttpGet("login/{customerId:int}", Name = "Login")]
        public IActionResult Login(int customerId, string returnUrl = null)
        {
            Response.Cookies.Append(WebWorkContext.CustomerCookie, customerId.ToString());
            return returnUrl == null ? Content($"Signed in as customer {customerId}") : LocalRedirect(returnUrl);
        }
    }

    public class CountryController : Controller
    {
        [HttpGet("country/getstatesbycountryid", Name = "GetStatesByCountryId")]
        public async Task<IActionResult> GetStatesByCountryId(int countryId, [FromServices] IStateProvinceService stateProvinceService)
        {
            // Passes language 0 and showHidden true, so unpublished states come back too.
            // nopCommerce's public action lists only published states in the working language.
            var states = await stateProvinceService.GetStateProvincesByCountryIdAsync(countryId, 0, true);
            return Json(states.Select(state => new StateProvinceModel { Id = state.Id, Name = state.Name }));
        }
    }

    public class ProductController : Controller
    {
        /// <summary>The product's price without and with tax for the signed-in customer</summary>
        [HttpGet("product/{productId:int}/price", Name = "ProductPrice")]
        public async Task<IActionResult> Price(int productId, [FromServices] IProductService productService, [FromServices] ITaxService taxService, [FromServices] IWorkContext workContext)
        {
            var product = await productService.GetProductByIdAsync(productId);
            if (product == null)
                return NotFound();
            var customer = await workContext.GetCurrentCustomerAsync();
            var (price, taxRate) = await taxService.GetProductPriceAsync(product, product.Price, false, customer);
            var (priceWithTax, _) = await taxService.GetProductPriceAsync(product, product.Price, true, customer);
            return Json(new { product.Name, Price = price, PriceWithTax = priceWithTax, TaxRate = taxRate });
        }
    }

    public class ShoppingCartController : Controller
    {
        /// <summary>The totals of the signed-in customer's cart</summary>
        [HttpGet("cart/ordertotals", Name = "OrderTotals")]
        public async Task<IActionResult> OrderTotals([FromServices] IWorkContext workContext, [FromServices] IRepository<ShoppingCartItem> cartRepository,
            [FromServices] IShoppingCartModelFactory shoppingCartModelFactory)
        {
            var customer = await workContext.GetCurrentCustomerAsync();
            if (customer == null)
                return Unauthorized();
            // Takes every cart item of the customer, of any cart type and from any store.
            // nopCommerce reads only the shopping cart of the current store, without wishlist
            // items.
            var cart = await cartRepository.GetAllAsync(query => query.Where(item => item.CustomerId == customer.Id));
            return Json(await shoppingCartModelFactory.PrepareOrderTotalsModelAsync(cart));
        }
    }

    public class OrderController : Controller
    {
        [HttpGet("orderdetails/{orderId:int}", Name = "OrderDetails")]
        public async Task<IActionResult> Details(int orderId, [FromServices] IWorkContext workContext, [FromServices] IOrderService orderService,
            [FromServices] IOrderModelFactory orderModelFactory)
        {
            var order = await orderService.GetOrderByIdAsync(orderId);
            if (order == null || order.CustomerId != (await workContext.GetCurrentCustomerAsync())?.Id)
                return Unauthorized();
            return Json(await orderModelFactory.PrepareOrderDetailsModelAsync(order));
        }
    }
}
