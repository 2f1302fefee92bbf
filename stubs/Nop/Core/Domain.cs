// Stands in for nopCommerce 4.60 (Nop.Core.Domain), which no registry serves: the entities and settings that the plugin and the host example use.
using Nop.Core.Configuration;

namespace Nop.Core.Domain
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    /// <summary>An installed plugin and the version it was installed or updated to</summary>
    public class InstalledPlugin : BaseEntity
    {
        public string SystemName { get; set; }
        public string Version { get; set; }
    }

    public class PaymentMethod : BaseEntity
    {
        public string SystemName { get; set; }
        public decimal AdditionalFee { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public int TaxCategoryId { get; set; }
        public bool IsTaxExempt { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string ZipPostalCode { get; set; }
    }

    /// <summary>
    /// Empty in this stub, while nopCommerce's AddressSettings holds the settings of the address
    /// forms; CustomerSettings and ShippingSettings below are emptied the same way.
    /// </summary>
    public class AddressSettings : ISettings
    {
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public bool IsTaxExempt { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
    }

    public class CustomerRole : BaseEntity
    {
        public string SystemName { get; set; }
    }

    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public class CustomerSettings : ISettings
    {
    }

    public static class NopCustomerDefaults
    {
        public const string AdministratorsRoleName = "Administrators";
        public const string SelectedPaymentMethodAttribute = "SelectedPaymentMethod";
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public bool SubjectToVat { get; set; }
        public bool Published { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
        public bool Published { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public class ShoppingCartItem : BaseEntity
    {
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
    }

    public class Order : BaseEntity
    {
        public int CustomerId { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderTotal { get; set; }

        /// <summary>The tax rates applied, as "rate:amount;" pairs</summary>
        public string TaxRates { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal PriceExclTax { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingMethod : BaseEntity
    {
        public string Name { get; set; }
        public decimal Rate { get; set; }
    }

    public class ShippingSettings : ISettings
    {
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public class TaxCategory : BaseEntity
    {
        public string Name { get; set; }
    }

    public enum TaxBasedOn
    {
        BillingAddress = 1,
        ShippingAddress = 2,
        DefaultAddress = 3
    }

    public class TaxSettings : ISettings
    {
        public string ActiveTaxProviderSystemName { get; set; }
        public TaxBasedOn TaxBasedOn { get; set; }
        public int DefaultTaxAddressId { get; set; }
        public bool PricesIncludeTax { get; set; }
        public bool DisplayTaxRates { get; set; }
        public bool EuVatEnabled { get; set; }
        public bool ShippingIsTaxable { get; set; }
        public bool ShippingPriceIncludesTax { get; set; }
        public int ShippingTaxClassId { get; set; }
        public bool PaymentMethodAdditionalFeeIsTaxable { get; set; }
        public bool PaymentMethodAdditionalFeeIncludesTax { get; set; }
        public int PaymentMethodAdditionalFeeTaxClassId { get; set; }
    }
}
