using System.Text;
using System.Text.Json;

namespace EzBrowser.Core;

public sealed class StorageStateOptions
{
    public required string SessionId { get; init; }
    public IReadOnlyList<string> AllowedOrigins { get; init; } = [];
    public Action EnsureReady { get; init; } = () => { };
    public required Func<IDisposable> AcquireImportLease { get; init; }
    public required SessionEvents Events { get; init; }
}

/// <summary>The agent's storage state export and import.</summary>
public sealed class StorageStateService(ChromiumStorageStateBackend backend, StorageStateOptions options)
{
    private readonly HashSet<string> _hosts = options.AllowedOrigins
        .Select(origin => Uri.TryCreate(origin, UriKind.Absolute, out var uri) ? uri.IdnHost : "")
        .Where(host => host.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>The allowed hosts' cookies and the allowed origins read in full, as {state}: the body import takes.</summary>
    public async Task<object> ExportAsync(AgentStorageExportRequest request, CancellationToken token)
    {
        options.EnsureReady();
        var cookies = StorageStateCodec.CookiesFromCdp(await backend.ReadCookiesAsync(token), _hosts, DateTimeOffset.UtcNow);
        options.EnsureReady();
        var storage = await backend.ReadLocalStorageAsync(options.AllowedOrigins, token);
        var state = new BrowserStateSnapshot
        {
            Cookies = cookies,
            LocalStorage = storage
                .Select(pair => new BrowserStateOrigin { Origin = StorageStateCodec.NormalizeOrigin(pair.Key, _hosts) ?? "", Items = pair.Value })
                .Where(origin => origin.Origin.Length > 0).ToList()
        };
        // Serialized here: a JsonElement is written as it is, so no naming policy of the bridge can
        // rename localStorage keys (dictionary keys) on the way out.
        return new { state = JsonSerializer.SerializeToElement(state) };
    }

    /// <summary>
    /// Writes the state's cookies and origins that belong to the allowed hosts; the rest is skipped
    /// and counted. The lease keeps a person from taking the browser over halfway.
    /// </summary>
    public async Task<object> ImportAsync(AgentStorageImportRequest request, CancellationToken token)
    {
        options.EnsureReady();
        using var lease = options.AcquireImportLease();
        var now = DateTimeOffset.UtcNow;
        var cookies = request.State.Cookies.Where(cookie => StorageStateCodec.KeepCookie(cookie, _hosts, now)).ToList();
        if (cookies.Count > 0) await backend.WriteCookiesAsync(cookies, token);
        var origins = 0;
        foreach (var storage in request.State.LocalStorage)
        {
            if (StorageStateCodec.NormalizeOrigin(storage.Origin, _hosts) is not { } origin) continue;
            // The session can stop being ready (closing, policy update) between origins.
            options.EnsureReady();
            // A negative count means the origin's page did not load; it counts as skipped.
            if (await backend.WriteLocalStorageAsync(origin, storage.Items, token) >= 0) origins++;
        }
        var result = new
        {
            cookies = cookies.Count,
            skipped_cookies = request.State.Cookies.Count - cookies.Count,
            origins,
            skipped_origins = request.State.LocalStorage.Count - origins
        };
        options.Events.Append("storage_state_imported", result);
        return result;
    }
}

/// <summary>Cookies and localStorage of a running Chromium.</summary>
public sealed class ChromiumStorageStateBackend(ICdpTransport cdp, ChromiumExtension extension)
{
    /// <summary>The browser's whole cookie jar: the "cookies" array of Storage.getCookies.</summary>
    public async Task<JsonElement> ReadCookiesAsync(CancellationToken token) =>
        (await cdp.SendAsync("Storage.getCookies", cancellationToken: token)).GetProperty("cookies");

    // Redacted: the command log must not keep cookie values.
    public Task WriteCookiesAsync(IEnumerable<BrowserStateCookie> cookies, CancellationToken token) =>
        cdp.SendAsync("Storage.setCookies", new { cookies = StorageStateCodec.ToCookieParams(cookies) }, cancellationToken: token, redact: true);

    /// <summary>
    /// No keys are excluded here, so an origin present in the answer was read in full; origins the
    /// extension could not read are absent.
    /// </summary>
    public async Task<Dictionary<string, Dictionary<string, string>>> ReadLocalStorageAsync(IEnumerable<string> origins, CancellationToken token)
    {
        var wanted = origins.ToHashSet(StringComparer.Ordinal);
        var read = await extension.ExportLocalStorageAsync(wanted, [], token);
        return read.Where(pair => wanted.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
    }

    /// <summary>How many items were written; negative when the origin's page did not load.</summary>
    public Task<int> WriteLocalStorageAsync(string origin, IReadOnlyDictionary<string, string> items, CancellationToken token) =>
        extension.RestoreLocalStorageAsync(origin, items, token);
}

public static class StorageStateValidation
{
    /// <summary>Refuses, with ArgumentException, a state with missing parts or past the codec's limits.</summary>
    public static void State(BrowserStateSnapshot state)
    {
        if (state?.Cookies is null || state.LocalStorage is null) throw new ArgumentException("state 须包含 cookies 与 local_storage。");
        if (state.Cookies.Count > StorageStateCodec.MaxCookies) throw new ArgumentException($"cookies 最多 {StorageStateCodec.MaxCookies} 个。");
        foreach (var cookie in state.Cookies)
        {
            if (cookie?.Name is not { Length: > 0 } || cookie.Value is null || cookie.Domain is not { Length: > 0 } || cookie.Path is null ||
                double.IsNaN(cookie.Expires))
                throw new ArgumentException("cookie 须有 name、value 与 domain。");
            if (Bytes(cookie.Name) + Bytes(cookie.Value) > StorageStateCodec.MaxCookieBytes)
                throw new ArgumentException($"cookie {cookie.Name} 超过 {StorageStateCodec.MaxCookieBytes} 字节。");
        }
        if (state.LocalStorage.Count > StorageStateCodec.MaxOrigins) throw new ArgumentException($"local_storage 最多 {StorageStateCodec.MaxOrigins} 个来源。");
        foreach (var storage in state.LocalStorage)
        {
            if (storage?.Items is null || !Uri.TryCreate(storage.Origin, UriKind.Absolute, out _))
                throw new ArgumentException("local_storage 的每项须有 origin 与 items。");
            if (storage.Items.Count > StorageStateCodec.MaxItems) throw new ArgumentException($"{storage.Origin} 最多 {StorageStateCodec.MaxItems} 项。");
            foreach (var (key, value) in storage.Items)
                if (key.Length == 0 || value is null || Bytes(key) > StorageStateCodec.MaxKeyBytes || Bytes(value) > StorageStateCodec.MaxValueBytes)
                    throw new ArgumentException($"{storage.Origin} 含空的或超长的键值。");
        }
        if (JsonSerializer.SerializeToUtf8Bytes(state).Length > StorageStateCodec.MaxSnapshotBytes)
            throw new ArgumentException($"state 超过 {StorageStateCodec.MaxSnapshotBytes} 字节。");
    }

    private static int Bytes(string text) => Encoding.UTF8.GetByteCount(text);
}

public static class StorageStateCodec
{
    /// <summary>The cap on a cookie's name and value; BrowserStatePolicy.MaxCookieBytes is this value.</summary>
    public const int MaxCookieBytes = 8192;
    // The other limits of a state; BrowserStatePolicy takes these values.
    public const int MaxCookies = 3_000;
    public const int MaxOrigins = 32;
    public const int MaxItems = 2000;
    public const int MaxKeyBytes = 1024;
    public const int MaxValueBytes = 512 * 1024;
    public const int MaxSnapshotBytes = 4 * 1024 * 1024;

    /// <summary>A cookie domain (leading dot ignored) is visible when it is one of the hosts or a parent of one.</summary>
    public static bool CookieVisible(string domain, IReadOnlySet<string> hosts)
    {
        var name = domain.Trim().TrimStart('.').ToLowerInvariant();
        return name.Length > 0 && hosts.Any(host =>
            host.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"https://host[:port]" for an https origin of an allowed host, else null.</summary>
    public static string? NormalizeOrigin(string origin, IReadOnlySet<string> hosts) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.AbsolutePath == "/" && uri.Query.Length == 0 &&
        uri.Fragment.Length == 0 ? PageOrigin(origin, hosts) : null;

    /// <summary>The canonical origin of an https page of an allowed host, else null.</summary>
    public static string? PageOrigin(string url, IReadOnlySet<string> hosts) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
        uri.UserInfo.Length == 0 && hosts.Contains(uri.IdnHost)
            ? "https://" + uri.IdnHost + (uri.IsDefaultPort ? "" : ":" + uri.Port)
            : null;
    /// <summary>The kept cookies of a CDP Network.Cookie array; a "session" cookie gets Expires -1.</summary>
    public static List<BrowserStateCookie> CookiesFromCdp(JsonElement cookies, IReadOnlySet<string> hosts, DateTimeOffset now)
    {
        var kept = new List<BrowserStateCookie>();
        if (cookies.ValueKind != JsonValueKind.Array) return kept;
        foreach (var item in cookies.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            string Text(string name) => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            bool Flag(string name) => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
            var cookie = new BrowserStateCookie
            {
                Name = Text("name"), Value = Text("value"), Domain = Text("domain"), Path = Text("path") is { Length: > 0 } path ? path : "/",
                Expires = !Flag("session") && item.TryGetProperty("expires", out var expires) && expires.ValueKind == JsonValueKind.Number ? expires.GetDouble() : -1,
                HttpOnly = Flag("httpOnly"), Secure = Flag("secure"), SameSite = Text("sameSite")
            };
            if (KeepCookie(cookie, hosts, now)) kept.Add(cookie);
        }
        return kept;
    }
    /// <summary>Visible, named, not expired (Expires of 0 or less is a session cookie) and within MaxCookieBytes.</summary>
    public static bool KeepCookie(BrowserStateCookie cookie, IReadOnlySet<string> hosts, DateTimeOffset now) =>
        cookie.Name.Length > 0 && CookieVisible(cookie.Domain, hosts) &&
        (cookie.Expires <= 0 || cookie.Expires > now.ToUnixTimeSeconds()) &&
        System.Text.Encoding.UTF8.GetByteCount(cookie.Name) + System.Text.Encoding.UTF8.GetByteCount(cookie.Value) <= MaxCookieBytes;
    /// <summary>
    /// Network.CookieParam for Storage.setCookies. A domain without a leading dot stays host-only, as
    /// Chromium reads it; a session cookie gets no expires, and sameSite only a value CDP knows.
    /// </summary>
    public static List<Dictionary<string, object?>> ToCookieParams(IEnumerable<BrowserStateCookie> cookies) =>
        cookies.Select(cookie =>
        {
            var item = new Dictionary<string, object?>
            {
                ["name"] = cookie.Name, ["value"] = cookie.Value, ["domain"] = cookie.Domain, ["path"] = cookie.Path,
                ["secure"] = cookie.Secure, ["httpOnly"] = cookie.HttpOnly
            };
            if (cookie.Expires > 0) item["expires"] = cookie.Expires;
            if (cookie.SameSite is "Strict" or "Lax" or "None") item["sameSite"] = cookie.SameSite;
            return item;
        }).ToList();
}

public static class StorageStateScripts
{
    // Both run as Runtime.evaluate expressions in a page of the origin (its bootstrap page) and do
    // nothing on a page of another origin.

    /// <summary>Answers the origin's localStorage as a JSON object string, excluded keys left out; null on another origin.</summary>
    public static string Export(string origin, IReadOnlyList<string> excludedKeyPatterns) =>
        $$"""
        (() => {
          if (location.origin !== {{JsonSerializer.Serialize(origin)}}) return null;
          const excluded = {{JsonSerializer.Serialize(excludedKeyPatterns)}}.map(pattern => new RegExp(pattern));
          const items = {};
          for (let i = 0; i < localStorage.length; i++) {
            const key = localStorage.key(i);
            if (!excluded.some(pattern => pattern.test(key))) items[key] = localStorage.getItem(key);
          }
          return JSON.stringify(items);
        })()
        """;

    /// <summary>Sets the items in the origin's localStorage (other keys stay) and answers their count; -1 on another origin.</summary>
    public static string Import(string origin, IReadOnlyDictionary<string, string> items) =>
        $$"""
        (() => {
          if (location.origin !== {{JsonSerializer.Serialize(origin)}}) return -1;
          const items = {{JsonSerializer.Serialize(items)}};
          for (const [key, value] of Object.entries(items)) localStorage.setItem(key, value);
          return Object.keys(items).length;
        })()
        """;
}
