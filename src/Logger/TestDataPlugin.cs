/*
 * Decides whether the plugin counts as registered by checking a stored key against store URLs. The
 * constructor blocks on RefreshRegisterAsync. That method resets the public fields, reads the key
 * setting and, unless the key is one of two fixed values, runs Register. Register may parse a
 * dated prefix from the key, then tests each store URL and finally the current host through
 * IsCorrectRegistrationKey, which compares the key with the output of Encrypt. The outcome is left
 * in IsRegisted, IsExpired, ErrorMessage and StoreUrl.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Logger;
public class TestDataPlugin
{
    private string? _ThePluginRegistrationKey;
    public string StoreUrl;
    public bool IsRegisted;
    public bool IsExpired;
    public string ErrorMessage = string.Empty;

    /// <summary>
    /// Construction runs the whole check synchronously, so a new instance already holds the result.
    /// </summary>
    public TestDataPlugin()
    {
        RefreshRegisterAsync().Wait();
    }
    public async Task RefreshRegisterAsync()
    {
        StoreUrl = DisableAPI.e2;
        // Every flag is reset first so a repeated call does not keep an earlier outcome.
        IsRegisted = false;
        IsExpired = false;
        ErrorMessage = string.Empty;
        ISettingService settingService = Nop.Core.Infrastructure.EngineContext.Current.Resolve<ISettingService>();
        // A null setting service ends the check with the reset values, which means not registered.
        if (settingService == null)
            return;
        var registrationKey = await settingService.GetSettingByKeyAsync<string?>(PluginLog.SystemName3, string.Empty, 0, false);
        // A missing or blank setting becomes empty so the Trim below never sees null.
        if (string.IsNullOrWhiteSpace(registrationKey))
        {
            registrationKey = string.Empty;
        }
        _ThePluginRegistrationKey = registrationKey.Trim();
        // These two exact, case-sensitive values end the check before Register runs, leaving
        // IsRegisted false and ErrorMessage empty.
        if (_ThePluginRegistrationKey.Equals("ForceNoRegistrationRequired") ||
            _ThePluginRegistrationKey.Equals("fnsf"))
        {
            return;
        }
        await Register();
    }
    private string Clean(string storeUrl)
    {
        storeUrl = (storeUrl ?? string.Empty).Trim().ToLower();
        if (storeUrl.StartsWith("/"))
            storeUrl = storeUrl.Substring(1);
        storeUrl = storeUrl.Replace("http://", string.Empty).Replace("//", string.Empty);
        if (storeUrl.EndsWith("/"))
            storeUrl = storeUrl.Substring(0, storeUrl.Length - 1);
        if (storeUrl.StartsWith("www."))
            storeUrl = storeUrl.Substring("www.".Length, storeUrl.Length - "www.".Length);
        if (string.IsNullOrEmpty(storeUrl))
            storeUrl = string.Empty;
        return storeUrl.Trim();
    }
    private async Task Register()
    {
        string nopCommerceURL = string.Empty;
        // buton stays empty unless a dated prefix is parsed, and value is the key that gets
        // compared.
        string value = _ThePluginRegistrationKey ?? string.Empty, buton = string.Empty;
        var stores = await EngineContext.Current.Resolve<IStoreService>().GetAllStoresAsync();

        // Only a key with this prefix, at least 12 characters and the marker "NO" or "cp" at
        // positions 10–11 goes through date parsing.
        if (!string.IsNullOrWhiteSpace(value) && value.StartsWith("ZENDATRA") && value.Length >= 12)
        {
            string value1 = value.Substring(10, 2);
            if (value1.Equals("NO") || value1.Equals("cp"))
            {
                int dang = 0, hang = 0, guicn = 0;
                // Positions 2–3, 4–5 and 6–9 must parse as non-zero integers, or the format error
                // is set.
                if (int.TryParse(value.Substring(2, 2), out dang) == false ||
                    int.TryParse(value.Substring(4, 2), out hang) == false ||
                    int.TryParse(value.Substring(6, 4), out guicn) == false)
                {
                    IsRegisted = false;
                    ErrorMessage = "the Register Key is not actual formated";
                }
                else if (dang == 0 || hang == 0 || guicn == 0)
                {
                    IsRegisted = false;
                    ErrorMessage = "the Register Key is not actual formated";
                }
                else
                {
                    // After fixed offsets are subtracted, the three numbers become day, month and
                    // year. An out-of-range date makes the constructor throw, and the catch turns
                    // that into the invalid-date message.
                    dang -= 36;
                    hang -= 32;
                    guicn -= 4136;
                    DateTime? du = null;
                    try
                    {
                        du = new DateTime(guicn, hang, dang);
                    }
                    catch { du = null; }
                    if (du == null)
                    {
                        ErrorMessage = "the plugin registered date is invalid";
                        IsRegisted = false;
                    }
                    else
                    {
                        DateTime _thePluginRegisterdoingDate = du.Value;
                        _thePluginRegisterdoingDate = _thePluginRegisterdoingDate.AddYears(1);
                        // The parsed date plus one year and two days must not fall before
                        // PluginLog.NopCommerceReleaseDate, or the key is marked expired.
                        if (_thePluginRegisterdoingDate.AddDays(2) < PluginLog.NopCommerceReleaseDate)
                        {
                            ErrorMessage = "Registration has expired.";
                            IsRegisted = false;
                            IsExpired = true;
                        }
                        else
                        {
                            // With "cp", registration succeeds at once. If the first store has a
                            // URL, that uncleaned URL becomes StoreUrl and the method returns;
                            // otherwise the URL comparison still runs.
                            if (value1.Equals("cp"))
                            {
                                IsRegisted = true;
                                var tempStore = stores.FirstOrDefault();
                                if (tempStore != null && !string.IsNullOrWhiteSpace(tempStore.Url))
                                {
                                    StoreUrl = tempStore.Url;
                                    return;
                                }
                            }

                            // The first 12 characters are dropped from the key, and the date
                            // written as yyMMdd becomes buton, which is prepended to the strings
                            // compared against.
                            value = value.Substring(12);
                            buton = du.Value.ToString(@"yyMMdd");
                        }
                    }
                }
            }
        }


        // Store URLs are cleaned and tested in order, and the first match stops the loop. StoreUrl
        // keeps the last URL tried even when none match.
        foreach (var item in stores)
        {
            if (!string.IsNullOrWhiteSpace(item.Url))
            {
                StoreUrl = Clean(item.Url);
                if (IsCorrectRegistrationKey(StoreUrl.ToCharArray(), value, buton))
                {
                    IsRegisted = true;
                    break;
                }
            }
        }
        if (IsRegisted == false)
        {
            // As a fallback, the current host from IWebHelper is cleaned and tested the same way.
            nopCommerceURL = EngineContext.Current.Resolve<Nop.Core.IWebHelper>().GetStoreHost(false);
            StoreUrl = Clean(nopCommerceURL ?? string.Empty);
            if (IsCorrectRegistrationKey(StoreUrl.ToCharArray(), value, buton))
            {
                IsRegisted = true;
            }
        }
    }
    /// <summary>
    /// For each character of the first array, it XORs that character with the one at the same index
    /// in the second, or with char 70 past its end, and keeps the last decimal digit. For example,
    /// 'a' (97) XOR 'b' (98) is 3, giving "3".
    /// </summary>
    private string Encrypt(char[] thePluginRegistrationKey, char[] storeurl)
    {
        StringBuilder sb = new StringBuilder();
        for (short i = 0; i < thePluginRegistrationKey.Length; i++)
        {
            string er;
            if (i < storeurl.Length)
                er = (thePluginRegistrationKey[i] ^ storeurl[i]).ToString();
            else
            {
                er = (thePluginRegistrationKey[i] ^ (char)70).ToString();
            }
            sb.Append(er.Last());
        }
        return sb.ToString();
    }
    private bool IsCorrectRegistrationKey(char[] storeUrl, string value, string buton = "")
    {
        // The store URL goes in as the first argument, so the result has one digit per URL
        // character. Two comparison strings are tried in turn, each compared case-insensitively
        // with the key.
        string yy = Encrypt(storeUrl, (buton + PluginLog.SystemName2).ToCharArray());
        if (yy.Equals(value, StringComparison.InvariantCultureIgnoreCase))
        {
            return true;
        }
        yy = Encrypt(storeUrl, (buton + PluginLog.SystemName2All).ToCharArray());
        if (yy.Equals(value, StringComparison.InvariantCultureIgnoreCase))
        {
            return true;
        }
        return false;
    }
}
