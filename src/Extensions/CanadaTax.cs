/*
 * Replaces the current store's Canadian rate rows with a fixed per-province table. If no country
 * has the code "CA", nothing is changed. Otherwise every existing row for this store and Canada is
 * deleted, one row is built for each province whose abbreviation is listed below, and the rows are
 * then inserted. Deletes and inserts are separate awaited calls, one row at a time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Extensions;

public static class CanadaTax
{
    /// <summary>
    /// Services are resolved from EngineContext rather than injected, so the engine must be running
    /// before this static method is called.
    /// </summary>
    public static async Task CreateTaxesAsync()
    {

        var taxRepository = EngineContext.Current.Resolve<IRepository<MultipleTaxRate>>();
        var countryService = EngineContext.Current.Resolve<ICountryService>();
        var stateProvinceService = EngineContext.Current.Resolve<IStateProvinceService>();
        // The store id scopes both the delete and the new rows, so running this in one store's
        // context leaves other stores' rows alone.
        var store = await EngineContext.Current.Resolve<IStoreContext>().GetCurrentStoreAsync();
        var country = await countryService.GetCountryByTwoLetterIsoCodeAsync("CA");
        if (country != null)
        {
            //delete old tax rate(s)
            var oldTaxRates = taxRepository.Table.Where(t => t.StoreId == store.Id && t.CountryId == country.Id).ToList();
            foreach (var oldTaxRate in oldTaxRates)
            {
                await taxRepository.DeleteAsync(oldTaxRate);
            }


            var rates = new List<MultipleTaxRate>();
            var provinces = await stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id, 0, true);
            foreach (var province in provinces)
            {
                // Each slot starts at 0 with an empty name, and a case fills only the slots it
                // needs.
                decimal tax1 = 0;
                string tax1Name = string.Empty;
                decimal tax2 = 0;
                string tax2Name = string.Empty;
                decimal tax3 = 0;
                string tax3Name = string.Empty;

                // Matching is exact and case-sensitive on Abbreviation. For example, "QC" sets
                // slot one to GST at 5 and slot two to QST at 9.975, while "ON" sets only HST at
                // 13.
                switch (province.Abbreviation)
                {
                    case "AB": //Alberta
                        tax1 = 5;
                        tax1Name = "GST";
                        break;
                    case "BC": //British Columbia
                        tax1 = 5;
                        tax1Name = "GST";
                        tax2 = 7;
                        tax2Name = "PST";
                        break;
                    case "MB": //Manitoba
                        tax1 = 5;
                        tax1Name = "GST";
                        tax2 = 7;
                        tax2Name = "PST";
                        break;
                    case "NB": //New Brunswick
                    case "NL": //Newfoundland & Labrador
                    case "NS": //Nova Scotia
                        tax1 = 15;
                        tax1Name = "HST";
                        break;
                    case "NT": //Northwest Territories
                    case "NU": //Nunavut
                    case "YT": //Yukon
                        tax1 = 5;
                        tax1Name = "GST";
                        break;
                    case "ON": //Ontario
                        tax1 = 13;
                        tax1Name = "HST";
                        break;
                    case "PE": //Prince Edward Island
                        tax1 = 15;
                        tax1Name = "HST";
                        break;
                    case "QC": //Quebec
                        tax1 = 5;
                        tax1Name = "GST";
                        tax2 = 9.975M;
                        tax2Name = "QST";
                        break;
                    case "SK": //Saskatchewan
                        tax1 = 5;
                        tax1Name = "GST";
                        tax2 = 6;
                        tax2Name = "PST";
                        break;
                    // An unlisted abbreviation jumps to the next province, so no row is added for
                    // it.
                    default:
                        continue;
                }

                // TaxCategoryId is fixed at 0 and Zip is left null on every row built here.
                rates.Add(new MultipleTaxRate()
                {
                    StoreId = store.Id,
                    TaxCategoryId = 0,
                    CountryId = country.Id,
                    StateProvinceId = province.Id,
                    Percentage = tax1,
                    Name = tax1Name,
                    Percentage2 = tax2,
                    Name2 = tax2Name,
                    Percentage3 = tax3,
                    Name3 = tax3Name,
                });
            }

            // Inserts start only after all provinces have been processed, one awaited call per
            // row.
            foreach (var taxRate in rates)
            {
                await taxRepository.InsertAsync(taxRate);
            }
        }
    }
}
