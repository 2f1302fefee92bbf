/*
 * Tests the plugin settings pages. It checks what Configure shows while the plugin is
 * unregistered, and the notice shown when a test registration replaces one of the services the
 * plugin provides. It checks saving settings globally and per store with the override checkbox,
 * and writing, downloading and clearing the debug log. It runs the registration key check through
 * TestDataPlugin and checks refusal for customers without the permission.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Tax.MultipleTaxes.Logger;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Common;
using Xunit;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Tests;

public class SettingsTests
{
    private const string Settings = "/Admin/MultipleTaxesSettings/";

    [Fact]
    public async Task Settings_page_shows_the_settings_and_no_error_while_the_plugin_services_are_in_place()
    {
        using var host = await Host.InstalledAsync();

        var page = await host.GetAsync(Host.Admin, Settings + "Configure");

        Assert.Contains("Registration: not registered, store URL: localhost", page);
        Assert.Contains("<div class=\"alert alert-error\">The plugin is not registered.</div>", page);
        // DisplayTaxRates, a host TaxSettings value, is shown checked by default on the plugin
        // page.
        Assert.Contains("checked=\"checked\" data-val=\"true\" data-val-required=\"The Display tax rates field is required.\" id=\"DisplayTaxRates\"", page);
        // No replacement notice appears while the host resolves the plugin's own services.
        Assert.DoesNotContain("is replaced by", page);
    }

    [Fact]
    public async Task Settings_page_names_a_service_that_another_registration_replaced()
    {
        // Registering the host's PdfService after the plugin's puts it back in place, since the
        // last registration wins.
        using var host = await Host.InstalledAsync(services => services.AddScoped<IPdfService, PdfService>());

        var page = await host.GetAsync(Host.Admin, Settings + "Configure");

        // The notice names the expected type in full and the found one by its short name; the cart
        // factory, not replaced here, is not reported.
        Assert.Contains("Nop.Services.Common.PdfService is replaced by PdfService: the taxes are not shown by name.", page);
        Assert.DoesNotContain("Nop.Web.Factories.ShoppingCartModelFactory is replaced", page);
    }

    [Fact]
    public async Task Saving_the_settings_stores_them_and_the_store_override()
    {
        using var host = await Host.InstalledAsync();

        // showDebugInfo and SerialNumber go to the plugin's settings, and DisplayTaxRates goes to
        // the host key taxsettings.displaytaxrates, all for store 0.
        var page = await host.PostAsync(Host.Admin, Settings + "Configure", ("showDebugInfo", true), ("SerialNumber", "KEY-1"), ("DisplayTaxRates", false));

        Assert.Contains("The settings have been saved.", page);
        Assert.Contains("id=\"SerialNumber\" name=\"SerialNumber\" type=\"text\" value=\"KEY-1\"", page);
        Assert.Equal("True", host.Setting("multipletaxessettings.showdebuginfo"));
        Assert.Equal("KEY-1", host.Setting(PluginLog.SystemName3));
        Assert.Equal("False", host.Setting("taxsettings.displaytaxrates"));

        //with store 1 as the scope, the override checkbox decides
        var client = await host.SignInAsync(Host.Admin);
        // The admin client's scope becomes store 1, and later posts through this same client save
        // for that store.
        await client.GetAsync("/Admin/Setting/ChangeStoreScopeConfiguration?storeid=1");
        // With the override box ticked, the value is saved as a store 1 row, while the store 0
        // value stays False.
        await client.PostAsync(Settings + "Configure", new System.Net.Http.FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string>
        {
            ["DisplayTaxRates_OverrideForStore"] = "true",
            ["DisplayTaxRates"] = "true"
        }));
        Assert.Equal("True", host.Setting("taxsettings.displaytaxrates", 1));
        Assert.Equal("False", host.Setting("taxsettings.displaytaxrates"));
        //the store's cart loads the store's own value
        var totals = await host.GetJsonAsync(Host.BritishColumbia, "/cart/ordertotals");
        // The storefront cart reads True from store 1's own row and shows two tax lines, GST and
        // PST.
        Assert.True(totals.GetProperty("DisplayTaxRates").GetBoolean());
        Assert.Equal(2, totals.GetProperty("TaxRates").GetArrayLength());
        // A post without the override box deletes the store 1 row, so the store falls back to the
        // store 0 value.
        await client.PostAsync(Settings + "Configure", new System.Net.Http.FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string>()));
        Assert.Null(host.Setting("taxsettings.displaytaxrates", 1));
    }

    [Fact]
    public async Task Debug_log_is_written_downloaded_and_cleared()
    {
        using var host = await Host.InstalledAsync();
        var admin = await host.SignInAsync(Host.Admin);
        // The log still holds the settings title after clearing.
        await admin.GetAsync(Settings + "ClearLogFile");
        Assert.Contains("Multiple taxes: settings", await admin.GetStringAsync(Settings + "GetLogFile"));

        await host.PostAsync(Host.Admin, Settings + "Configure", ("showDebugInfo", true));
        // With debug on, one cart totals request logs the calculation, including FinalTaxTotal
        // 127.80 = 53.25 + 74.55.
        await host.GetAsync(Host.BritishColumbia, "/cart/ordertotals");

        var log = await admin.GetAsync(Settings + "GetLogFile");
        Assert.Equal("application/zip", log.Content.Headers.ContentType.MediaType);
        Assert.Contains("FinalTaxTotal: 127.80", await log.Content.ReadAsStringAsync());
        await admin.GetAsync(Settings + "ClearLogFile");
        Assert.Contains("Multiple taxes: settings", await admin.GetStringAsync(Settings + "GetLogFile"));
    }

    [Fact]
    public async Task Registration_check_stays_in_force()
    {
        using var host = await Host.InstalledAsync();

        // Saves a key through the settings page, then reads the check's result from a
        // TestDataPlugin created after the save.
        async Task<TestDataPlugin> CheckAsync(string key)
        {
            await host.PostAsync(Host.Admin, Settings + "Configure", ("SerialNumber", key));
            return new TestDataPlugin();
        }

        // An empty key gives unregistered with no error message; a digit string and a short string
        // are refused, and "ZENDATRA12NO0123" gives the format error.
        var noKey = await CheckAsync("");
        Assert.False(noKey.IsRegisted);
        Assert.Equal("localhost:5080", noKey.StoreUrl);
        Assert.Empty(noKey.ErrorMessage);
        Assert.False((await CheckAsync("0123456789")).IsRegisted);
        Assert.False((await CheckAsync("fnsf")).IsRegisted);
        var malformed = await CheckAsync("ZENDATRA12NO0123");
        Assert.False(malformed.IsRegisted);
        Assert.Equal("the Register Key is not actual formated", malformed.ErrorMessage);
    }

    [Fact]
    public async Task Settings_pages_refuse_a_customer_without_the_permission()
    {
        using var host = await Host.InstalledAsync();

        var customer = await (await host.SignInAsync(Host.BritishColumbia)).GetAsync(Settings + "Configure");
        // This client never signs in.
        var anonymous = await host.CreateClient().GetAsync(Settings + "GetLogFile");

        // A signed-in customer gets 403 with "Access denied", and an anonymous client gets 401.
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, customer.StatusCode);
        Assert.Equal("Access denied", await customer.Content.ReadAsStringAsync());
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }
}
