using System.IO;
using System.Text.Json;
using TelsaVex.Client.Models;

namespace TelsaVex.Core;

public static class ProfilePreparer
{
    /// <summary>
    /// ExtensionSession addresses the extension's worker by this id, and the profile pins the same
    /// id by default.
    /// </summary>
    public const string ExtensionId = "apnonoboopomlacemjmmjekemidenppm";
    public const int RestoreOnStartupNewTab = 5;
    public static IReadOnlyDictionary<string, string> Languages => LanguagePolicy.ByRegion;
    public static string AcceptLanguage(string region) => LanguagePolicy.AcceptLanguage(region);
    public static string PrimaryLanguage(string region) => LanguagePolicy.PrimaryLanguage(region);
    /// <summary>
    /// Launch overloads let a non-blank BrowserPolicy.AcceptLanguage override the region default.
    /// </summary>
    public static string AcceptLanguage(LaunchResponse launch) => LanguagePolicy.AcceptLanguage(launch.Store.Region, launch.BrowserPolicy.AcceptLanguage);
    public static string PrimaryLanguage(LaunchResponse launch) => LanguagePolicy.PrimaryLanguage(launch.Store.Region, launch.BrowserPolicy.AcceptLanguage);
    public static void Prepare(string profile, LaunchResponse launch, string extensionId = ExtensionId, string? extensionPath = null)
    {
        // Verification runs before any profile files are touched, and is skipped when no extension
        // path is given.
        if (extensionPath is not null) VerifyExtension(extensionPath);
        EzBrowser.Core.ChromiumProfile.Prepare(new EzBrowser.Core.ChromiumProfileOptions
        {
            Directory = profile, AcceptLanguage = AcceptLanguage(launch),
            PinnedExtensionIds = [extensionId]
        });

        // This file keeps the raw platform key and only the loopback host with no port.
        // ConfigureAsync later sends the port and the display names.
        var session = new
        {
            launch.Account.Name,
            Platform = launch.Store.Platform,
            Store = launch.Store.Name,
            StoreId = launch.Store.ExternalStoreId,
            Proxy = launch.Proxy.Address,
            LocalSocks = "127.0.0.1",
            LaunchUrl = launch.Store.LaunchUrl,
            Timezone = launch.Store.Timezone,
            launch.BrowserPolicy,
        };
        // Stored through WritePrivate, so on non-Windows the session file is owner-only.
        LocalState.WritePrivate(Path.Combine(profile, "telsavex-session.json"), JsonSerializer.Serialize(session));
    }

    /// <summary>
    /// Every extension file is pinned to a digest, together with a base64 public key. Changing any
    /// listed file requires updating its entry here at the same time.
    /// </summary>
    public static void VerifyExtension(string extensionPath)
    {
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["browser-controls.js"] = "3479630a6324833aa0f6ea4c81ea7d14c7d569413069130b2c8aada268fbd3d0",
            ["browser-navigation.js"] = "b2bd3e212b02a3e3f4dc71f1ee8c6688856e863dab610015bfa42ef71f95e997",
            ["browser-recording.js"] = "0a9ff2a7c97facee694896750cde9bd2b2e588513af8c09b5954a2367acfb06d",
            ["browser-storage.js"] = "2df19ae08c7d47453ab76dfb2a0409108374b5b1b807fc7ce4b2e131da6569a6",
            ["browser-worker.js"] = "66c2ea223c8890301d628d146142004598dee815f3a34f5d1d5fab6214e5f852",
            ["content.js"] = "50c906c1ffc0ad6f350d5ea72c138bee0d15a0048ddc20f8ec980cba27da8ba3",
            ["login-guard.js"] = "a422de815124f102db3985218c3da567b959ca39a0ca56383f8c13ef4af6fa53",
            ["login.js"] = "6bf46e5fd605ba9f08b30b083124bb7070f86cf62d75d6ce80b6eb988235f9b7",
            ["manifest.json"] = "0ea82dba5008b2a98e86444a784da2e7841b93fae44f5af00ff3e54aa1131dbd",
            ["navigation.js"] = "3553b7e5a561ad90baf1c411647286fb39a84ba522cfec52e604118c660af326",
            ["popup.css"] = "ab670a2dc4ea399c612fe4ccbea29e786db395054602177224ffc6098f930694",
            ["popup.html"] = "aafbe2e431428a496b2d3877495a4ad2f92b67a731c4523aa33d3e8d8614a110",
            ["popup.js"] = "980d574eee581163a0cffd3945881347d98b85cb61e8b87dea5825a2bdd4de09",
            ["worker.js"] = "135810c4c4007499916a258f7c3040c9ba056ac78b3e42c93dac27ec3ff6a335"
        };
        EzBrowser.Core.ExtensionBundle.Verify(extensionPath, hashes,
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwT6ifyBatdPWlwiIEvOo23xqh+LkvWIQF6UBQLJ3s+ecy+k5Qq0WuzEYtU763+1E1hnw5015UO2C0pvjRVS0cDcU1181O8chqgdYTJidYyv8EwQ4R9QmQ/I6r+5hj0Jygi2KlBfhJCAOWA336wqDGB9ADtcTCxGWnUBUk6944CIsm7St/2CtWUTum7K5qqbZAV9M6epeipiuzkeMLn96n+pghyNbtbCIYl/j9jPytCJXqtKPWz5dXAe54B/zceQsMoYbo6i8F7srAdbj3NGimCiFToXStSVzTXshXuuHgA1VMd/MtQ288Yisq3MJp0vA/2QddWfo+pmFBHcVboSn8wIDAQAB");
    }

}
