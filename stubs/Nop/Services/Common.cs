// Stands in for nopCommerce 4.60 (Nop.Services), which no registry serves: only what the plugin and the host example call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LinqToDB;
using LinqToDB.Async;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Events;

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Caching
{
    /// <summary>Clears cached data when an entity is inserted, updated or deleted</summary>
    public abstract class CacheEventConsumer<TEntity> : IConsumer<EntityInsertedEvent<TEntity>>,
        IConsumer<EntityUpdatedEvent<TEntity>>, IConsumer<EntityDeletedEvent<TEntity>> where TEntity : BaseEntity
    {
        private readonly IStaticCacheManager _staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

        /// <summary>
        /// Abstract here, so each subclass must clear its own keys; nopCommerce's consumer also
        /// removes the entity's by-id and all-entities cache entries on each event and leaves
        /// ClearCacheAsync as an optional override.
        /// </summary>
        protected abstract Task ClearCacheAsync(TEntity entity);

        protected Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters) => _staticCacheManager.RemoveByPrefixAsync(prefix, prefixParameters);

        public Task HandleEventAsync(EntityInsertedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
        public Task HandleEventAsync(EntityUpdatedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
        public Task HandleEventAsync(EntityDeletedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }

    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;
        public ProductService(IRepository<Product> productRepository) => _productRepository = productRepository;
        public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);
    }

    public interface IPriceFormatter
    {
        string FormatTaxRate(decimal taxRate);
        Task<string> FormatPriceAsync(decimal price);
    }

    public class PriceFormatter : IPriceFormatter
    {
        /// <summary>A rate as its shortest number and "%": 5 → "5%", 9.975 → "9.975%"</summary>
        public string FormatTaxRate(decimal taxRate) => taxRate.ToString("G29", CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Always US dollars in en-US format, e.g. 1234.5 gives "$1,234.50"; nopCommerce formats in
        /// the customer's working currency.
        /// </summary>
        public Task<string> FormatPriceAsync(decimal price) => Task.FromResult(price.ToString("C", CultureInfo.GetCultureInfo("en-US")));
    }

    public static class PriceFormatterExtensions
    {
        /// <summary>Tax lines (formatted rate and amount) from tax amounts by rate</summary>
        public static async Task<IList<Nop.Web.Models.Order.OrderDetailsModel.TaxRate>> FormatTaxRatesAsync(this IPriceFormatter priceFormatter, SortedDictionary<decimal, decimal> taxRates)
        {
            var lines = new List<Nop.Web.Models.Order.OrderDetailsModel.TaxRate>();
            foreach (var (rate, value) in taxRates)
                lines.Add(new() { Rate = priceFormatter.FormatTaxRate(rate), Value = await priceFormatter.FormatPriceAsync(value) });
            return lines;
        }
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;
        public AddressService(IRepository<Address> addressRepository) => _addressRepository = addressRepository;
        public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Values kept per entity (by its type name and id), key and store</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;
        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository) => _genericAttributeRepository = genericAttributeRepository;

        private Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return _genericAttributeRepository.Table.FirstOrDefaultAsync(a => a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId);
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = await FindAsync(entity, key, storeId);
            // A stored empty value goes to the converter here; nopCommerce returns defaultValue
            // for it, and matches the key ignoring case.
            return attribute == null ? defaultValue : (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value);
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var attribute = await FindAsync(entity, key, storeId);
            var text = TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value);
            // An empty or null value is still saved as a row here; nopCommerce deletes an existing
            // attribute for it and inserts nothing.
            if (attribute == null)
                await _genericAttributeRepository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
            else
            {
                attribute.Value = text;
                await _genericAttributeRepository.UpdateAsync(attribute);
            }
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerRole> _customerRoleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;

        public CustomerService(IRepository<Customer> customerRepository, IRepository<CustomerRole> customerRoleRepository,
            IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository)
        {
            _customerRepository = customerRepository;
            _customerRoleRepository = customerRoleRepository;
            _customerRoleMappingRepository = customerRoleMappingRepository;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

        public Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName)
        {
            return (from mapping in _customerRoleMappingRepository.Table
                    join role in _customerRoleRepository.Table on mapping.CustomerRoleId equals role.Id
                    where mapping.CustomerId == customer.Id && role.SystemName == customerRoleSystemName
                    select mapping).AnyAsync();
        }
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<IList<Country>> GetAllCountriesAsync(bool showHidden = false);
        Task<Country> GetCountryByIdAsync(int countryId);
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
    }

    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;
        public CountryService(IRepository<Country> countryRepository) => _countryRepository = countryRepository;

        public Task<IList<Country>> GetAllCountriesAsync(bool showHidden = false)
        {
            // Sorted by name only; nopCommerce sorts by display order first.
            return _countryRepository.GetAllAsync(query => query.Where(c => showHidden || c.Published).OrderBy(c => c.Name));
        }

        public Task<Country> GetCountryByIdAsync(int countryId) => _countryRepository.GetByIdAsync(countryId);

        public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
        {
            return _countryRepository.Table.FirstOrDefaultAsync(c => c.TwoLetterIsoCode == twoLetterIsoCode);
        }
    }

    public interface IStateProvinceService
    {
        Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
    }

    public class StateProvinceService : IStateProvinceService
    {
        private readonly IRepository<StateProvince> _stateProvinceRepository;
        public StateProvinceService(IRepository<StateProvince> stateProvinceRepository) => _stateProvinceRepository = stateProvinceRepository;

        public Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false)
        {
            // languageId is ignored here, and states are sorted by name only; nopCommerce sorts by
            // display order first.
            return _stateProvinceRepository.GetAllAsync(query => query.Where(s => s.CountryId == countryId && (showHidden || s.Published)).OrderBy(s => s.Name));
        }

        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => _stateProvinceRepository.GetByIdAsync(stateProvinceId);
    }

    /// <summary>No lookup by IP address in the stand-in; TaxService only takes it</summary>
    public interface IGeoLookupService
    {
    }

    public class GeoLookupService : IGeoLookupService
    {
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;
        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;
        public Task<IList<Store>> GetAllStoresAsync() => _storeRepository.GetAllAsync(query => query.OrderBy(s => s.Id));
        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message);
    }

    /// <summary>Writes to the host's log</summary>
    public class DefaultLogger : ILogger
    {
        private readonly Microsoft.Extensions.Logging.ILogger<DefaultLogger> _logger;
        public DefaultLogger(Microsoft.Extensions.Logging.ILogger<DefaultLogger> logger) => _logger = logger;

        public Task ErrorAsync(string message)
        {
            // nopCommerce's DefaultLogger stores the message as a Log row in the database instead.
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, "{Message}", message);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Security
{
    public class PermissionRecord
    {
        public string SystemName { get; set; }
    }

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord AccessAdminPanel = new() { SystemName = "AccessAdminPanel" };
        public static readonly PermissionRecord ManageTaxSettings = new() { SystemName = "ManageTaxSettings" };
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(PermissionRecord permission);
    }

    /// <summary>Customers in the Administrators role have every permission, others none</summary>
    public class PermissionService : IPermissionService
    {
        private readonly ICustomerService _customerService;
        private readonly IWorkContext _workContext;

        public PermissionService(ICustomerService customerService, IWorkContext workContext)
        {
            _customerService = customerService;
            _workContext = workContext;
        }

        /// <summary>
        /// The permission argument is ignored here; nopCommerce checks it against the permissions
        /// mapped to the customer's roles.
        /// </summary>
        public async Task<bool> AuthorizeAsync(PermissionRecord permission)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            return customer != null && await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName);
        }
    }
}

namespace Nop.Services.Payments
{
    public interface IPaymentService
    {
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
    }

    public class PaymentService : IPaymentService
    {
        private readonly IRepository<PaymentMethod> _paymentMethodRepository;
        public PaymentService(IRepository<PaymentMethod> paymentMethodRepository) => _paymentMethodRepository = paymentMethodRepository;

        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            if (!cart.Any() || string.IsNullOrEmpty(paymentMethodSystemName))
                return decimal.Zero;
            // A flat fee from the PaymentMethod table, returned as stored even when negative;
            // nopCommerce asks the payment plugin for the fee and raises a negative result to
            // zero.
            var method = await _paymentMethodRepository.Table.FirstOrDefaultAsync(m => m.SystemName == paymentMethodSystemName);
            return method?.AdditionalFee ?? decimal.Zero;
        }
    }
}
