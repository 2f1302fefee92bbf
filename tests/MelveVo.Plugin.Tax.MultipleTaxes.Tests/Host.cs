/*
 * Runs the example host in memory for the tests. Each Host has its own SQLite file, a new temp
 * file unless a path is given, and can take service registrations that are added after the host's
 * own. Tests sign in as a sample customer by id through /login/{id}, then get or post with that
 * client. Query and Setting read the database directly through a scope's NopDataConnection.
 * InstalledAsync and InstalledHost install the plugin as the admin before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LinqToDB;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Tax.MultipleTaxes.Tests;

/// <summary>The host example on a database of its own, filled with the sample data</summary>
public class Host : WebApplicationFactory<Program>
{
    /// <summary>
    /// These are the ids of the sample customers that /login/{id} takes. For example,
    /// BritishColumbia pays 5 % GST plus 7 % PST, and TaxExempt pays no tax.
    /// </summary>
    public const int Admin = 1, BritishColumbia = 2, Ontario = 3, TaxExempt = 4, NoAddress = 5, NewYork = 6;
    private readonly Action<IServiceCollection> _services;
    private readonly bool _ownsDatabase;

    public Host(string database = null, Action<IServiceCollection> services = null)
    {
        // A Host given a path shares that file with another Host, as when a test restarts the app
        // on an installed database, so it must not delete the file on disposal.
        _ownsDatabase = database == null;
        Database = database ?? Path.Combine(Path.GetTempPath(), $"multipletaxes-{Guid.NewGuid():N}.sqlite");
        _services = services;
    }

    public string Database { get; }

    public static async Task<Host> InstalledAsync(Action<IServiceCollection> services = null)
    {
        var host = new Host(services: services);
        await host.PostAsync(Admin, "/Admin/Plugin/Install?systemName=MelveVo.Tax.MultipleTaxes");
        return host;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The host reads its database path from this configuration key, so each Host keeps its own
        // data.
        builder.UseSetting("Database", Database);
        // Test registrations are applied after the host's and the plugins' own, so for a single
        // resolve they take the place of those registrations.
        if (_services != null)
            builder.ConfigureTestServices(_services);
    }

    public async Task<HttpClient> SignInAsync(int customerId)
    {
        // Each call makes a new client whose cookies are its own, so every sign-in is independent.
        var client = CreateClient();
        (await client.GetAsync($"/login/{customerId}")).EnsureSuccessStatusCode();
        return client;
    }

    public async Task<string> GetAsync(int customerId, string url) => await (await SignInAsync(customerId)).GetStringAsync(url);

    public async Task<JsonElement> GetJsonAsync(int customerId, string url) => JsonDocument.Parse(await GetAsync(customerId, url)).RootElement;

    public async Task<string> PostAsync(int customerId, string url, params (string Key, object Value)[] form)
    {
        // Values are converted with the invariant culture, so 8.875m posts as 8.875 on any
        // machine; a null value, such as no zip, becomes an empty string.
        var content = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Key, Convert.ToString(f.Value, System.Globalization.CultureInfo.InvariantCulture))));
        var response = await (await SignInAsync(customerId)).PostAsync(url, content);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public T Query<T>(Func<NopDataConnection, T> query)
    {
        // The scope is disposed once the query returns, so a query must materialize its result
        // (ToList, Single, Count) rather than return a deferred sequence.
        using var scope = Services.CreateScope();
        return query(scope.ServiceProvider.GetRequiredService<NopDataConnection>());
    }

    /// <summary>
    /// Store 0 holds the value for all stores; a name with no row gives null.
    /// </summary>
    public string Setting(string name, int storeId = 0) => Query(db => db.GetTable<Nop.Core.Domain.Setting>().FirstOrDefault(s => s.Name == name && s.StoreId == storeId)?.Value);

    /// <summary>The rate of the Book's tax for a customer, as the product page gives it</summary>
    public async Task<decimal> TaxRateAsync(int customerId, int productId = 1)
    {
        return (await GetJsonAsync(customerId, $"/product/{productId}/price")).GetProperty("TaxRate").GetDecimal();
    }

    public Task<string> AddRateAsync(int countryId, int stateId, decimal percentage, int storeId = 0, string zip = null, int taxCategoryId = 0)
    {
        // Every added rate is named Tax. A null zip and a store or tax category of 0 leave those
        // fields open to any value, shown as "*" in the rates list.
        return PostAsync(Admin, "/Admin/MultipleTaxesCountryStateZip/AddRateByCountryStateZip", ("AddCountryId", countryId), ("AddStateProvinceId", stateId),
            ("AddStoreId", storeId), ("AddZip", zip), ("AddTaxCategoryId", taxCategoryId), ("AddPercentage", percentage), ("AddName", "Tax"));
    }

    public static IList<string> Options(string html, string selectId)
    {
        // Only the first select with that id is read, and the lazy (.*?) stops at its first
        // closing tag; a missing select gives an empty list.
        var select = Regex.Match(html, $"<select[^>]*id=\"{selectId}\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value;
        return Regex.Matches(select, "<option[^>]*>(.*?)</option>").Select(m => m.Groups[1].Value).ToList();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled connections keep the SQLite file open, so they are cleared before the file is
        // deleted.
        SqliteConnection.ClearAllPools();
        if (_ownsDatabase)
            File.Delete(Database);
    }
}

/// <summary>One installed host for the tests that only read</summary>
public class InstalledHost : Host, IAsyncLifetime
{
    /// <summary>
    /// Installs once for a test class that uses this host as a fixture.
    /// </summary>
    public Task InitializeAsync() => PostAsync(Admin, "/Admin/Plugin/Install?systemName=MelveVo.Tax.MultipleTaxes");

    /// <summary>
    /// The explicit implementation does nothing, so xunit's call does not reach the factory's own
    /// DisposeAsync; cleanup is left to Host.Dispose.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;
}
