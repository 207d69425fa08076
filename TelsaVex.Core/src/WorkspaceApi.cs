/*
 * Wraps the workspace service's client API. Every API call goes through SendAsync, which gets or
 * refreshes a bearer token through AuthenticateAsync, sends the request under the api/client/v1/
 * prefix, repeats it once after a 401 with a forced refresh, and decodes the reply with ReadAsync.
 * When a policy is acknowledged as applied, its snapshot id is stored for that session, and the
 * browser-state read and save calls put that id in their query string. Installer downloads use the
 * same HttpClient without a token; they resume a .part file across attempts and check its size and
 * SHA-256 before moving it into place.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using TelsaVex.Client.Models;
using TelsaVex.Client.Services;
using EzBrowser.Core;

namespace TelsaVex.Core;

public interface IWorkspaceApi : IDisposable
{
    Task<AssignmentResponse> AssignmentsAsync(CancellationToken token = default);
    Task<LaunchResponse> LaunchAsync(uint accountId, CancellationToken token = default);
    Task<PolicyHeartbeat> HeartbeatAsync(string sessionId, CancellationToken token = default);
    Task<PolicySnapshot> GetPolicyAsync(string sessionId, CancellationToken token = default);
    Task AckPolicyAsync(string sessionId, PolicySnapshot snapshot, bool applied, CancellationToken token = default);
    Task ReportNavigationBlockAsync(string sessionId, NavigationBlockReport report, CancellationToken token = default);
    Task CloseAsync(string sessionId, string reason, CancellationToken token = default);
    Task<BrowserStateEnvelope> GetBrowserStateAsync(string sessionId, CancellationToken token = default);
    Task<BrowserStateSaveResult> SaveBrowserStateAsync(string sessionId, uint baseRevision, BrowserStateSnapshot state, CancellationToken token = default);
}

public sealed class WorkspaceApi : IWorkspaceApi
{
    /// <summary>
    /// Keeps three parts of the assembly version (major.minor.build), or "0.0.0" when none is set;
    /// it is sent as client_version when a token is requested.
    /// </summary>
    public static readonly string Version = typeof(WorkspaceApi).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Smallest gap between two Downloading progress reports, so a fast transfer does not flood the
    /// progress handler.
    /// </summary>
    private static readonly TimeSpan ProgressReportInterval = TimeSpan.FromMilliseconds(250);
    private readonly HttpClient _http;
    private readonly string _key;
    private readonly string _device;
    /// <summary>
    /// Maps a session id to the policy snapshot id last acknowledged as applied; StatePath reads
    /// it, and a session with no entry gets an empty id.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _policySnapshots = new();
    /// <summary>
    /// One-slot semaphore so that only one token request runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _auth = new(1);
    private string _token = "";
    /// <summary>
    /// Starts at its default (minimum) value, so the first SendAsync always fetches a token.
    /// </summary>
    private DateTimeOffset _expiry;
    public TimeSpan DownloadStallTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan DownloadHeaderTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan DownloadRetryDelay { get; init; } = TimeSpan.FromSeconds(3);
    public string DownloadFolder { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TelsaVex");
    /// <summary>
    /// Number of failed attempts in a row, with no new bytes, that DownloadInstallerAsync allows
    /// before it gives up.
    /// </summary>
    public const int DownloadRetries = 3;
    /// <summary>
    /// Hard cap on attempts in one download, even when every attempt makes progress.
    /// </summary>
    private const int MaxDownloadAttempts = 30;

    /// <summary>
    /// The key is trimmed before use as a bearer credential. Without an injected client, one is
    /// built with gzip/deflate decompression, a 30-second timeout and a base address from
    /// TELSAVEX_API_URL when that is non-empty. Dispose disposes the client either way.
    /// </summary>
    public WorkspaceApi(string key, string device, HttpClient? http = null)
    {
        _key = key.Trim(); _device = device;
        _http = http ?? new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("TELSAVEX_API_URL") is { Length: > 0 } url ? url : "https://telsavex.example/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public Task<AssignmentResponse> AssignmentsAsync(CancellationToken token = default) =>
        SendAsync<AssignmentResponse>(HttpMethod.Get, "assignments", null, token);

    public Task<LaunchResponse> LaunchAsync(uint accountId, CancellationToken token = default) =>
        SendAsync<LaunchResponse>(HttpMethod.Post, $"accounts/{accountId}/launch", new { }, token);

    public Task<PolicyHeartbeat> HeartbeatAsync(string sessionId, CancellationToken token = default) =>
        SendAsync<PolicyHeartbeat>(HttpMethod.Post, "sessions/" + Uri.EscapeDataString(sessionId) + "/heartbeat", new { }, token);

    public Task<PolicySnapshot> GetPolicyAsync(string sessionId, CancellationToken token = default) =>
        SendAsync<PolicySnapshot>(HttpMethod.Get, "sessions/" + Uri.EscapeDataString(sessionId) + "/policy", null, token);

    /// <summary>
    /// A failed install is reported with state "failed" and error "install_failed". The snapshot id
    /// is stored only when applied is true and the ack request did not throw.
    /// </summary>
    public async Task AckPolicyAsync(string sessionId, PolicySnapshot snapshot, bool applied, CancellationToken token = default)
    {
        await SendAsync<object>(HttpMethod.Post, "sessions/" + Uri.EscapeDataString(sessionId) + "/policy-ack",
            new { policy_id = snapshot.Id, sha256 = snapshot.Sha256, state = applied ? "applied" : "failed", error = applied ? "" : "install_failed" }, token);
        if (applied) _policySnapshots[sessionId] = snapshot.Id;
    }

    private string StatePath(string sessionId) =>
        "sessions/" + Uri.EscapeDataString(sessionId) + "/browser-state?snapshot_id=" + Uri.EscapeDataString(_policySnapshots.GetValueOrDefault(sessionId, ""));

    public Task ReportNavigationBlockAsync(string sessionId, NavigationBlockReport report, CancellationToken token = default) =>
        SendAsync<object>(HttpMethod.Post, "sessions/" + Uri.EscapeDataString(sessionId) + "/navigation-blocks", report, token);

    public Task CloseAsync(string sessionId, string reason, CancellationToken token = default) =>
        SendAsync<object>(HttpMethod.Post, "sessions/" + Uri.EscapeDataString(sessionId) + "/close", new { reason }, token);

    public Task<BrowserStateEnvelope> GetBrowserStateAsync(string sessionId, CancellationToken token = default) =>
        SendAsync<BrowserStateEnvelope>(HttpMethod.Get, StatePath(sessionId), null, token);

    public Task<BrowserStateSaveResult> SaveBrowserStateAsync(string sessionId, uint baseRevision, BrowserStateSnapshot state, CancellationToken token = default) =>
        SendAsync<BrowserStateSaveResult>(HttpMethod.Put, StatePath(sessionId), () => BrowserStatePolicy.GzipJson(new { base_revision = baseRevision, state }), token);

    public Task<ClientUpdateInfo> UpdateAsync(string platform, CancellationToken token = default) =>
        SendAsync<ClientUpdateInfo>(HttpMethod.Get, "update?platform=" + Uri.EscapeDataString(platform), null, token);

    /// <summary>
    /// Downloads the installer into DownloadFolder and returns its path. A failed attempt is retried
    /// up to DownloadRetries times in a row, resuming with a Range request from what was received;
    /// an attempt that received bytes starts the count again, up to MaxDownloadAttempts in all. A size
    /// or SHA-256 that differs from the update's deletes the file and throws
    /// InstallerVerificationException.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(ClientUpdateInfo update, string platform,
        IProgress<InstallerDownloadProgress>? progress, CancellationToken token)
    {
        // A relative update URL is resolved against the API base address; an absolute one is kept
        // as it is.
        var source = _http.BaseAddress is { } api ? new Uri(api, update.Url) : new Uri(update.Url);
        var name = Path.GetFileName(source.LocalPath);
        // Creates the download folder if needed. If the URL path ends without a file name, the
        // file is named from the version and platform.
        var path = Path.Combine(Directory.CreateDirectory(DownloadFolder).FullName,
            string.IsNullOrWhiteSpace(name) ? $"TelsaVex-{update.LatestVersion}-{platform}" : name);
        var partial = path + ".part";
        // Deletes any .part left from an earlier call, so each call starts from byte zero.
        File.Delete(partial);
        long received = 0, total = update.Size;
        var failures = 0;
        var meter = new TransferRateMeter(TimeSpan.FromSeconds(5));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        progress?.Report(new(InstallerDownloadPhase.Connecting, update.LatestVersion, 0, total));
        for (var attempt = 1; ; attempt++)
        {
            var before = received;
            string reason;
            try
            {
                (received, total) = await DownloadPartAsync(source, partial, received, total, update.LatestVersion, progress, meter, clock, token);
                // A stream that ends is a success when the total is unknown (zero or less) or has
                // been reached; ending short of a known total counts as a broken connection.
                if (total <= 0 || received >= total) break;
                reason = "连接中断。";
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { reason = "连接超时或下载停滞。"; }
            catch (Exception exc) when (exc is HttpRequestException or IOException)
            {
                // Errors that carry a status code keep their message; other network and I/O errors
                // get the generic reason.
                reason = exc is HttpRequestException { StatusCode: not null } ? exc.Message + "。" : "连接中断。";
            }
            // What reached the file is kept; the next attempt resumes from there.
            received = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            // An attempt that added bytes resets the count to 1. For example, three attempts in a
            // row with no progress bring failures to 3, and a fourth makes it 4, which is more
            // than DownloadRetries, so the download fails. Steady progress is stopped only by the
            // cap at attempt 30.
            failures = received > before ? 1 : failures + 1;
            if (failures > DownloadRetries || attempt >= MaxDownloadAttempts)
            {
                File.Delete(partial);
                throw new InvalidOperationException("下载安装包失败：" + reason);
            }
            // Resets the rate meter so the measured speed after the retry delay does not include
            // the pause.
            meter.Reset();
            progress?.Report(new(InstallerDownloadPhase.Retrying, update.LatestVersion, received, total, null, failures, DownloadRetries, reason));
            await Task.Delay(DownloadRetryDelay, token);
        }
        progress?.Report(new(InstallerDownloadPhase.Verifying, update.LatestVersion, received, total));
        string digest;
        await using (var input = File.OpenRead(partial))
            digest = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(input, token));
        // Size is compared only when the update states one; the hash is always compared, ignoring
        // case.
        if ((update.Size > 0 && received != update.Size) || !digest.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partial);
            throw new InstallerVerificationException("安装包校验失败，已删除下载文件。请稍后重新检查更新。");
        }
        // Replaces any installer already at the final path.
        File.Move(partial, path, true);
        return path;
    }

    /// <summary>One request from offset on; returns the bytes held and the total once known.</summary>
    private async Task<(long Received, long Total)> DownloadPartAsync(Uri source, string partial, long offset, long total,
        string version, IProgress<InstallerDownloadProgress>? progress, TransferRateMeter meter,
        System.Diagnostics.Stopwatch clock, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, source);
        // Asks for bytes from offset to the end, for example "bytes=4000-".
        if (offset > 0) request.Headers.Range = new(offset, null);
        // This deadline covers only the wait for response headers; reads from the body use a
        // separate stall token for each read.
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(token);
        headers.CancelAfter(DownloadHeaderTimeout);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"下载服务器返回 {(int)response.StatusCode}", null, response.StatusCode);
        // A server that ignores the Range header sends the whole file again.
        if (response.StatusCode != HttpStatusCode.PartialContent) offset = 0;
        // Prefers the full length from Content-Range, then Content-Length plus offset, and
        // otherwise keeps the earlier total. Example: a 206 reply at offset 4000 with
        // Content-Length 6000 and no Content-Range gives 10000.
        total = response.Content.Headers.ContentRange?.Length ?? (response.Content.Headers.ContentLength + offset) ?? total;
        // Appends when resuming a partial reply; otherwise truncates, so a full resend overwrites
        // what was there.
        await using var output = new FileStream(partial, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
        await using var body = await response.Content.ReadAsStreamAsync(token);
        var buffer = new byte[81920];
        // Starts one interval in the past, so the first chunk is reported at once.
        var reported = -ProgressReportInterval;
        var received = offset;
        while (true)
        {
            // A new stall timer for each read means the timeout limits idle time between chunks,
            // not the length of the whole transfer.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
            stall.CancelAfter(DownloadStallTimeout);
            var read = await body.ReadAsync(buffer, stall.Token);
            if (read == 0) return (received, total);
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            received += read;
            var rate = meter.Sample(clock.Elapsed, received);
            // The meter is sampled on every chunk, but a report is sent at most once per
            // ProgressReportInterval.
            if (clock.Elapsed - reported < ProgressReportInterval) continue;
            reported = clock.Elapsed;
            progress?.Report(new(InstallerDownloadPhase.Downloading, version, received, total, rate));
        }
    }

    /// <summary>
    /// Returns early when the refresh is not forced and the token stays valid for more than one
    /// more minute. A caller that was waiting behind a refresh therefore finds the new expiry and
    /// skips its own request. The API key is the bearer credential here.
    /// </summary>
    private async Task AuthenticateAsync(bool force, CancellationToken token)
    {
        await _auth.WaitAsync(token);
        try
        {
            if (!force && _expiry > DateTimeOffset.UtcNow.AddMinutes(1)) return;
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/client/v1/token") { Content = JsonContent.Create(new { device_name = _device, hostname = Environment.MachineName, client_version = Version }) };
            request.Headers.Authorization = new("Bearer", _key);
            using var response = await _http.SendAsync(request, token);
            var value = await ReadAsync<TokenResponse>(response, token);
            _token = value.AccessToken; _expiry = value.ExpiresAt;
        }
        finally { _auth.Release(); }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken token)
    {
        await AuthenticateAsync(false, token);
        // Runs at most two attempts. A 401 on the second attempt is not retried and reaches
        // ReadAsync, which throws it as an error.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var request = new HttpRequestMessage(method, "api/client/v1/" + path);
            request.Headers.Authorization = new("Bearer", _token);
            // A Func<HttpContent> body is invoked on each attempt; any other non-null object is
            // serialized as JSON.
            if (body is not null) request.Content = body is Func<HttpContent> content ? content() : JsonContent.Create(body);
            using var response = await _http.SendAsync(request, token);
            // A 401 on the first attempt forces a new token, even if the cached expiry still looks
            // valid.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                await AuthenticateAsync(true, token);
                continue;
            }
            return await ReadAsync<T>(response, token);
        }
        throw new InvalidOperationException("客户端认证失败，请重新连接。");
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken token)
    {
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, token);
        // Calls typed as object skip reading the body, so an empty reply body is accepted.
        if (typeof(T) == typeof(object)) return (T)new object();
        // A body that deserializes to null JSON becomes an InvalidOperationException.
        return await response.Content.ReadFromJsonAsync<T>(token) ?? throw new InvalidOperationException("服务返回空响应。");
    }

    /// <summary>
    /// Uses the error field of a JSON error body when there is one; bodies that are not JSON are
    /// ignored, and the message falls back to the status code. The exception is returned, and the
    /// caller throws it.
    /// </summary>
    private static async Task<HttpRequestException> ErrorAsync(HttpResponseMessage response, CancellationToken token)
    {
        string? detail = null;
        try
        {
            var value = await response.Content.ReadFromJsonAsync<ApiError>(token);
            detail = value?.Error;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException) { }
        return new HttpRequestException(detail ?? $"服务请求失败（{(int)response.StatusCode}）", null, response.StatusCode);
    }

    /// <summary>
    /// Disposes the HttpClient even when it was passed in from outside.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose(); _auth.Dispose();
    }
}
