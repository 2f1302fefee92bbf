/*
 * Checks the taxes customers see in the sample data: product prices, cart totals, order details,
 * the admin order page, the PDF invoice and the order e-mail tokens. Each names the GST and PST
 * lines for the British Columbia customer. Most tests share one InstalledHost and only read; those
 * that add rates or change settings or services make a Host of their own. The last test traces
 * which rate row applies as the store, state and zip narrow.
 */
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Tax;
using Nop.Services.Configuration;
using Nop.Services.Tax;
using Nop.Web.Factories;
using Xunit;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Tests;

public class TaxTests : IClassFixture<InstalledHost>
{
    private readonly InstalledHost _host;

    public TaxTests(InstalledHost host) => _host = host;

    /// <summary>
    /// Each tax line becomes "Rate Value", and the lines are joined by "; ".
    /// </summary>
    private static string Lines(JsonElement taxRates) => string.Join("; ", taxRates.EnumerateArray().Select(t => $"{t.GetProperty("Rate")} {t.GetProperty("Value")}"));

    [Fact]
    public async Task Product_price_carries_the_tax_of_the_customers_province()
    {
        var ontario = await _host.GetJsonAsync(Host.Ontario, "/product/1/price");
        var britishColumbia = await _host.GetJsonAsync(Host.BritishColumbia, "/product/1/price");

        // The Book costs 20: Ontario's 13 % HST gives 20 × 1.13 = 22.60, and British Columbia's 5
        // + 7 = 12 % gives 20 × 1.12 = 22.40.
        Assert.Equal(22.60m, ontario.GetProperty("PriceWithTax").GetDecimal());
        Assert.Equal(12m, britishColumbia.GetProperty("TaxRate").GetDecimal());
        Assert.Equal(22.40m, britishColumbia.GetProperty("PriceWithTax").GetDecimal());
    }

    [Fact]
    public async Task Cart_tax_total_sums_product_shipping_and_fee_taxes_by_each_rate()
    {
        //the host's own cart model: the provider's tax rates as they are
        using var host = await Host.InstalledAsync(services => services.AddScoped<IShoppingCartModelFactory, ShoppingCartModelFactory>());

        var totals = await host.GetJsonAsync(Host.BritishColumbia, "/cart/ordertotals");

        //products 1040 + shipping 15 + fee 10, at 5 % and 7 %
        Assert.Equal("$127.80", totals.GetProperty("Tax").GetString());
        // 1065 × 5 % = 53.25 and 1065 × 7 % = 74.55, which total 127.80; a 0 % line is listed as
        // well.
        Assert.Equal("0% $0.00; 5% $53.25; 7% $74.55", Lines(totals.GetProperty("TaxRates")));

        //prices include tax: each tax's part of 1040 is taken at the combined 12 %
        using (var scope = host.Services.CreateScope())
        {
            var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
            var taxSettings = await settingService.LoadSettingAsync<TaxSettings>();
            // The setting is saved for store 0 in a scope of its own, and the next request loads
            // the new value.
            taxSettings.PricesIncludeTax = true;
            await settingService.SaveSettingAsync(taxSettings);
        }
        totals = await host.GetJsonAsync(Host.BritishColumbia, "/cart/ordertotals");
        // 1040 × 12 / 112 = 111.43 plus 25 × 12 % = 3.00 gives 114.43. Per tax, 46.43 + 1.25 =
        // 47.68 and 65.00 + 1.75 = 66.75.
        Assert.Equal("$114.43", totals.GetProperty("Tax").GetString());
        Assert.Equal("0% $0.00; 5% $47.68; 7% $66.75", Lines(totals.GetProperty("TaxRates")));
    }

    [Fact]
    public async Task Cart_totals_name_each_tax()
    {
        var totals = await _host.GetJsonAsync(Host.BritishColumbia, "/cart/ordertotals");
        var exempt = await _host.GetJsonAsync(Host.TaxExempt, "/cart/ordertotals");

        // The plugin's cart factory puts each tax's name into the rate field, such as "GST (5%".
        Assert.Equal("GST (5% $53.25; PST (7% $74.55", Lines(totals.GetProperty("TaxRates")));
        // The tax-exempt customer pays no tax and gets no tax lines.
        Assert.Equal("$0.00", exempt.GetProperty("Tax").GetString());
        Assert.Empty(exempt.GetProperty("TaxRates").EnumerateArray());
    }

    [Fact]
    public async Task Order_details_name_each_tax()
    {
        var order = await _host.GetJsonAsync(Host.BritishColumbia, "/orderdetails/1");

        // Order 1 shows the same GST and PST split as the cart.
        Assert.Equal("GST (5% $53.25; PST (7% $74.55", Lines(order.GetProperty("TaxRates")));
    }

    [Fact]
    public async Task Admin_order_page_names_each_tax()
    {
        var order = await _host.GetJsonAsync(Host.Admin, "/Admin/Order/Edit/1");

        // The admin order page shows the same split for order 1.
        Assert.Equal("GST (5% $53.25; PST (7% $74.55", Lines(order.GetProperty("TaxRates")));
    }

    [Fact]
    public async Task Invoice_names_each_tax()
    {
        var invoice = await _host.GetAsync(Host.Admin, "/Admin/Order/PdfInvoice/1");

        // Carriage returns are removed, so the match holds with any line ending.
        Assert.Contains("Tax GST (5%: $53.25\nTax PST (7%: $74.55\n", invoice.Replace("\r", ""));
    }

    [Fact]
    public async Task Order_email_tokens_name_each_tax()
    {
        var tokens = await _host.GetJsonAsync(Host.Admin, "/Admin/Order/EmailTokens/1");

        // The tax lines appear as HTML rows inside the Order.Product(s) token.
        Assert.Contains("<td>Tax GST (5%</td><td>$53.25</td></tr><tr><td>Tax PST (7%</td><td>$74.55</td>", tokens.GetProperty("Order.Product(s)").GetString());
    }

    [Fact]
    public async Task The_most_specific_rate_row_wins()
    {
        using var host = await Host.InstalledAsync();
        const int unitedStates = 2, newYork = 14, store = 1;

        //the customer lives in New York, zip 10001
        Assert.Equal(0m, await host.TaxRateAsync(Host.NewYork));
        // A country-wide row gives 4.
        await host.AddRateAsync(unitedStates, 0, 4);
        Assert.Equal(4m, await host.TaxRateAsync(Host.NewYork));
        // A row for the state beats the country-wide row.
        await host.AddRateAsync(unitedStates, newYork, 5);
        Assert.Equal(5m, await host.TaxRateAsync(Host.NewYork));
        // A row for store 1 beats the rows for any store.
        await host.AddRateAsync(unitedStates, newYork, 6, store);
        Assert.Equal(6m, await host.TaxRateAsync(Host.NewYork));
        // The row whose zip matches the customer's wins, giving 7; the row for zip 99999 does not
        // apply.
        await host.AddRateAsync(unitedStates, newYork, 7, store, "10001");
        await host.AddRateAsync(unitedStates, newYork, 8, store, "99999");
        Assert.Equal(7m, await host.TaxRateAsync(Host.NewYork));

        //an exempt product or customer pays none
        Assert.Equal(0m, await host.TaxRateAsync(Host.NewYork, 3));
        // The tax-exempt customer pays nothing.
        Assert.Equal(0m, await host.TaxRateAsync(Host.TaxExempt));
        //no address: no tax, and the provider's error
        Assert.Equal(0m, await host.TaxRateAsync(Host.NoAddress));
        using var scope = host.Services.CreateScope();
        var provider = await scope.ServiceProvider.GetRequiredService<ITaxPluginManager>().LoadPrimaryPluginAsync();
        // Asking the provider directly with a customer that has no address lets its error be read.
        var result = await provider.GetTaxRateAsync(new TaxRateRequest { Customer = new() });
        // The request gives exactly one error.
        Assert.Equal("Address is not set", result.Errors.Single());
    }
}
