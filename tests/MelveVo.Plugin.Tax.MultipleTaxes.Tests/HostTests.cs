/*
 * Checks the plugin's lifecycle in the example host. Install creates rates, settings, resources
 * and migration records; uninstall and reinstall are checked, and an older install is updated when
 * the host starts again on its database. The admin menu entries and the system warning for an
 * unregistered plugin are also checked. Each test installs on a fresh database of its own, so
 * changes made in one test do not reach another.
 */
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using LinqToDB;
using LinqToDB.Data;
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;
using Nop.Core.Domain;
using Xunit;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Tests;

public class HostTests
{
    [Fact]
    public async Task Install_creates_the_canadian_rates_the_settings_and_the_resources()
    {
        using var host = await Host.InstalledAsync();

        var rates = host.Query(db => db.GetTable<MultipleTaxRate>().ToList());
        // Install adds 13 rows, all for store 1.
        Assert.Equal(13, rates.Count);
        Assert.All(rates, rate => Assert.Equal(1, rate.StoreId));
        // Formats each province's row as "Name Percentage Name2 Percentage2" with up to three
        // decimals, so an empty Name2 leaves two spaces, as in "HST 13  0". Single fails the test
        // if one state has a second row.
        string Taxes(int stateId) => rates.Where(r => r.StateProvinceId == stateId).Select(r => $"{r.Name} {r.Percentage:0.###} {r.Name2} {r.Percentage2:0.###}").Single();
        Assert.Equal("HST 13  0", Taxes(9));
        Assert.Equal("GST 5 QST 9.975", Taxes(11));
        Assert.Equal("GST 5 PST 7", Taxes(2));
        // The stored version "200" is the value that the update test expects after starting from
        // "100".
        Assert.Equal("200", host.Setting("multipletaxessettings.version"));
        Assert.Equal("Multiple taxes", host.Query(db => db.GetTable<LocaleStringResource>().Single(r => r.ResourceName == "zendatratax.plugintitle").ResourceValue));
        //the update migration is recorded as applied, without running
        Assert.Equal(3, host.Query(db => db.Execute<int>("select count(*) from VersionInfo")));
        // The plugin list marks the installed plugin with a Yes cell.
        Assert.Contains("<td>Yes</td>", await host.GetAsync(Host.Admin, "/Admin/Plugin/List"));
    }

    [Fact]
    public async Task Uninstall_removes_the_plugin_resources_settings_and_rates_and_it_installs_again()
    {
        using var host = await Host.InstalledAsync();

        var list = await host.PostAsync(Host.Admin, "/Admin/Plugin/Uninstall?systemName=MelveVo.Tax.MultipleTaxes");

        Assert.Contains("<td>No</td>", list);
        // Uninstall removes the resources under the plugin's prefix, the settings under
        // multipletaxessettings., and the rates table itself. The table is checked through
        // sqlite_master, which still answers when the table is missing.
        Assert.Equal(0, host.Query(db => db.GetTable<LocaleStringResource>().Count(r => r.ResourceName.StartsWith("plugins.melvevo.multipletaxes"))));
        Assert.Equal(0, host.Query(db => db.GetTable<Setting>().Count(s => s.Name.StartsWith("multipletaxessettings."))));
        Assert.Equal(0, host.Query(db => db.Execute<int>("select count(*) from sqlite_master where name = 'MelveVoMultipleTaxesRate'")));

        Assert.Contains("<td>Yes</td>", await host.PostAsync(Host.Admin, "/Admin/Plugin/Install?systemName=MelveVo.Tax.MultipleTaxes"));
        // Reinstalling recreates the table with the same 13 rates.
        Assert.Equal(13, host.Query(db => db.GetTable<MultipleTaxRate>().Count()));
    }

    [Fact]
    public async Task Start_updates_an_older_install()
    {
        using var older = await Host.InstalledAsync();
        // Turns the install back into an older one: a Tax_Rate table with only StoreId and
        // Percentage and one row, the 200 schema migration forgotten, and version 1.00 / "100"
        // recorded.
        older.Query(db =>
        {
            db.Execute("create table Tax_Rate (Id integer primary key, StoreId int, Percentage numeric)");
            db.Execute("insert into Tax_Rate (StoreId, Percentage) values (1, 5)");
            db.Execute("delete from VersionInfo where Description = 'MelveVo.MultipleTaxes 200 schema'");
            db.Execute("update InstalledPlugin set Version = '1.00'");
            return db.Execute("update Setting set Value = '100' where Name = 'multipletaxessettings.version'");
        });

        // A second Host on the same file starts the app again, and the update runs at start. This
        // Host was given the path, so it does not delete the file.
        using var updated = new Host(older.Database);

        // The update adds Name, Name2 and Name3 to the existing row and fills them with Total,
        // State and County.
        Assert.Equal("Total State County", updated.Query(db => db.Execute<string>("select Name || ' ' || Name2 || ' ' || Name3 from Tax_Rate")));
        Assert.Equal("200", updated.Setting("multipletaxessettings.version"));
        Assert.Equal("2.00", updated.Query(db => db.GetTable<InstalledPlugin>().Single().Version));
    }

    [Fact]
    public async Task Admin_menu_has_the_plugin_entries_and_each_opens_the_settings_page()
    {
        using var host = await Host.InstalledAsync();

        var home = await host.GetAsync(Host.Admin, "/Admin");

        // Positions are measured from the first "Fox NetSoft" text, and the order must be Multiple
        // taxes, then Plugin system info, then Debug.
        var menu = home[home.IndexOf("Fox NetSoft")..];
        Assert.True(menu.IndexOf("Multiple taxes") < menu.IndexOf("Plugin system info"));
        Assert.True(menu.IndexOf("Plugin system info") < menu.IndexOf("Debug"));
        // Both extra menu entries link from the admin home page and open the settings page, whose
        // title is checked.
        foreach (var url in new[] { "/Admin/MultipleTaxesSettings/PluginSystemInfo", "/Admin/MultipleTaxesSettings/Debug" })
        {
            Assert.Contains($"href=\"{url}\"", home);
            Assert.Contains("Multiple taxes: settings", await host.GetAsync(Host.Admin, url));
        }
    }

    [Fact]
    public async Task System_warnings_say_that_the_plugin_is_not_registered()
    {
        using var host = await Host.InstalledAsync();

        var warnings = await host.GetJsonAsync(Host.Admin, "/Admin/Common/Warnings");

        // Exactly one warning is expected, prefixed with the plugin's system name.
        Assert.Equal("MelveVo.Tax.MultipleTaxes: The plugin is not registered: enter its registration key on its settings page.",
            warnings.EnumerateArray().Single().GetProperty("Text").GetString());
    }
}
