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
    public Task<object> ExportAsync(AgentStorageExportRequest request, CancellationToken token) => throw new NotImplementedException();
    public Task<object> ImportAsync(AgentStorageImportRequest request, CancellationToken token) => throw new NotImplementedException();
}

/// <summary>Cookies and localStorage of a running Chromium.</summary>
public sealed class ChromiumStorageStateBackend(ICdpTransport cdp, ChromiumExtension extension)
{
    public Task<JsonElement> ReadCookiesAsync(CancellationToken token) => throw new NotImplementedException();
    public Task WriteCookiesAsync(IEnumerable<BrowserStateCookie> cookies, CancellationToken token) => throw new NotImplementedException();
    public Task<Dictionary<string, Dictionary<string, string>>> ReadLocalStorageAsync(IEnumerable<string> origins, CancellationToken token) => throw new NotImplementedException();
}

public static class StorageStateValidation
{
    public static void State(BrowserStateSnapshot state) => throw new NotImplementedException();
}

public static class StorageStateCodec
{
    /// <summary>The cap on a cookie's name and value; BrowserStatePolicy.MaxCookieBytes is this value.</summary>
    public const int MaxCookieBytes = 8192;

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
    public static List<BrowserStateCookie> CookiesFromCdp(JsonElement cookies, IReadOnlySet<string> hosts, DateTimeOffset now) => throw new NotImplementedException();
    /// <summary>Visible, named, not expired (Expires of 0 or less is a session cookie) and within MaxCookieBytes.</summary>
    public static bool KeepCookie(BrowserStateCookie cookie, IReadOnlySet<string> hosts, DateTimeOffset now) =>
        cookie.Name.Length > 0 && CookieVisible(cookie.Domain, hosts) &&
        (cookie.Expires <= 0 || cookie.Expires > now.ToUnixTimeSeconds()) &&
        System.Text.Encoding.UTF8.GetByteCount(cookie.Name) + System.Text.Encoding.UTF8.GetByteCount(cookie.Value) <= MaxCookieBytes;
    public static List<Dictionary<string, object?>> ToCookieParams(IEnumerable<BrowserStateCookie> cookies) => throw new NotImplementedException();
}

public static class StorageStateScripts
{
    public static string Export(string origin, IReadOnlyList<string> excludedKeyPatterns) => throw new NotImplementedException();
    public static string Import(string origin, IReadOnlyDictionary<string, string> items) => throw new NotImplementedException();
}
