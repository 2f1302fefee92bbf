/*
 * Drives the rates admin controller as the sample admin. It covers the rates page's dropdowns, the
 * paged JSON list, and adding, updating and deleting a rate, with the storefront product tax rate
 * checked right after each change. It also covers deleting a tax category and refusal for a
 * customer without the permission. UnitedStates and NewYork are country and state ids, unlike
 * Host.NewYork, which is a customer id.
 */
using System.Linq;
using System.Threading.Tasks;
using LinqToDB;
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;
using Xunit;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Tests;

public class RatesTests
{
    private const int UnitedStates = 2, NewYork = 14;
    private const string Actions = "/Admin/MultipleTaxesCountryStateZip/";

    [Fact]
    public async Task Rates_page_lists_the_stores_tax_categories_countries_and_states()
    {
        using var host = await Host.InstalledAsync();

        var page = await host.GetAsync(Host.Admin, Actions + "Configure");

        // The store and tax category lists start with "*" for any, but the country list does not,
        // so a rate always names a country.
        Assert.Equal(new[] { "*", "Your store name" }, Host.Options(page, "AddStoreId"));
        Assert.Equal(new[] { "*", "Books", "Electronics" }, Host.Options(page, "AddTaxCategoryId"));
        Assert.Equal(new[] { "Canada", "United States" }, Host.Options(page, "AddCountryId"));
        var states = Host.Options(page, "AddStateProvinceId");
        // The state list holds 14 entries: "*" followed by 13 states.
        Assert.Equal(14, states.Count);
        Assert.Equal(new[] { "*", "Alberta", "British Columbia" }, states.Take(3));
    }

    [Fact]
    public async Task Rates_list_names_each_row_with_a_star_for_any_and_pages()
    {
        using var host = await Host.InstalledAsync();
        // Adds a 14th row for any store, any category and any state of the United States.
        await host.AddRateAsync(UnitedStates, 0, 4);

        // With 14 rows in pages of 5, page 1 holds 5 rows and page 3 holds the last 4 (5 + 5 + 4).
        var first = await host.PostAsync(Host.Admin, Actions + "RatesByCountryStateZipList", ("Page", 1), ("PageSize", 5));
        var last = await host.PostAsync(Host.Admin, Actions + "RatesByCountryStateZipList", ("Page", 3), ("PageSize", 5));

        var list = System.Text.Json.JsonDocument.Parse(first).RootElement;
        Assert.Equal(14, list.GetProperty("RecordsTotal").GetInt32());
        var rows = list.GetProperty("Data").EnumerateArray().Select(r => $"{r.GetProperty("StoreName")}|{r.GetProperty("TaxCategoryName")}|{r.GetProperty("CountryName")}|{r.GetProperty("StateProvinceName")}|{r.GetProperty("Zip")}").ToList();
        Assert.Equal(5, rows.Count);
        // The new row comes first although it was added last; its "*" columns stand for store 0,
        // category 0, state 0 and no zip.
        Assert.Equal("*|*|United States|*|*", rows[0]);
        Assert.Equal("Your store name|*|Canada|Alberta|*", rows[1]);
        Assert.Equal(4, System.Text.Json.JsonDocument.Parse(last).RootElement.GetProperty("Data").GetArrayLength());
    }

    [Fact]
    public async Task Adding_a_rate_changes_the_tax_at_once()
    {
        using var host = await Host.InstalledAsync();
        // The New York customer pays nothing at install, since the installed rows are all
        // Canadian.
        Assert.Equal(0m, await host.TaxRateAsync(Host.NewYork));

        await host.AddRateAsync(UnitedStates, NewYork, 8.875m);

        // The very next price request already sees 8.875, so no stale cached rate remains.
        Assert.Equal(8.875m, await host.TaxRateAsync(Host.NewYork));
    }

    [Fact]
    public async Task Updating_a_rate_changes_the_tax_at_once_and_a_star_zip_stays_any_zip()
    {
        using var host = await Host.InstalledAsync();
        // 10001 is the customer's zip, so this row applies at 4.
        await host.AddRateAsync(UnitedStates, NewYork, 4, zip: "10001");
        Assert.Equal(4m, await host.TaxRateAsync(Host.NewYork));
        var id = host.Query(db => db.GetTable<MultipleTaxRate>().Single(r => r.CountryId == UnitedStates).Id);

        // Posting "*" as the zip stores null, which matches any zip. The second tax of 4.875,
        // named City, is added to the first, so 4 + 4.875 = 8.875.
        await host.PostAsync(Host.Admin, Actions + "UpdateRateByCountryStateZip", ("Id", id), ("Zip", "*"), ("Percentage", 4), ("Name", "State"), ("Percentage2", 4.875m), ("Name2", "City"));

        Assert.Null(host.Query(db => db.GetTable<MultipleTaxRate>().Single(r => r.Id == id).Zip));
        Assert.Equal(8.875m, await host.TaxRateAsync(Host.NewYork));
    }

    [Fact]
    public async Task Deleting_a_rate_changes_the_tax_at_once()
    {
        using var host = await Host.InstalledAsync();
        await host.AddRateAsync(UnitedStates, NewYork, 8);
        Assert.Equal(8m, await host.TaxRateAsync(Host.NewYork));
        var id = host.Query(db => db.GetTable<MultipleTaxRate>().Single(r => r.CountryId == UnitedStates).Id);

        // The delete action takes the row id under the lowercase key id.
        await host.PostAsync(Host.Admin, Actions + "DeleteRateByCountryStateZip", ("id", id));

        Assert.Equal(0m, await host.TaxRateAsync(Host.NewYork));
    }

    [Fact]
    public async Task Deleting_a_tax_category_deletes_its_rates_and_no_others()
    {
        using var host = await Host.InstalledAsync();
        // Adds one New York row for tax category 1 and one for category 2.
        await host.AddRateAsync(UnitedStates, NewYork, 1, taxCategoryId: 1);
        await host.AddRateAsync(UnitedStates, NewYork, 2, taxCategoryId: 2);

        await host.PostAsync(Host.Admin, "/Admin/Tax/CategoryDelete", ("id", 1));

        // Deleting category 1 removes only its row. The 13 install rows with category 0 and the
        // category 2 row remain, which gives {0, 2}.
        Assert.Equal(new[] { 0, 2 }, host.Query(db => db.GetTable<MultipleTaxRate>().Select(r => r.TaxCategoryId).Distinct().OrderBy(c => c).ToList()));
        await host.PostAsync(Host.Admin, "/Admin/Tax/CategoryDelete", ("id", 2));
        // With no tax category left, the rates page answers with only this text.
        Assert.Equal("No tax categories can be loaded", await host.GetAsync(Host.Admin, Actions + "Configure"));
    }

    [Fact]
    public async Task Rate_actions_refuse_a_customer_without_the_permission()
    {
        using var host = await Host.InstalledAsync();

        // A customer who is not the admin gets "Access denied" as the body of each changing
        // action, and the list action answers with a JSON error.
        Assert.Equal("Access denied", await host.PostAsync(Host.BritishColumbia, Actions + "AddRateByCountryStateZip", ("AddCountryId", UnitedStates), ("AddPercentage", 9)));
        Assert.Equal("Access denied", await host.PostAsync(Host.BritishColumbia, Actions + "UpdateRateByCountryStateZip", ("Id", 1), ("Percentage", 9)));
        Assert.Equal("Access denied", await host.PostAsync(Host.BritishColumbia, Actions + "DeleteRateByCountryStateZip", ("id", 1)));
        Assert.Contains("\"error\"", await host.PostAsync(Host.BritishColumbia, Actions + "RatesByCountryStateZipList"));
        // Nothing changed: the 13 install rows remain and New York still has no rate.
        Assert.Equal(13, host.Query(db => db.GetTable<MultipleTaxRate>().Count()));
        Assert.Equal(0m, await host.TaxRateAsync(Host.NewYork));
    }
}
