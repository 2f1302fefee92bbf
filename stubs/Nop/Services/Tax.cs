// Stands in for nopCommerce 4.60 (Nop.Services.Tax), which no registry serves: only what the plugin and the host example call.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Services.Tax
{
    public class TaxRateRequest
    {
        public Customer Customer { get; set; }
        public Product Product { get; set; }
        public Address Address { get; set; }
        public int TaxCategoryId { get; set; }
        public decimal Price { get; set; }
        public int CurrentStoreId { get; set; }
    }

    public class TaxRateResult
    {
        public decimal TaxRate { get; set; }
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
    }

    public class TaxTotalRequest
    {
        public IList<ShoppingCartItem> ShoppingCart { get; set; }
        public Customer Customer { get; set; }
        public int StoreId { get; set; }
        public bool UsePaymentMethodAdditionalFee { get; set; }
    }

    public class TaxTotalResult
    {
        public decimal TaxTotal { get; set; }
        public SortedDictionary<decimal, decimal> TaxRates { get; set; }
    }

    public interface ITaxProvider : IPlugin
    {
        Task<TaxRateResult> GetTaxRateAsync(TaxRateRequest taxRateRequest);
        Task<TaxTotalResult> GetTaxTotalAsync(TaxTotalRequest taxTotalRequest);
    }

    public interface ITaxPluginManager
    {
        Task<ITaxProvider> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        Task<ITaxProvider> LoadPrimaryPluginAsync(Customer customer = null, int storeId = 0);
    }

    /// <summary>The installed tax providers; the primary one is the one that TaxSettings name</summary>
    public class TaxPluginManager : ITaxPluginManager
    {
        private readonly IPluginService _pluginService;
        private readonly TaxSettings _taxSettings;

        public TaxPluginManager(IPluginService pluginService, TaxSettings taxSettings)
        {
            _pluginService = pluginService;
            _taxSettings = taxSettings;
        }

        public async Task<ITaxProvider> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
        {
            // The customer and store arguments are ignored and the provider is found by system
            // name alone, whereas nopCommerce also filters plugins by the customer's roles and by
            // the stores a plugin is limited to.
            return (await _pluginService.GetPluginsAsync<ITaxProvider>()).FirstOrDefault(p => p.PluginDescriptor.SystemName == systemName);
        }

        public Task<ITaxProvider> LoadPrimaryPluginAsync(Customer customer = null, int storeId = 0)
        {
            // When no provider carries the name in TaxSettings this returns null, unlike
            // nopCommerce, which falls back to the first loaded provider.
            return LoadPluginBySystemNameAsync(_taxSettings.ActiveTaxProviderSystemName, customer, storeId);
        }
    }

    public interface ITaxCategoryService
    {
        Task<IList<TaxCategory>> GetAllTaxCategoriesAsync();
        Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId);
        Task DeleteTaxCategoryAsync(TaxCategory taxCategory);
    }

    public class TaxCategoryService : ITaxCategoryService
    {
        private readonly IRepository<TaxCategory> _taxCategoryRepository;
        public TaxCategoryService(IRepository<TaxCategory> taxCategoryRepository) => _taxCategoryRepository = taxCategoryRepository;
        /// <summary>
        /// Orders by Id only, whereas nopCommerce orders tax categories by DisplayOrder and then by
        /// Id.
        /// </summary>
        public Task<IList<TaxCategory>> GetAllTaxCategoriesAsync() => _taxCategoryRepository.GetAllAsync(query => query.OrderBy(c => c.Id));
        public Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId) => _taxCategoryRepository.GetByIdAsync(taxCategoryId);
        public Task DeleteTaxCategoryAsync(TaxCategory taxCategory) => _taxCategoryRepository.DeleteAsync(taxCategory);
    }

    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
        Task<TaxTotalResult> GetTaxTotalAsync(TaxTotalRequest taxTotalRequest);
    }

    /// <summary>Prices with and without tax at the rate that the primary tax provider gives</summary>
    public class TaxService : ITaxService
    {
        protected readonly AddressSettings _addressSettings;
        protected readonly CustomerSettings _customerSettings;
        protected readonly IAddressService _addressService;
        protected readonly ICountryService _countryService;
        protected readonly ICustomerService _customerService;
        protected readonly IEventPublisher _eventPublisher;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly IGeoLookupService _geoLookupService;
        protected readonly ILogger _logger;
        protected readonly IStateProvinceService _stateProvinceService;
        protected readonly IStoreContext _storeContext;
        protected readonly ITaxPluginManager _taxPluginManager;
        protected readonly IWebHelper _webHelper;
        protected readonly IWorkContext _workContext;
        protected readonly ShippingSettings _shippingSettings;
        protected readonly TaxSettings _taxSettings;

        public TaxService(AddressSettings addressSettings, CustomerSettings customerSettings, IAddressService addressService,
            ICountryService countryService, ICustomerService customerService, IEventPublisher eventPublisher,
            IGenericAttributeService genericAttributeService, IGeoLookupService geoLookupService, ILogger logger,
            IStateProvinceService stateProvinceService, IStoreContext storeContext, ITaxPluginManager taxPluginManager,
            IWebHelper webHelper, IWorkContext workContext, ShippingSettings shippingSettings, TaxSettings taxSettings)
        {
            _addressSettings = addressSettings;
            _customerSettings = customerSettings;
            _addressService = addressService;
            _countryService = countryService;
            _customerService = customerService;
            _eventPublisher = eventPublisher;
            _genericAttributeService = genericAttributeService;
            _geoLookupService = geoLookupService;
            _logger = logger;
            _stateProvinceService = stateProvinceService;
            _storeContext = storeContext;
            _taxPluginManager = taxPluginManager;
            _webHelper = webHelper;
            _workContext = workContext;
            _shippingSettings = shippingSettings;
            _taxSettings = taxSettings;
        }

        /// <summary>The request for the customer's address that TaxSettings name (billing or shipping), else the default tax address</summary>
        protected virtual async Task<TaxRateRequest> PrepareTaxRateRequestAsync(Product product, int taxCategoryId, Customer customer, decimal price)
        {
            // Only the billing or shipping address is chosen here, and the pickup point address
            // that nopCommerce can tax by is never considered.
            var addressId = _taxSettings.TaxBasedOn switch
            {
                TaxBasedOn.BillingAddress => customer?.BillingAddressId,
                TaxBasedOn.ShippingAddress => customer?.ShippingAddressId,
                _ => null
            };
            return new TaxRateRequest
            {
                Customer = customer,
                Product = product,
                Price = price,
                TaxCategoryId = taxCategoryId > 0 ? taxCategoryId : product?.TaxCategoryId ?? 0,
                CurrentStoreId = (await _storeContext.GetCurrentStoreAsync()).Id,
                Address = await _addressService.GetAddressByIdAsync(addressId ?? _taxSettings.DefaultTaxAddressId)
            };
        }

        public virtual async Task<bool> IsTaxExemptAsync(Product product, Customer customer)
        {
            // Only the product's and the customer's own flags count, whereas nopCommerce also
            // treats a customer as exempt when one of their roles is tax exempt.
            return product?.IsTaxExempt == true || customer?.IsTaxExempt == true;
        }

        /// <summary>VAT is not charged where the address's country is not subject to VAT</summary>
        public virtual async Task<bool> IsVatExemptAsync(Address address, Customer customer)
        {
            // Exempts only addresses in countries not subject to VAT, whereas nopCommerce also
            // exempts a customer with a valid VAT number outside the shop's country when
            // TaxSettings allow VAT exemption.
            var country = address?.CountryId is int countryId ? await _countryService.GetCountryByIdAsync(countryId) : null;
            return customer != null && country != null && !country.SubjectToVat;
        }

        public virtual decimal CalculatePrice(decimal price, decimal percent, bool increase)
        {
            return increase ? price * (1 + percent / 100) : price - price / (100 + percent) * percent;
        }

        /// <summary>The primary provider's rate; 0 for an exempt product or customer, or when the provider fails</summary>
        protected virtual async Task<decimal> GetTaxRateAsync(Product product, int taxCategoryId, Customer customer, decimal price)
        {
            var request = await PrepareTaxRateRequestAsync(product, taxCategoryId, customer, price);
            if (await IsTaxExemptAsync(product, request.Customer) || _taxSettings.EuVatEnabled && await IsVatExemptAsync(request.Address, request.Customer))
                return decimal.Zero;
            var provider = await _taxPluginManager.LoadPrimaryPluginAsync(request.Customer, request.CurrentStoreId);
            if (provider == null)
                return decimal.Zero;
            var result = await provider.GetTaxRateAsync(request);
            // Errors are logged on every failing call here, whereas nopCommerce logs them only
            // when TaxSettings.LogErrors is on.
            foreach (var error in result.Errors)
                await _logger.ErrorAsync($"{provider.PluginDescriptor.FriendlyName} - {error}");
            return result.Success ? result.TaxRate : decimal.Zero;
        }

        private async Task<(decimal price, decimal taxRate)> GetPriceAsync(Product product, int taxCategoryId, decimal price, bool includingTax, Customer customer, bool priceIncludesTax)
        {
            if (price == decimal.Zero)
                return (price, decimal.Zero);
            var taxRate = await GetTaxRateAsync(product, taxCategoryId, customer, price);
            // A tax-inclusive price asked for with tax comes back unchanged even for an exempt
            // request, whereas nopCommerce strips the tax from it when the request is not taxable.
            return (priceIncludesTax == includingTax ? price : CalculatePrice(price, taxRate, includingTax), taxRate);
        }

        public virtual async Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
        {
            return await GetPriceAsync(product, 0, price, includingTax, customer, _taxSettings.PricesIncludeTax);
        }

        public virtual async Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, bool includingTax, Customer customer)
        {
            if (!_taxSettings.ShippingIsTaxable)
                return (price, decimal.Zero);
            return await GetPriceAsync(null, _taxSettings.ShippingTaxClassId, price, includingTax, customer, _taxSettings.ShippingPriceIncludesTax);
        }

        public virtual async Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer)
        {
            if (!_taxSettings.PaymentMethodAdditionalFeeIsTaxable)
                return (price, decimal.Zero);
            return await GetPriceAsync(null, _taxSettings.PaymentMethodAdditionalFeeTaxClassId, price, includingTax, customer, _taxSettings.PaymentMethodAdditionalFeeIncludesTax);
        }

        public virtual async Task<TaxTotalResult> GetTaxTotalAsync(TaxTotalRequest taxTotalRequest)
        {
            var provider = await _taxPluginManager.LoadPrimaryPluginAsync(taxTotalRequest.Customer, taxTotalRequest.StoreId);
            return provider == null ? null : await provider.GetTaxTotalAsync(taxTotalRequest);
        }
    }
}
