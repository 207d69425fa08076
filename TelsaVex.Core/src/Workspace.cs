/*
 * Coordinates a local desktop client: one connection to a remote workspace API, the account
 * assignments it returns, and a map of running browser sessions keyed by account id. Connect,
 * refresh and launch all run under one semaphore, so the API object and the assignments never
 * change in the middle of a launch. Each launch fetches the assignments again before asking the
 * server for a session. An optional local HTTP bridge serves a manifest and sends per-session
 * commands, including a server-sent event stream, to the StoreSession found by session id.
 * Disposal cancels pending work, stops the bridge, closes every session and then releases the
 * instance file handle.
 */
using TelsaVex.Client.Models;
using TelsaVex.Client.Services;
using EzBrowser.Core;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

namespace TelsaVex.Core;

public sealed class Workspace : IAsyncDisposable
{
    /// <summary>
    /// Handle from LocalState.AcquireInstance, held for the whole lifetime of the object and
    /// released only at the end of DisposeAsync.
    /// </summary>
    private readonly FileStream _instance;
    /// <summary>
    /// Initial count of one, so it acts as a mutex around connect, refresh, launch and the closing
    /// step of DisposeAsync.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1);
    /// <summary>
    /// Cancelled by DisposeAsync and linked into every operation's token, so semaphore waits and
    /// API calls end when the workspace shuts down.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Keyed by account id, so each account has at most one running session; entries are removed by
    /// each session's Closed handler.
    /// </summary>
    private readonly ConcurrentDictionary<uint, StoreSession> _sessions = new();
    private AgentBridgeServer? _bridge;
    private IWorkspaceApi? _api;
    /// <summary>
    /// Holds 0 or 1; Interlocked.Exchange on it lets the body of DisposeAsync run only once.
    /// </summary>
    private int _disposed;
    public event Action? Changed;
    public event Action<string>? StatusChanged;

    public bool Connected => _api is not null;
    public string DeviceId { get; }
    public AssignmentResponse Assignments { get; private set; } = new();
    public LocalSocks5ProxySettings LocalProxy { get; set; } = new();
    /// <summary>
    /// Copies the values into an array, so callers can enumerate while sessions are added or
    /// removed.
    /// </summary>
    public IReadOnlyCollection<StoreSession> Sessions => _sessions.Values.ToArray();
    public int BridgePort => _bridge?.Port ?? 0;

    public Workspace()
    {
        _instance = LocalState.AcquireInstance();
        DeviceId = LocalState.DeviceId();
    }

    public async Task ConnectAsync(string key, CancellationToken token = default)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token, _shutdown.Token);
        await _operations.WaitAsync(lifetime.Token);
        try
        {
            // Switching keys is refused while sessions run, because they hold the current API
            // object, which is disposed below.
            if (!_sessions.IsEmpty) throw new InvalidOperationException("请先关闭运行中的店铺，再更换连接。");
            var next = new WorkspaceApi(key, DeviceId, null);
            // The new client is adopted only after a successful assignments call; on failure it is
            // disposed and the previous connection stays in place.
            try { Assignments = await next.AssignmentsAsync(lifetime.Token); }
            catch { next.Dispose(); throw; }
            _api?.Dispose();
            _api = next;
            Changed?.Invoke();
        }
        finally { _operations.Release(); }
    }

    public async Task RefreshAsync(CancellationToken token = default)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token, _shutdown.Token);
        await _operations.WaitAsync(lifetime.Token);
        // Api() throws when no key is connected; Changed fires only after the assignments have
        // been replaced.
        try { Assignments = await Api().AssignmentsAsync(lifetime.Token); Changed?.Invoke(); }
        finally { _operations.Release(); }
    }

    /// <summary>
    /// Example: on Linux with /etc/debian_version present the result is the Rid followed by "-deb",
    /// otherwise by "-rpm"; macOS always gets the fixed arm64 name.
    /// </summary>
    public static string UpdatePlatform => OperatingSystem.IsMacOS()
        ? "macos-arm64"
        : XrayProvisioner.Rid + (File.Exists("/etc/debian_version") ? "-deb" : "-rpm");
    /// <summary>
    /// Casts to the concrete WorkspaceApi, so an IWorkspaceApi of any other type throws
    /// InvalidCastException here.
    /// </summary>
    public Task<ClientUpdateInfo> CheckUpdateAsync(CancellationToken token)
        => ((WorkspaceApi)Api()).UpdateAsync(UpdatePlatform, token);
    public Task<string> DownloadUpdateAsync(ClientUpdateInfo update, IProgress<InstallerDownloadProgress> progress, CancellationToken token)
        => ((WorkspaceApi)Api()).DownloadInstallerAsync(update, UpdatePlatform, progress, token);
    private IWorkspaceApi Api() => _api ?? throw new InvalidOperationException("请先连接客户端 API Key。");
    public StoreSession? ForAccount(uint id) => _sessions.GetValueOrDefault(id);
    /// <summary>
    /// Searches by session id, not account id, with a linear scan; throws KeyNotFoundException so
    /// bridge handlers fail for ids that are unknown or already closed.
    /// </summary>
    private StoreSession Find(string id) => _sessions.Values.FirstOrDefault(s => s.SessionId == id)
                                            ?? throw new KeyNotFoundException("会话不存在。");

    public async Task<StoreSession> LaunchAsync(uint accountId, bool allowLogin = true, bool requireEgress = false,
        CancellationToken token = default, IReadOnlyList<string>? allowedScriptSha256 = null)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token, _shutdown.Token);
        await _operations.WaitAsync(lifetime.Token);
        try
        {
        // Checked while holding the semaphore, so two concurrent launches of the same account
        // cannot both pass.
        if (_sessions.ContainsKey(accountId)) throw new AgentBridgeException(409, "account_session_exists", "此账号已运行，请打开现有窗口或先关闭会话。");
        var api = Api();
        // Assignments are fetched again so a revoked or blocked account is caught before a server
        // session is opened.
        Assignments = await api.AssignmentsAsync(lifetime.Token);
        var account = Assignments.Accounts.FirstOrDefault(a => a.Id == accountId)
                      ?? throw new KeyNotFoundException("此账号已不在授权清单中。");
        if (!account.Launchable) throw new InvalidOperationException(account.BlockedReason);
        // Proxy checks and runtime installs happen before api.LaunchAsync, so a failure here
        // leaves no server session to close.
        ValidateProxy(LocalProxy);
        var progress = new Progress<string>(text => StatusChanged?.Invoke(text));
        await BrowserRuntime.EnsureInstalledAsync(progress, lifetime.Token);
        await XrayProvisioner.EnsureInstalledAsync(progress, lifetime.Token);
        var launch = await api.LaunchAsync(accountId, lifetime.Token);
        StoreSession? session = null;
        try
        {
            // Rejects a response bound to another account or without a session id; the catch below
            // then closes that server session.
            if (launch.Account.Id != accountId || string.IsNullOrWhiteSpace(launch.SessionId))
                throw new InvalidOperationException("服务返回的账号绑定不一致。");
            session = new StoreSession(api, launch, allowLogin, requireEgress);
            if (allowedScriptSha256 is not null) session.SetAllowedScriptSha256(allowedScriptSha256);
            session.StatusChanged += text => StatusChanged?.Invoke(text);
            // Removes by the closed session's own account id and notifies listeners, whichever
            // path closed it.
            session.Closed += closed =>
            {
                _sessions.TryRemove(closed.AccountId, out _);
                Changed?.Invoke();
            };
            // Registered before StartAsync, so ForAccount, Sessions and the bridge can see the
            // session while it is still starting.
            _sessions[accountId] = session;
            Changed?.Invoke();
            await session.StartAsync(LocalProxy, progress, lifetime.Token);
            Changed?.Invoke();
            return session;
        }
        catch
        {
            // A constructed session closes itself. If construction or validation failed, only the
            // server session is closed, with its own 10-second token because lifetime may already
            // be cancelled. Errors there are swallowed so the original exception is rethrown.
            if (session is not null) await session.CloseAsync("launch_failed");
            else if (!string.IsNullOrEmpty(launch.SessionId))
            {
                using var close = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try { await api.CloseAsync(launch.SessionId, "launch_failed", close.Token); } catch { }
            }
            throw;
        }
        }
        finally { _operations.Release(); }
    }

    public static void ValidateProxy(LocalSocks5ProxySettings proxy)
    {
        // Checked only when Enabled. Example: port 0 fails the range test, and a host such as "bad
        // host!" makes CheckHostName return Unknown.
        if (proxy.Enabled && (string.IsNullOrWhiteSpace(proxy.Host) || proxy.Port is < 1 or > 65535
            || Uri.CheckHostName(proxy.Host) == UriHostNameType.Unknown))
            throw new ArgumentException("请填写有效的 SOCKS5 主机和 1–65535 端口。");
    }

    /// <summary>
    /// Bridge clients receive this object: version, bridge location, capability names, and
    /// per-account data; sessionId is null for accounts with no running session.
    /// </summary>
    public object Manifest() => new
    {
        schema = "1",
        clientVersion = WorkspaceApi.Version,
        connected = Connected,
        bridge = new { port = BridgePort, path = LocalState.BridgePath },
        platformCapabilities = new[]
        {
            "verified_proxy_egress", "runtime_boundary", "account_selection", "isolated_proxy_per_launch",
            "isolated_chromium_profile", "navigate", "evaluate", "click", "type", "page_snapshot", "snapshot",
            "snapshot_v1", "wait", "screenshot", "close", "handoff_v1", "recording_v1", "events_v1", "screencast_v1",
            "select", "scroll", "evaluate_hash", "tabs_v1", "upload_v1", "storage_state_v1"
        },
        accounts = Assignments.Accounts.Select(a => new { a.Id, a.Name, a.StoreId, a.StoreName, a.Platform, a.Region, a.Timezone, a.ExternalStoreId, a.LoginUsernameMasked, a.Launchable, a.BlockedReason,
            sessionId = ForAccount(a.Id)?.SessionId, launchPath = $"/v1/accounts/{a.Id}/launch"})
    };

    public void StartBridge(int port = 18765)
    {
        // A second call is a no-op while a bridge exists.
        if (_bridge is not null) return;
        // A fresh token is made for each start; it is saved with the port the server actually
        // bound only after Start succeeds.
        var token = LocalState.NewBridgeToken();
        var server = new AgentBridgeServer(port, token, new AgentBridgeHandlers
        {
            ManifestAsync = _ => Task.FromResult<object>(Manifest()),
            LaunchAccountAsync = async (id, login, egress, ct) => await (await LaunchAsync(id, login, egress, ct)).StateAsync(ct),
            LaunchAccountWithScriptsAsync = async (id, login, egress, scripts, ct)
                => await (await LaunchAsync(id, login, egress, ct, scripts)).StateAsync(ct),
            SessionsAsync = async ct => new { sessions = await Task.WhenAll(Sessions.Select(s => s.StateAsync(ct))) },
            SessionAsync = (id, ct) => Find(id).StateAsync(ct),
            CloseSessionAsync = async (id, ct) => { await Find(id).CloseAsync("agent_closed"); return new { sessionId = id, closed = true }; },
            EgressAsync = (id, ct) => Find(id).EgressAsync(ct),
            NavigateAsync = (id, req, ct) => Find(id).NavigateAsync(req, ct),
            EvaluateAsync = (id, req, ct) => Find(id).EvaluateAsync(req, ct),
            ClickAsync = (id, req, ct) => Find(id).ClickAsync(req, ct),
            TypeAsync = (id, req, ct) => Find(id).TypeAsync(req, ct),
            PageAsync = (id, ct) => Find(id).PageAsync(ct),
            ScreenshotAsync = (id, ct) => Find(id).ScreenshotAsync(ct),
            SnapshotAsync = (id, ct) => Find(id).SnapshotAsync(ct),
            WaitAsync = (id, req, ct) => Find(id).WaitAsync(req, ct),
            StorageExportAsync = (id, req, ct) => Find(id).ExportStorageAsync(req, ct),
            StorageImportAsync = (id, req, ct) => Find(id).ImportStorageAsync(req, ct),
            UploadAsync = (id, req, ct) => Find(id).UploadAsync(req, ct),
            SelectAsync = (id, req, ct) => Find(id).SelectAsync(req, ct),
            ScrollAsync = (id, req, ct) => Find(id).ScrollAsync(req, ct),
            TabsAsync = (id, ct) => Find(id).TabsAsync(ct),
            CloseTabAsync = (id, tab, ct) => Find(id).CloseTabAsync(tab, ct),
            ActivateTabAsync = (id, tab, ct) => Find(id).ActivateTabAsync(tab, ct),
            HandoffAsync = (id, req, ct) => Find(id).HandoffAsync(req, ct),
            ResumeAsync = (id, req, ct) => Find(id).ResumeAsync(req, ct),
            InputAsync = (id, req, ct) => Find(id).InputAsync(req, ct),
            RecordingStartAsync = (id, req, ct) => Find(id).StartRecordingAsync(req, ct),
            RecordingStopAsync = (id, ct) => Find(id).StopRecordingAsync(ct),
            RecordingEventsAsync = async (id, after, ct) => new { events = await Find(id).RecordingEventsAsync(after, ct) },
            EventsAsync = StreamEventsAsync,
            ScreencastAsync = (id, ctx, ct) => Find(id).ScreencastAsync(ctx, ct)
        }, ClientLog.Error);
        // If Start or SaveBridge throws, the server is disposed and _bridge stays null, so
        // StartBridge can be called again.
        try { server.Start(); LocalState.SaveBridge(server.Port, token); _bridge = server; }
        catch { server.Dispose(); throw; }
    }

    /// <summary>
    /// Streams a session's events as server-sent events until the token is cancelled or the session
    /// announces it is closing.
    /// </summary>
    private async Task StreamEventsAsync(string id, long after, HttpListenerResponse response, CancellationToken token)
    {
        response.StatusCode = 200;
        response.ContentType = "text/event-stream; charset=utf-8";
        response.SendChunked = true;
        response.Headers["Cache-Control"] = "no-cache";
        response.Headers["Connection"] = "keep-alive";
        var session = Find(id);
        // Starts at the client's last seen sequence and advances to each written Seq, so a client
        // reconnecting with its last id resumes without duplicates.
        var cursor = after;
        while (!token.IsCancellationRequested)
        {
            var events = session.EventsSince(cursor);
            // Blocks only when nothing is already pending after the cursor.
            if (events.Count == 0) events = await session.WaitEventsAsync(cursor, token);
            foreach (var item in events)
            {
                var body = JsonSerializer.Serialize(new { item.Seq, item.Ts, item.Type, item.Data });
                var bytes = System.Text.Encoding.UTF8.GetBytes($"id: {item.Seq}\nevent: {item.Type}\ndata: {body}\n\n");
                // Flushed after every event so the client gets it at once instead of when a buffer
                // fills.
                await response.OutputStream.WriteAsync(bytes, token);
                await response.OutputStream.FlushAsync(token);
                cursor = item.Seq;
                // Ends the response after the closing event, because no later events will come for
                // this session.
                if (item.Type == "session_closing") return;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling first makes any operation holding the semaphore end quickly, so the wait
        // below can acquire it.
        _shutdown.Cancel();
        // The bridge stops before sessions close, so no new agent commands arrive during shutdown.
        _bridge?.Dispose();
        // No token here: disposal waits for any running operation to release the semaphore.
        await _operations.WaitAsync();
        try
        {
            await Task.WhenAll(Sessions.Select(s => s.CloseAsync("client_closed")));
            _api?.Dispose();
            // The saved bridge file is deleted only if this instance started a bridge.
            if (_bridge is not null) { try { File.Delete(LocalState.BridgePath); } catch { } }
        }
        finally { _instance.Dispose(); _operations.Release(); }
    }
}
