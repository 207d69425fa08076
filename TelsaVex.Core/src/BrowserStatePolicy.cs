/*
 * Prepares team browser login state (cookies plus per-origin localStorage) for sharing between
 * replicas, mostly by delegating cookie and origin rules to StorageStateCodec. Compose builds an
 * upload snapshot from live browser state and the previous snapshot, and Filter cleans a
 * downloaded one. Both pass through AddItems, which enforces the limits, and Canonical, which
 * sorts everything ordinally so Fingerprint hashes equal content to equal text. A revision marker
 * file in the profile directory feeds DecideRestore, which compares it with the cloud envelope's
 * revision to choose whether to restore. GzipJson builds the compressed upload body.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using EzBrowser.Core;
using TelsaVex.Client;
using TelsaVex.Client.Models;

namespace TelsaVex.Core;

/// <summary>
/// Team browser login state. Replica convergence is carried by its monotonic
/// revision below, not by wall-clock upload timing.
/// </summary>
public static class BrowserStatePolicy {
  public static readonly TimeSpan FirstSaveDelay = TimeSpan.FromSeconds(60);
  public static readonly TimeSpan SaveInterval = TimeSpan.FromMinutes(2);
  public static readonly TimeSpan CloseSaveBudget = TimeSpan.FromSeconds(8);
  public static readonly TimeSpan BootstrapTimeout = TimeSpan.FromSeconds(12);
  /// <summary>
  /// Kept public so the same list drives both the C# check and the in-page export script. The
  /// pattern is anchored and case-sensitive, so a key such as "text." followed by 32 lowercase hex
  /// digits and a dot is dropped, but uppercase hex is not.
  /// </summary>
  public static readonly string[] ExcludedKeyPatterns = ["^text\\.[0-9a-f]{32}\\."];
  /// <summary>
  /// Compiled once at type initialization with culture-invariant matching.
  /// </summary>
  private static readonly Regex[] ExcludedKeys = ExcludedKeyPatterns
      .Select(pattern => new Regex(pattern, RegexOptions.CultureInvariant)).ToArray();

  /// <summary>Marker file recording the team revision this client last saved or restored.</summary>
  private const string LocalMarkerFile = "telsavex-browser-state.json";

  /// <summary>
  /// These limits mirror the codec's, so AddItems and Compose cap state the same way the codec
  /// does.
  /// </summary>
  public const int MaxCookies = StorageStateCodec.MaxCookies;
  public const int MaxCookieBytes = StorageStateCodec.MaxCookieBytes;
  public const int MaxOrigins = StorageStateCodec.MaxOrigins;
  public const int MaxItems = StorageStateCodec.MaxItems;
  public const int MaxKeyBytes = StorageStateCodec.MaxKeyBytes;
  public const int MaxValueBytes = StorageStateCodec.MaxValueBytes;
  public const int MaxSnapshotBytes = StorageStateCodec.MaxSnapshotBytes;

  public const string NothingSavedMessage = "云端尚无登录状态，登录后将自动同步给团队";
  public const string AlreadyCurrentMessage = "本机已是最新的团队登录状态";
  public const string SignedOutMessage = "当前未登录，登录后将自动同步给团队";
  public const string SaveFailedMessage = "团队登录状态同步失败，稍后自动重试";
  public const string DownloadFailedMessage = "未能读取云端登录状态，本次使用本机已有的登录状态";
  public const string RestoreFailedMessage = "恢复云端登录状态失败，本次使用本机已有的登录状态";

  /// <summary>
  /// Because every pattern starts with ^, this tests a key prefix rather than any substring.
  /// </summary>
  public static bool IsExcludedKey(string key) =>
      ExcludedKeys.Any(pattern => pattern.IsMatch(key));

  /// <summary>
  /// DecideRestore checks these cases in the order NothingSaved, SignedOut, AlreadyCurrent, then
  /// Restore.
  /// </summary>
  public enum RestoreDecision {
    /// <summary>The team state is restored into this session.</summary>
    Restore,
    /// <summary>Revision 0 or absent state. Success, but empty.</summary>
    NothingSaved,
    /// <summary>The team was signed out too; keep local work.</summary>
    SignedOut,
    /// <summary>This replica already saved or restored the same or a newer revision.</summary>
    AlreadyCurrent,
  }

  /// <summary>
  /// An empty name list counts any state as signed in. Otherwise a cookie needs a non-empty value
  /// and an exact, case-sensitive name match, so a required "sid" is not satisfied by "SID".
  /// </summary>
  public static bool IsSignedIn(IEnumerable<BrowserStateCookie> cookies, IReadOnlyCollection<string> sessionCookieNames) =>
      sessionCookieNames.Count == 0 || cookies.Any(
          cookie => cookie.Value.Length > 0 &&
                    sessionCookieNames.Contains(cookie.Name, StringComparer.Ordinal));

  /// <summary>
  /// Schema 2 takes StateHosts as given, compared case-insensitively. Other schemas merge
  /// navigation and auth-rule hosts, trimmed and lowercased, and skip null or blank entries.
  /// </summary>
  public static HashSet<string> Hosts(BrowserPolicy policy) {
    if (policy.SchemaVersion == 2)
      return policy.StateHosts.ToHashSet(StringComparer.OrdinalIgnoreCase);
    var hosts = new HashSet<string>(StringComparer.Ordinal);
    foreach (var host in policy.AllowedNavigationHosts.Concat(
                 policy.AuthNavigationRules.Select(rule => rule.Host))) {
      var normalized = (host ?? "").Trim().ToLowerInvariant();
      if (normalized.Length > 0) hosts.Add(normalized);
    }
    return hosts;
  }

  public static bool CookieVisible(string domain, IReadOnlySet<string> hosts) =>
      StorageStateCodec.CookieVisible(domain, hosts);

  public static string? NormalizeOrigin(string origin, IReadOnlySet<string> hosts) =>
      StorageStateCodec.NormalizeOrigin(origin, hosts);

  public static string? PageOrigin(string url, IReadOnlySet<string> hosts) =>
      StorageStateCodec.PageOrigin(url, hosts);

  public static List<BrowserStateCookie> CookiesFromCdp(
      JsonElement cookies, IReadOnlySet<string> hosts, DateTimeOffset now) =>
      StorageStateCodec.CookiesFromCdp(cookies, hosts, now);

  static bool Keep(BrowserStateCookie cookie, IReadOnlySet<string> hosts, DateTimeOffset now) =>
      StorageStateCodec.KeepCookie(cookie, hosts, now);

  public static List<Dictionary<string, object?>> ToCookieParams(
      IEnumerable<BrowserStateCookie> cookies) =>
      StorageStateCodec.ToCookieParams(cookies);

  /// <summary>
  /// Origins that normalize to the same value are merged, with later entries overwriting earlier
  /// keys. Unlike Compose, no cookie cap or size shedding is applied here.
  /// </summary>
  public static BrowserStateSnapshot Filter(
      BrowserStateSnapshot state, IReadOnlySet<string> hosts, DateTimeOffset now) {
    var cookies = state.Cookies.Where(cookie => Keep(cookie, hosts, now)).ToList();
    var origins = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
    foreach (var storage in state.LocalStorage) {
      var origin = NormalizeOrigin(storage.Origin, hosts);
      if (origin is not null) AddItems(origins, origin, storage.Items);
    }
    return Canonical(cookies, origins);
  }

  /// <summary>Current safe Chromium state plus previous entries that this page has
  /// not opened, canonicalized and kept within browser-state limits.</summary>
  public static BrowserStateSnapshot Compose(
      IEnumerable<BrowserStateCookie> cookies,
      IReadOnlyDictionary<string, Dictionary<string, string>> liveOrigins,
      BrowserStateSnapshot? previous, IReadOnlySet<string> hosts, DateTimeOffset now) {
    // Cookies are keyed by identity, so a later duplicate replaces an earlier one.
    var cookieByIdentity = new Dictionary<string, BrowserStateCookie>(StringComparer.Ordinal);
    foreach (var cookie in cookies.Where(cookie => Keep(cookie, hosts, now)))
      cookieByIdentity[cookie.Key] = cookie;
    var origins = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
    foreach (var pair in liveOrigins) {
      var origin = NormalizeOrigin(pair.Key, hosts);
      if (origin is not null) AddItems(origins, origin, pair.Value);
    }
    // Previous state fills in only origins that live state lacks, as a whole rather than per key:
    // if live has origin A with {x} and previous has A with {x, y}, y is dropped. A live origin
    // whose items were all rejected still counts as present, so its previous items are not used.
    foreach (var storage in previous?.LocalStorage ?? []) {
      var origin = NormalizeOrigin(storage.Origin, hosts);
      if (origin is not null && !origins.ContainsKey(origin)) AddItems(origins, origin, storage.Items);
    }
    // The cookie cap is applied before Canonical sorts, so the cut does not follow key order.
    var snapshot = Canonical(cookieByIdentity.Values.Take(MaxCookies), origins);
    ShedLargestItems(snapshot);
    return snapshot;
  }

  /// <summary>
  /// Measures the serialized UTF-8 JSON size and removes localStorage items, largest first, until
  /// under MaxSnapshotBytes. Each item's size is estimated as key bytes plus value bytes plus 8, so
  /// the exact total is recomputed after each pass and the loop repeats if escaping kept it over.
  /// Cookies are never removed, and once no items remain it returns even if still over the limit.
  /// </summary>
  static void ShedLargestItems(BrowserStateSnapshot snapshot) {
    var total = Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(snapshot));
    while (total > MaxSnapshotBytes) {
      var largest = snapshot.LocalStorage.SelectMany(
          storage => storage.Items.Select(item => (
              storage, item.Key,
              size: Encoding.UTF8.GetByteCount(item.Key) +
                    Encoding.UTF8.GetByteCount(item.Value) + 8))).OrderByDescending(item => item.size).ToList();
      if (largest.Count == 0) return;
      foreach (var item in largest) {
        if (total <= MaxSnapshotBytes) break;
        item.storage.Items.Remove(item.Key);
        total -= item.size;
      }
      // Origins emptied by shedding are dropped, keeping the no-empty-origin shape that Canonical
      // produces.
      snapshot.LocalStorage.RemoveAll(storage => storage.Items.Count == 0);
      total = Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(snapshot));
    }
  }

  /// <summary>
  /// The gzip stream must be disposed before ToArray so its trailer is written; leaveOpen keeps the
  /// memory stream readable afterwards.
  /// </summary>
  public static HttpContent GzipJson(object body) {
    var stream = new MemoryStream();
    using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, leaveOpen: true))
      JsonSerializer.Serialize(gzip, body);
    return new ByteArrayContent(stream.ToArray()) {
      Headers = {
        ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" },
        ContentEncoding = { "gzip" },
      },
    };
  }

  /// <summary>Read the monotonic revision of the team state this client last saved or
  /// restored. Missing, unreadable, or corrupt markers degrade to revision 0, which
  /// makes the next team snapshot authoritative.</summary>
  public static uint ReadLocalRevision(string profileDirectory) {
    try {
      // A "revision" that is missing, negative, non-numeric or above uint range also reads as 0.
      // Only I/O, access and JSON errors are swallowed; other exceptions propagate.
      using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(profileDirectory, LocalMarkerFile)));
      return document.RootElement.TryGetProperty("revision", out var revision) &&
             revision.TryGetUInt32(out var value)
          ? value : 0;
    } catch (Exception error) when (
        error is IOException or UnauthorizedAccessException or JsonException) {
      return 0;
    }
  }

  /// <summary>Remember the latest team revision after every successful upload or
  /// restore, so closing and reopening cannot regress to an older cloud state.</summary>
  public static void WriteLocalRevision(string profileDirectory, uint revision) {
    try {
      // Overwrites the whole marker. A write failure is silently ignored, so the next read can
      // return an older revision. writtenAt is never read back by ReadLocalRevision.
      File.WriteAllText(Path.Combine(profileDirectory, LocalMarkerFile),
          JsonSerializer.Serialize(new { revision, writtenAt = DateTimeOffset.UtcNow }));
    } catch (Exception error) when (
        error is IOException or UnauthorizedAccessException) {
    }
  }

  /// <summary>
  /// New origins beyond MaxOrigins are ignored, while existing ones still accept items. Once an
  /// origin holds MaxItems entries, the remaining items stop, including overwrites of existing
  /// keys. Empty, excluded or over-long keys and over-long values are skipped, with lengths
  /// measured in UTF-8 bytes. An origin entry is created even if no item passes; Canonical later
  /// discards it.
  /// </summary>
  static void AddItems(
      Dictionary<string, Dictionary<string, string>> origins, string origin,
      IReadOnlyDictionary<string, string> items) {
    if (!origins.TryGetValue(origin, out var values)) {
      if (origins.Count >= MaxOrigins) return;
      origins[origin] = values = new(StringComparer.Ordinal);
    }
    foreach (var (key, value) in items) {
      if (values.Count >= MaxItems) return;
      if (key.Length == 0 || IsExcludedKey(key) || Encoding.UTF8.GetByteCount(key) > MaxKeyBytes ||
          Encoding.UTF8.GetByteCount(value) > MaxValueBytes) continue;
      values[key] = value;
    }
  }

  /// <summary>
  /// Items are inserted in ordinal key order and empty origins are removed, so equal content
  /// serializes to the same bytes.
  /// </summary>
  static BrowserStateSnapshot Canonical(
      IEnumerable<BrowserStateCookie> cookies,
      Dictionary<string, Dictionary<string, string>> origins) => new() {
    Cookies = cookies.OrderBy(cookie => cookie.Key, StringComparer.Ordinal).ToList(),
    LocalStorage = origins.Where(pair => pair.Value.Count > 0)
        .OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => new BrowserStateOrigin {
          Origin = pair.Key,
          Items = pair.Value.OrderBy(item => item.Key, StringComparer.Ordinal)
              .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal),
        }).ToList(),
  };

  /// <summary>
  /// Re-canonicalizes before hashing, so input order does not change the lowercase hex SHA-256.
  /// Duplicate Origin values make ToDictionary throw.
  /// </summary>
  public static string Fingerprint(BrowserStateSnapshot snapshot) => Convert.ToHexString(
      SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(Canonical(
          snapshot.Cookies, snapshot.LocalStorage.ToDictionary(storage => storage.Origin,
              storage => storage.Items, StringComparer.Ordinal))))).ToLowerInvariant();

  /// <summary>
  /// Passing the exclusion patterns lets the page skip excluded keys before they are exported.
  /// </summary>
  public static string ExportLocalStorageScript(string origin) =>
      StorageStateScripts.Export(origin, ExcludedKeyPatterns);

  public static string RestoreLocalStorageScript(string origin, IReadOnlyDictionary<string, string> items) =>
      StorageStateScripts.Import(origin, items);

  public static string BootstrapUrl(string origin) => origin.TrimEnd('/') + "/robots.txt";

  /// <summary>
  /// Blank, malformed or non-object JSON yields an empty dictionary; non-string values are skipped,
  /// and a repeated property name keeps its last value.
  /// </summary>
  public static Dictionary<string, string> ParseExportedItems(string json) {
    if (string.IsNullOrWhiteSpace(json)) return [];
    try {
      using var document = JsonDocument.Parse(json);
      if (document.RootElement.ValueKind != JsonValueKind.Object) return [];
      var items = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (var property in document.RootElement.EnumerateObject())
        if (property.Value.ValueKind == JsonValueKind.String)
          items[property.Name] = property.Value.GetString()!;
      return items;
    } catch (JsonException) { return []; }
  }

  /// <summary>
  /// Combines policy names with the envelope's, when given, removing blanks and exact duplicates.
  /// An empty result makes IsSignedIn accept any state.
  /// </summary>
  public static IReadOnlyCollection<string> SessionCookieNames(
      BrowserPolicy policy, BrowserStateEnvelope? envelope = null) =>
      policy.SessionCookieNames.Concat(envelope?.SessionCookieNames ?? [])
          .Where(name => !string.IsNullOrWhiteSpace(name))
          .Distinct(StringComparer.Ordinal)
          .ToArray();

  public static RestoreDecision DecideRestore(
      BrowserStateEnvelope envelope, BrowserStateSnapshot? filtered,
      IReadOnlyCollection<string> sessionCookieNames, uint localRevision) {
    // The signed-out test uses the filtered cookies, so session cookies for hosts outside the
    // policy do not count.
    if (envelope.Revision == 0 || envelope.State is null || filtered is null)
      return RestoreDecision.NothingSaved;
    if (!IsSignedIn(filtered.Cookies, sessionCookieNames))
      return RestoreDecision.SignedOut;
    // A local revision of 0 never counts as current, so a missing marker always allows a restore.
    // With local 5, envelope 5 gives AlreadyCurrent and envelope 6 gives Restore.
    if (localRevision != 0 && localRevision >= envelope.Revision)
      return RestoreDecision.AlreadyCurrent;
    return RestoreDecision.Restore;
  }

  /// <summary>
  /// The time is converted to local time and formatted as hours and minutes.
  /// </summary>
  public static string SavedMessage(DateTimeOffset at) => $"登录状态已同步 {at.ToLocalTime():HH:mm}";

  /// <summary>
  /// The updater name is trimmed, with a generic team label used when it is blank. The elapsed time
  /// is appended only when UpdatedAt is set.
  /// </summary>
  public static string RestoredMessage(BrowserStateEnvelope envelope, DateTimeOffset now) =>
      envelope.UpdatedAt is { } updatedAt
          ? $"已恢复团队登录状态 · {(string.IsNullOrWhiteSpace(envelope.UpdatedBy) ? "团队" : envelope.UpdatedBy.Trim())} · {Ago(now - updatedAt)}"
          : $"已恢复团队登录状态 · {(string.IsNullOrWhiteSpace(envelope.UpdatedBy) ? "团队" : envelope.UpdatedBy.Trim())}";

  /// <summary>
  /// Buckets by total minutes with truncation: 90 minutes shows 1 hour, and 1440 or more switches
  /// to days. A negative span from clock skew falls into the first bucket.
  /// </summary>
  public static string Ago(TimeSpan elapsed) => elapsed.TotalMinutes switch {
    < 1 => "刚刚",
    < 60 => $"{(int)elapsed.TotalMinutes} 分钟前",
    < 1440 => $"{(int)elapsed.TotalHours} 小时前",
    _ => $"{(int)elapsed.TotalDays} 天前",
  };
}
