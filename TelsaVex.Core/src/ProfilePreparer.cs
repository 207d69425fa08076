/*
 * Prepares a Chromium profile directory for a store launch. It optionally verifies an on-disk
 * extension bundle, then has EzBrowser's ChromiumProfile apply the launch's Accept-Language and
 * pin the extension. Finally it writes a session JSON into the profile through
 * LocalState.WritePrivate. The language helpers forward to LanguagePolicy, and the LaunchResponse
 * overloads let BrowserPolicy.AcceptLanguage override the region table.
 */
using System.IO;
using System.Text.Json;
using TelsaVex.Client.Models;

namespace TelsaVex.Core;

public static class ProfilePreparer
{
    public const string ExtensionId = "apnonoboopomlacemjmmjekemidenppm";
    public const int RestoreOnStartupNewTab = 5;
    /// <summary>
    /// Exposes the same region table that LanguagePolicy uses.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Languages => LanguagePolicy.ByRegion;
    public static string AcceptLanguage(string region) => LanguagePolicy.AcceptLanguage(region);
    public static string PrimaryLanguage(string region) => LanguagePolicy.PrimaryLanguage(region);
    /// <summary>
    /// A non-blank BrowserPolicy.AcceptLanguage wins over the region lookup. For example, a policy
    /// of "en-US,en" on a BR store yields "en-US,en".
    /// </summary>
    public static string AcceptLanguage(LaunchResponse launch) => LanguagePolicy.AcceptLanguage(launch.Store.Region, launch.BrowserPolicy.AcceptLanguage);
    public static string PrimaryLanguage(LaunchResponse launch) => LanguagePolicy.PrimaryLanguage(launch.Store.Region, launch.BrowserPolicy.AcceptLanguage);
    public static void Prepare(string profile, LaunchResponse launch, string extensionId = ExtensionId, string? extensionPath = null)
    {
        // Verification runs only when a path is given, and it runs first, so an exception from it
        // stops Prepare before the profile is touched.
        if (extensionPath is not null) VerifyExtension(extensionPath);
        EzBrowser.Core.ChromiumProfile.Prepare(new EzBrowser.Core.ChromiumProfileOptions
        {
            Directory = profile, AcceptLanguage = AcceptLanguage(launch),
            PinnedExtensionIds = [extensionId]
        });

        // This file differs from the session ExtensionSession sends. It carries the raw Platform
        // and the store Timezone, and LocalSocks holds only the host with no port.
        var session = new
        {
            launch.Account.Name,
            launch.Store.Platform,
            Store = launch.Store.Name,
            StoreId = launch.Store.ExternalStoreId,
            Proxy = launch.Proxy.Address,
            LocalSocks = "127.0.0.1",
            launch.Store.LaunchUrl,
            launch.Store.Timezone,
            launch.BrowserPolicy,
        };
        // Written atomically and owner-only on Unix, replacing any earlier session file in the
        // profile.
        LocalState.WritePrivate(Path.Combine(profile, "telsavex-session.json"), JsonSerializer.Serialize(session));
    }

    public static void VerifyExtension(string extensionPath)
    {
        // Ordinal keys, so bundle file names must match exactly, including case. Each entry pairs
        // a file name with the digest string expected for it.
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["browser-controls.js"] = "09a90c1cdc81bc4497ab08de4148f5bc5f284ea62264aa78788c424c21596cab",
            ["browser-navigation.js"] = "570c633301c32c335e8fa9c4ad1bad186f98c941545f58123c1056b713d0a50a",
            ["browser-recording.js"] = "22138c3f7ee04493ec7f81955798682cadc62a7f858188c1d1c4e842ed9172e9",
            ["browser-storage.js"] = "9ba06fa4f9e700cd6cc48dc9ccf240413849a7339e48e04501cb11c286511e95",
            ["browser-worker.js"] = "b8b84f5e79312ba6ccfa245844b47d4b60484707da5b3fd8abd3535f95ada24c",
            ["content.js"] = "b6e1cb3943bf866023fcd109d02cacdd47aa6f19b4cfc0bcd66e1a3ce08dd769",
            ["login-guard.js"] = "26a021213799bb6c9326a468a8d0ed3eebc1d64f8cbd0f81191590cba2b26d2b",
            ["login.js"] = "984de147a28406dbc17ef5267ccff3a2733e0195e698b95e823962c86c76bcbe",
            ["manifest.json"] = "856410c8935a300bfff5c42b25c486bfee1238d2283f23f501e51f9db3a812d4",
            ["navigation.js"] = "c44493784c61553f56707e7eb63c1744592608e9855c4aebbeccbad1ac196437",
            ["popup.css"] = "3ed19fc3bd89e56d1a43ad6c2a2c1a2a4a1eb6f526ddd97e1894b29b89e15a5e",
            ["popup.html"] = "5a009f751a7b2beb09771561ea633510df222b6a4c054809b592bb28cba4e343",
            ["popup.js"] = "04d2d91bb2e118b638df83c9901388c55db8bb2f55e770f5f27af71a913c0b23",
            ["worker.js"] = "1c69ad2d247e9a914ef28c76d3850b83740e7cc5097a1e6b21b5fa25cfbae418"
        };
        // The bundle path, the digest table and a fixed base64 string are handed to EzBrowser's
        // ExtensionBundle.Verify, which carries out the check itself.
        EzBrowser.Core.ExtensionBundle.Verify(extensionPath, hashes,
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwT6ifyBatdPWlwiIEvOo23xqh+LkvWIQF6UBQLJ3s+ecy+k5Qq0WuzEYtU763+1E1hnw5015UO2C0pvjRVS0cDcU1181O8chqgdYTJidYyv8EwQ4R9QmQ/I6r+5hj0Jygi2KlBfhJCAOWA336wqDGB9ADtcTCxGWnUBUk6944CIsm7St/2CtWUTum7K5qqbZAV9M6epeipiuzkeMLn96n+pghyNbtbCIYl/j9jPytCJXqtKPWz5dXAe54B/zceQsMoYbo6i8F7srAdbj3NGimCiFToXStSVzTXshXuuHgA1VMd/MtQ288Yisq3MJp0vA/2QddWfo+pmFBHcVboSn8wIDAQAB");
    }

}
