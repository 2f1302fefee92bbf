namespace MelveVo.Plugin.Tax.MultipleTaxes.Infrastructure.Cache
{
    /// <summary>
    /// Represents a data transfer object for multiple tax rate record caching
    /// </summary>
    public class MultiTaxRateForCaching
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the store identifier.
        /// </summary>
        public int StoreId { get; set; }

        /// <summary>
        /// Gets or sets the tax category identifier.
        /// </summary>
        public int TaxCategoryId { get; set; }

        /// <summary>
        /// Gets or sets the country identifier.
        /// </summary>
        public int CountryId { get; set; }

        /// <summary>
        /// Gets or sets the state province identifier.
        /// </summary>
        public int StateProvinceId { get; set; }

        /// <summary>
        /// Gets or sets the zip code.
        /// </summary>
        public string Zip { get; set; }

        /// <summary>
        /// Gets or sets the calculated percentage.
        /// </summary>
        public decimal Percentage { get; set; }

        /// <summary>
        /// Gets or sets the name of the tax.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the second percentage.
        /// </summary>
        public decimal Percentage2 { get; set; }

        /// <summary>
        /// Gets or sets the name2 of the tax.
        /// </summary>
        public string Name2 { get; set; }

        /// <summary>
        /// Gets or sets the 3rd percentage.
        /// </summary>
        public decimal Percentage3 { get; set; }

        /// <summary>
        /// Gets or sets the name3 of the tax.
        /// </summary>
        public string Name3 { get; set; }
    }
}
