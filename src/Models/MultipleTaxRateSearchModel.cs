/*
 * Holds the state of an admin search form: the paging fields come from BaseSearchModel, and the
 * record adds inputs for one new rate entry (store, country, state or province, zip, tax category,
 * and up to three percentage and name pairs). The four option lists supply the dropdowns for those
 * inputs. The record holds only data, so filling the lists and reading the inputs is up to its
 * callers.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.Collections.Generic;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Models
{
    /// <summary>
    /// Represents a multiple tax rate search model
    /// </summary>
    public partial record MultipleTaxRateSearchModel : BaseSearchModel
    {
        #region Properties

        /// <summary>
        /// The four lists are created up front so a view can enumerate them even when no caller has
        /// added options; they start empty.
        /// </summary>
        public MultipleTaxRateSearchModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableCountries = new List<SelectListItem>();
            AvailableStates = new List<SelectListItem>();
            AvailableTaxCategories = new List<SelectListItem>();
        }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Store")]
        public int AddStoreId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Country")]
        public int AddCountryId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.StateProvince")]
        public int AddStateProvinceId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Zip")]
        public string? AddZip { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.TaxCategory")]
        public int AddTaxCategoryId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Percentage")]
        public decimal AddPercentage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Name")]
        public string? AddName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Percentage2")]
        public decimal AddPercentage2 { get; set; }

        /// <summary>
        /// This uses the same display resource key as AddName, so all three name inputs get the
        /// same label, while each percentage has its own key.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Name")]
        public string? AddName2 { get; set; }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Percentage3")]
        public decimal AddPercentage3 { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.MultipleTaxes.Fields.Name")]
        public string? AddName3 { get; set; }


        public IList<SelectListItem> AvailableStores { get; set; }
        public IList<SelectListItem> AvailableCountries { get; set; }
        public IList<SelectListItem> AvailableStates { get; set; }
        public IList<SelectListItem> AvailableTaxCategories { get; set; }
        public bool IsRegisted { get; set; }
        #endregion
    }
}
