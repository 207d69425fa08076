/*
 * Runs one store browser session: it starts a local proxy, optionally verifies egress, launches
 * Chromium with a prepared profile and extension, then exposes agent operations, handoff to a
 * human, recording, screencast and events. StartAsync may run only once. It starts the heartbeat
 * loop first, whose replies renew a lease that LeaseWatchAsync enforces, then builds proxy,
 * browser and agent in order and marks the session ready before the state-save loop begins. Agent
 * calls pass through Agent(), which refuses them unless the session is ready, not updating policy,
 * not closing and the proxy is running. CloseAsync runs once: it saves state within a budget,
 * cancels _lifetime to stop every loop, waits for startup to settle, then disposes browser and
 * proxy and notifies the server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EzBrowser.Core;
using TelsaVex.Client.Models;
using TelsaVex.Client.Services;

namespace TelsaVex.Core;

public sealed partial class StoreSession : IAsyncDisposable
{
    private readonly IWorkspaceApi _api;
    private readonly LaunchResponse _launch;
    private readonly bool _allowLogin;
    private readonly bool _requireEgress;
    private ProxyProcess? _proxy;
    private ChromiumProcess? _browser;
    private AgentOperations? _agent;
    private EgressVerifier? _egress;
    private Task? _heartbeat;
    private Task? _recordingPoll;
    private Task? _extensionPoll;
    /// <summary>
    /// 0 while open, 1 once CloseAsync has begun; it is set with Interlocked.Exchange so exactly
    /// one caller performs the close.
    /// </summary>
    private int _closing;
    /// <summary>
    /// Guarded by _startupGate together with the closing check, so StartAsync and CloseAsync agree
    /// on whether startup ever began.
    /// </summary>
    private bool _startupStarted;
    private readonly string _profile;
    /// <summary>
    /// Sessions without login permission use a throwaway guest profile that is deleted at close and
    /// are never saved.
    /// </summary>
    private readonly bool _ephemeral;
    /// <summary>
    /// Cancelled by CloseAsync; every background loop and the linked startup token stop on it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Completed when StartAsync has finished or, if it never began, by CloseAsync, so that
    /// CloseAsync can wait for a running startup before disposing what it built.
    /// </summary>
    private readonly TaskCompletionSource _startupDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed at the end of the first close; later CloseAsync calls and Completion await it.
    /// </summary>
    private readonly TaskCompletionSource _completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _startupGate = new();

    public event Action<StoreSession>? Closed;
    public event Action<string>? StatusChanged;
    public SessionOwnership Ownership { get; } = new();
    public SessionEvents Events { get; } = new();
    public RecordingBuffer Recording { get; } = new();
    public string SessionId => _launch.SessionId;
    public uint AccountId => _launch.Account.Id;
    public string StoreName => _launch.Store.Name;
    public string ProfileId { get; }
    public bool IsReady { get; private set; }
    public Task Completion => _completed.Task;
    public bool IsClosing => Volatile.Read(ref _closing) != 0;
    /// <summary>
    /// Lowercase hex SHA-256 of the JSON of the proxy protocol, address, port, uuid, network and
    /// security, so identical proxy settings always give the same 64-character value.
    /// </summary>
    public string NodeFingerprint => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
    {
        _launch.Proxy.Protocol,
        _launch.Proxy.Address,
        _launch.Proxy.Port,
        _launch.Proxy.Uuid,
        _launch.Proxy.Network,
        _launch.Proxy.Security
    }))).ToLowerInvariant();

    /// <summary>
    /// Blank entries are dropped, the rest trimmed, lowercased and de-duplicated, keeping at most
    /// 500. For example, " AB ", "ab" and "" give just "ab".
    /// </summary>
    public void SetAllowedScriptSha256(IEnumerable<string> hashes) =>
        _launch.AllowedScriptSha256 = hashes.Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim().ToLowerInvariant()).Distinct(StringComparer.Ordinal).Take(500).ToList();
    /// <summary>
    /// Stopwatch timestamp of the last successful heartbeat, read and written with Interlocked
    /// because the heartbeat and lease loops run separately. It starts at construction, so the
    /// lease counts from creation.
    /// </summary>
    private long _lastLease = Stopwatch.GetTimestamp();
    private readonly NavigationBlockReporter _navigationBlocks;

    /// <summary>
    /// Guest sessions get a unique directory per session; login sessions reuse one per store,
    /// account and profile version.
    /// </summary>
    public StoreSession(IWorkspaceApi api, LaunchResponse launch, bool allowLogin, bool requireEgress)
    {
        _api = api;
        _launch = launch;
        _allowLogin = allowLogin;
        _requireEgress = requireEgress;
        _ephemeral = !allowLogin;
        _navigationBlocks = new NavigationBlockReporter(launch.BrowserPolicy.Version,
            (report, token) => _api.ReportNavigationBlockAsync(launch.SessionId, report, token));
        // For store 7, account 3 and ProfileVersion 0 this gives "store-7-account-3-v1", because
        // the version is raised to at least 1. A guest session appends "-guest-" and 32 hex
        // digits.
        ProfileId = $"store-{launch.Store.Id}-account-{launch.Account.Id}-v{Math.Max(1u, launch.Account.ProfileVersion)}"
                    + (_ephemeral ? $"-guest-{Guid.NewGuid():N}" : "");
        _profile = LocalState.PrivateDirectory(Path.Combine(LocalState.Root, "profiles", ProfileId));
        Ownership.Changed += (owner, handoff) =>
        {
            Events.Append("owner_changed", new { owner, handoff });
            // When the agent takes control again, any running human screencast is stopped.
            if (owner == "agent") _screencastCancel?.Cancel();
        };
        Ownership.Expired += () =>
        {
            Events.Append("handoff_expired", new { owner = "agent" });
            // Clearing the expired handoff in the extension runs unawaited; its errors are
            // swallowed there.
            _ = ClearExpiredHandoffAsync();
        };
    }

    /// <summary>
    /// The linked token lets either the caller's token or session close cancel startup.
    /// </summary>
    public async Task StartAsync(LocalSocks5ProxySettings? localProxy, IProgress<string> progress, CancellationToken token = default)
    {
        CancellationTokenSource? cancel = null;
        lock (_startupGate)
        {
            // A second call, or a call after closing has begun, is refused with 409.
            if (_startupStarted || IsClosing) throw new AgentBridgeException(409, "session_not_ready", "会话已启动或正在关闭。");
            _startupStarted = true;
            cancel = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        }
        try
        {
            // The heartbeat starts before the slow steps, so the lease keeps being renewed while
            // the proxy and browser come up; policy refresh waits for IsReady.
            _heartbeat = HeartbeatLoopAsync();
            try
            {
                var initial = _launch.PolicySnapshot ?? throw new InvalidOperationException("policy_snapshot_required");
                // The initial snapshot is validated and installed before any process starts.
                PolicyRuntime.Install(_launch, initial, PolicyRuntime.Validate(initial, _launch));
                _proxy = await ProxyProcess.StartAsync(_launch.Proxy, SessionId, localProxy, progress, cancel.Token);
                // When egress proof is required, a failed check aborts the launch before the
                // browser opens.
                if (_requireEgress)
                {
                    _egress = new EgressVerifier(_proxy.LocalPort, _launch.Proxy.Address);
                    await _egress.VerifyAsync(cancel.Token);
                }
                progress?.Report("正在打开独立店铺浏览器…");
                // The store's own launch URL must pass the navigation guard, or launch stops.
                if (!BrowserGuard.Allowed(_launch.Store.LaunchUrl, _launch))
                    throw new InvalidOperationException("店铺首页不符合服务端导航策略。");
                var extension = BrowserRuntime.ExtensionDirectory;
                // The extension directory is verified before the profile is prepared with it.
                ProfilePreparer.VerifyExtension(extension);
                ProfilePreparer.Prepare(_profile, _launch, ProfilePreparer.ExtensionId, extension);
                var executable = await BrowserRuntime.ChromiumExecutableAsync(cancel.Token);
                // Chromium sends all traffic through the local SOCKS5 proxy on loopback, with the
                // store's language and timezone.
                _browser = await BrowserRuntime.StartVerifiedAsync(executable, _profile, extension, $"socks5://127.0.0.1:{_proxy.LocalPort}",
                    ProfilePreparer.PrimaryLanguage(_launch), _launch.Store.Timezone, darkMode: false, cancel.Token);
                // A blocked navigation is reported three ways: as a status message, as a session
                // event and to the navigation block reporter.
                _agent = new AgentOperations(_browser.Cdp, AgentLaunch.Options(_launch),
                    message =>
                    {
                        StatusChanged?.Invoke(message);
                        Events.Append("navigation_blocked", new { message });
                        _navigationBlocks.Record(message);
                    },
                    ct => ExtensionSession.ReadNavigationEpochAsync(_browser!.Cdp, ct),
                    ct => ExtensionSession.MarkActorAsync(_browser!.Cdp, "agent", ct),
                    ct => ExtensionSession.MarkActorAsync(_browser!.Cdp, "human", ct));
                // Order matters: the extension is configured, the policy acknowledged (which lets
                // saves run), state restored, and only then the home page opened.
                await ExtensionSession.ConfigureAsync(_browser.Cdp, _launch, _proxy.LocalPort, cancel.Token);
                if (_allowLogin) await ExtensionSession.ConfigureLoginAsync(_browser.Cdp, _launch, cancel.Token);
                await AcknowledgePolicyAsync(cancel.Token);
                await RestoreBrowserStateAsync(progress, cancel.Token);
                var openedTabs = await ExtensionSession.OpenHomeAsync(_browser.Cdp, _launch.Store.LaunchUrl, cancel.Token);
                // OpenHomeAsync returns how many leftover tabs from the previous browser session
                // it closed.
                if (openedTabs > 0)
                {
                    ClientLog.Info("Store launch", $"closed {openedTabs} tab(s) Chromium reopened from the last session");
                    Events.Append("stray_tabs_closed", new { count = openedTabs });
                }
                _agent.SetInitialPage(_launch.Store.LaunchUrl);
                Events.Append("page_loaded", new { url = _launch.Store.LaunchUrl });
                _extensionPoll = ExtensionEventsPollAsync();
                // From here heartbeats may refresh policy, and CloseAsync will attempt a final
                // save.
                IsReady = true;
                _stateSaves = BrowserStateLoopAsync();
            }
            catch
            {
                // _startupDone must be set before CloseAsync, because CloseAsync awaits it and
                // would otherwise wait on this same call forever.
                _startupDone.TrySetResult();
                await CloseAsync("launch_failed");
                throw;
            }
        }
        finally
        {
            // Also covers the success path; TrySetResult tolerates having been set in the catch.
            _startupDone.TrySetResult();
            cancel.Dispose();
        }
    }

    private async Task LeaseWatchAsync()
    {
        // Every 2 s the watch compares the time since the last heartbeat reply with 70 s. With
        // heartbeats every 10 s, about seven failed beats in a row close the session.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            while (await timer.WaitForNextTickAsync(_lifetime.Token))
            {
                if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastLease)) >= TimeSpan.FromSeconds(70))
                {
                    // The close runs unawaited, and the watch stops.
                    CloseAsync("lease_expired");
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Heartbeats until the session closes. Each answer renews _lastLease, which LeaseWatchAsync
    /// checks, and once the browser is ready a new desired snapshot is applied through
    /// RefreshPolicyAsync. A failed heartbeat is logged; the next tick tries again.
    /// </summary>
    private async Task HeartbeatLoopAsync()
    {
        // The lease watch is started here so it shares the heartbeat's lifetime.
        _ = LeaseWatchAsync();
        using var timer = new PeriodicTimer(HeartbeatInterval);
        try
        {
            do
            {
                try
                {
                    var heartbeat = await _api.HeartbeatAsync(SessionId, _lifetime.Token);
                    // Only a successful reply renews the lease.
                    Interlocked.Exchange(ref _lastLease, Stopwatch.GetTimestamp());
                    // Policy is refreshed only once the browser is ready and not closing; refresh
                    // errors are logged like heartbeat errors.
                    if (IsReady && !IsClosing) await RefreshPolicyAsync(heartbeat, _lifetime.Token);
                }
                catch (Exception exc) when (!_lifetime.IsCancellationRequested) { ClientLog.Error("Heartbeat failed", exc); }
            }
            while (await timer.WaitForNextTickAsync(_lifetime.Token));
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// Checks run in order: closed, closing, starting, then "active" only while the proxy runs and
    /// the Chromium process has not exited; anything else is "failed".
    /// </summary>
    private string SessionStatus()
    {
        if (_completed.Task.IsCompleted) return "closed";
        if (IsClosing) return "closing";
        if (!IsReady) return "starting";
        try
        {
            return _proxy?.IsRunning == true && _browser?.Process.HasExited == false ? "active" : "failed";
        }
        catch (InvalidOperationException)
        {
            // The Chromium process may not exist yet or may already be exiting.
            return IsClosing ? "closing" : "failed";
        }
    }

    public async Task<object> StateAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var status = SessionStatus();
        // Defaults of zero blocks and an empty reason are used unless the session is active.
        var blocked = (0, "");
        var pageCount = 0;
        if (status == "active")
        {
            try
            {
                // Block info and tab count are read only for an active session; a read error marks
                // it failed unless the caller cancelled.
                blocked = await ExtensionSession.ReadBlockedAsync(_browser!.Cdp, token);
                pageCount = await _browser!.PageCountAsync(token);
            }
            catch (Exception) when (!token.IsCancellationRequested) { status = "failed"; }
        }
        token.ThrowIfCancellationRequested();
        // Status is read again after the awaits, since the session may have closed meanwhile; a
        // non-active late status also zeroes the tab count.
        var late = SessionStatus();
        if (late != "active") { status = late; pageCount = 0; }
        return new AgentSessionState { SessionId = SessionId, Status = status,
            Url = _agent?.CurrentUrl ?? "", Title = _agent?.CurrentTitle ?? "",
            TabCount = pageCount,
            BlockedCount = blocked.Item1, BlockedReason = blocked.Item2,
            EvaluateAudit = _agent?.ScriptAudit ?? [] }.Response(Ownership, new
            {
                AccountId, Store = _launch.Store, UploadDirectory = AgentLaunch.UploadDirectory(_launch),
                Session = new
                {
                    ProfileId,
                    NodeFingerprint,
                    Ready = !IsClosing && _proxy?.IsRunning == true,
                    Login = _allowLogin,
                    EgressProof = _requireEgress,
                    EgressHash = _egress?.ExpectedHash,
                    Policy = _launch.BrowserPolicy
                }
            }, false);
    }

    // ---- Agent operations ----

    private AgentOperations Agent()
    {
        // Every agent call checks readiness, a policy update, closing, a running proxy and a built
        // agent, and answers 409 otherwise.
        if (!IsReady || _launch.PolicyUpdating || IsClosing || _proxy?.IsRunning != true || _agent == null)
            throw new AgentBridgeException(409, "session_not_ready", "会话未就绪或代理已停止。");
        return _agent;
    }

    /// <summary>
    /// Actions that change the page first require the agent to own the session; read-only calls
    /// such as page, screenshot, snapshot and tabs skip that ownership check.
    /// </summary>
    private AgentOperations AgentAction() { Ownership.EnsureAgent(); return Agent(); }

    public Task FocusAsync() => Agent().FocusAsync();
    public Task<object> NavigateAsync(AgentNavigateRequest request, CancellationToken token) => AgentAction().NavigateAsync(request, token);
    public Task<object> EvaluateAsync(AgentEvaluateRequest request, CancellationToken token) => AgentAction().EvaluateAsync(request, token);
    public Task<object> ClickAsync(AgentElementRequest request, CancellationToken token) => AgentAction().ClickAsync(request, token);
    public Task<object> TypeAsync(AgentTypeRequest request, CancellationToken token) => AgentAction().TypeAsync(request, token);
    public Task<object> PageAsync(CancellationToken token) => Agent().PageAsync(token);
    public Task<AgentScreenshotResponse> ScreenshotAsync(CancellationToken token) => Agent().ScreenshotAsync(token);
    public Task<object> SnapshotAsync(CancellationToken token) => Agent().SnapshotAsync(token);
    public Task<object> WaitAsync(AgentWaitRequest request, CancellationToken token) => AgentAction().WaitAsync(request, token);
    public Task<object> UploadAsync(AgentUploadRequest request, CancellationToken token) => AgentAction().UploadAsync(request, token);
    public Task<object> SelectAsync(AgentSelectRequest request, CancellationToken token) => AgentAction().SelectAsync(request, token);
    public Task<object> ScrollAsync(AgentScrollRequest request, CancellationToken token) => AgentAction().ScrollAsync(request, token);
    public Task<object> TabsAsync(CancellationToken token) => Agent().TabsAsync(token);
    public Task<object> ActivateTabAsync(string tabId, CancellationToken token) => AgentAction().ActivateTabAsync(tabId, token);
    public Task<object> CloseTabAsync(string tabId, CancellationToken token) => AgentAction().CloseTabAsync(tabId, token);

    public async Task<object> HandoffAsync(AgentHandoffRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Ownership moves to the human first; the extension is told only when a browser exists.
        var handoff = Ownership.Begin(request.Reason, request.Mode, request.TtlSeconds);
        if (_browser != null) await ExtensionSession.SetHandoffAsync(_browser.Cdp, handoff, token);
        return new { SessionId, Owner = "human", handoff.Id, Handoff = handoff };
    }

    private async Task ClearExpiredHandoffAsync()
    {
        // Best effort: a failure or cancellation is ignored.
        try { if (_browser != null) await ExtensionSession.SetHandoffAsync(_browser.Cdp, null, _lifetime.Token); }
        catch { }
    }

    public async Task<object> ResumeAsync(AgentResumeRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Resume checks the handoff id before the extension's handoff marker is cleared.
        Ownership.Resume(request.HandoffId);
        if (_browser != null) await ExtensionSession.SetHandoffAsync(_browser.Cdp, null, token);
        return new { SessionId, Owner = "agent", Handoff = (HandoffState?)null };
    }

    public async Task<object> InputAsync(AgentInputRequest request, CancellationToken token)
    {
        // Input relay requires an active handoff with the matching id.
        Ownership.EnsureRelay(request.HandoffId);
        return await Agent().DispatchInputAsync(request.Events, token);
    }

    // ---- Human channel: live recording ----

    public async Task<object> StartRecordingAsync(AgentRecordingStartRequest request, CancellationToken token)
    {
        // Only "all" or "top" frames and 1 to 5000 events are accepted; anything else throws
        // before recording starts.
        if (request.Frames is not ("all" or "top")) throw new ArgumentException("frames 必须为 all 或 top。");
        if (request.MaxEvents is < 1 or > 5000) throw new ArgumentException("max_events 必须在 1 到 5000 之间。");
        Recording.Start(request.CaptureValues, request.MaxEvents);
        if (_browser != null)
        {
            await ExtensionSession.SetRecordingAsync(_browser.Cdp, request, token);
            // A new poll starts only if none is running.
            if (_recordingPoll == null || _recordingPoll.IsCompleted) _recordingPoll = RecordingPollAsync();
        }
        return new { SessionId, Active = true, request.CaptureValues, request.Frames, request.MaxEvents };
    }

    public async Task<object> StopRecordingAsync(CancellationToken token)
    {
        // The extension stops first, then its remaining entries are drained, and only then does
        // the buffer stop, so late entries are still kept.
        if (_browser != null) await ExtensionSession.StopRecordingAsync(_browser.Cdp, token);
        await DrainRecordingAsync(token);
        Recording.Stop();
        return new { SessionId, Active = false };
    }

    public async Task<IReadOnlyList<SessionEvent>> RecordingEventsAsync(long after, CancellationToken token)
    {
        // Pending entries are drained first, so the reply includes everything recorded so far.
        await DrainRecordingAsync(token);
        return Events.Since(after).Where(x => x.Type == "recording").ToArray();
    }

    public IReadOnlyList<SessionEvent> EventsSince(long after) => Events.Since(after);

    public Task<IReadOnlyList<SessionEvent>> WaitEventsAsync(long after, CancellationToken token) => Events.WaitSinceAsync(after, token);

    /// <summary>
    /// Source of the running screencast; a new request or an agent takeover cancels it.
    /// </summary>
    private CancellationTokenSource? _screencastCancel;
    /// <summary>
    /// Completes when the latest screencast has ended; each new request waits for the previous one.
    /// </summary>
    private Task _screencastEnded = Task.CompletedTask;

    public async Task ScreencastAsync(HttpListenerContext context, CancellationToken token)
    {
        // A screencast requires a human-owned handoff with a valid relay.
        var handoff = Ownership.Handoff ?? throw new HandoffConflictException("session_human_owned");
        Ownership.EnsureRelay(handoff.Id);
        if (_browser == null) throw new AgentBridgeException(409, "session_not_ready", "会话未就绪。");
        // Only one screencast runs at a time; a new request cancels the previous one and starts once
        // it has stopped (Chromium refuses a second screencast of the same page).
        _screencastCancel?.Cancel();
        var cancel = _screencastCancel = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        var ended = new TaskCompletionSource();
        // The previous end task is swapped out atomically so requests chain one after another.
        var previous = Interlocked.Exchange(ref _screencastEnded, ended.Task);
        try
        {
            await previous;
            WebSocket socket;
            try
            {
                // Where WebSockets are unsupported, the request is served as server-sent events
                // instead.
                socket = (await context.AcceptWebSocketAsync(subProtocol: null)).WebSocket;
            }
            catch (Exception exc) when (exc is PlatformNotSupportedException or NotSupportedException)
            {
                await ScreencastSseFallbackAsync(context, cancel.Token);
                return;
            }
            using (socket)
                await Agent().ScreencastFramesAsync(async bytes =>
                {
                    // The send callback returns false once the socket is no longer open, which
                    // ends the frame loop.
                    if (socket.State != WebSocketState.Open) return false;
                    await socket.SendAsync(bytes, WebSocketMessageType.Binary, true, cancel.Token);
                    return socket.State == WebSocketState.Open;
                }, cancel.Token);
        }
        finally
        {
            // A newer request may have replaced the source already; only this request's own is cleared.
            Interlocked.CompareExchange(ref _screencastCancel, null, cancel);
            cancel.Dispose();
            // Releases the next waiting screencast even on error.
            ended.TrySetResult();
        }
    }

    private async Task ScreencastSseFallbackAsync(HttpListenerContext context, CancellationToken token)
    {
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/event-stream";
        context.Response.SendChunked = true;
        await context.Response.OutputStream.FlushAsync(token);
        await Agent().ScreencastFramesAsync(async bytes =>
        {
            // Each frame is Base64 text in an event named frame; bytes 01 02 03 become "event:
            // frame\ndata: AQID\n\n".
            var frame = Encoding.UTF8.GetBytes("event: frame\ndata: " + Convert.ToBase64String(bytes.ToArray()) + "\n\n");
            await context.Response.OutputStream.WriteAsync(frame, token);
            await context.Response.OutputStream.FlushAsync(token);
            return true;
        }, token);
    }

    private async Task RecordingPollAsync()
    {
        try
        {
            // Drains every 500 ms while recording is active, and stops when recording stops or the
            // session closes.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
            while (!_lifetime.IsCancellationRequested && Recording.Active && await timer.WaitForNextTickAsync(_lifetime.Token))
                await DrainRecordingAsync(_lifetime.Token);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exc) { ClientLog.Error("Recording poll failed", exc); }
    }

    // Independent short-period poll for extension signals. This loop starts even
    // if the human has never started a recording.
    private async Task ExtensionEventsPollAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
            // Runs every 500 ms until close. Ticks before the browser exists are skipped.
            while (!_lifetime.IsCancellationRequested && await timer.WaitForNextTickAsync(_lifetime.Token))
            {
                if (_browser == null) continue;
                // Policy diagnostics are read only while the policy is acknowledged and not being
                // updated.
                if (_launch.PolicyAcknowledged && !_launch.PolicyUpdating)
                {
                    var policyFacts = await ExtensionSession.EvaluateAsync(
                        _browser.Cdp, "takePolicyDiagnostics()", _lifetime.Token, false);
                    foreach (var fact in policyFacts.EnumerateArray())
                        _navigationBlocks.RecordDiagnostic(fact.GetProperty("host").GetString(),
                            fact.GetProperty("reason").GetString(), fact.GetProperty("rule_id").GetString());
                }
                foreach (var item in await ExtensionSession.ReadExtensionEventsAsync(_browser.Cdp, _lifetime.Token))
                {
                    // Items without a type are skipped; the data is cloned so it stays valid after
                    // the read.
                    var type = item.TryGetProperty("type", out var t) ? t.GetString() : null;
                    if (string.IsNullOrWhiteSpace(type)) continue;
                    var data = item.TryGetProperty("data", out var d) ? d.Clone() : default;
                    // A navigation_blocked event with a string reason also reaches the block
                    // reporter.
                    if (type == "navigation_blocked" && data.ValueKind == JsonValueKind.Object
                        && data.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String)
                        _navigationBlocks.Record(reason.GetString());
                    Events.Append(type, data.ValueKind == JsonValueKind.Undefined ? null : data);
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exc) { ClientLog.Error("Extension event poll failed", exc); }
    }

    private async Task DrainRecordingAsync(CancellationToken token)
    {
        if (_browser == null) return;
        // Only entries the buffer accepts become recording events.
        foreach (var entry in await ExtensionSession.ReadRecordingAsync(_browser.Cdp, token))
            if (Recording.Add(entry)) Events.Append("recording", entry);
    }

    // ---- Platform channel ----

    public async Task<object> EgressAsync(CancellationToken token)
    {
        // Proof is available only for a ready session that was started with egress verification.
        Agent();
        if (_egress == null) throw new InvalidOperationException("会话未启用出口验证。");
        var proof = await _egress.VerifyAsync(token);
        return new { SessionId, NodeFingerprint, ProfileId, proof.ExpectedIpSha256,
            proof.ObservedIpSha256, proof.CheckedAt, proof.ExpiresAt, proof.Probe };
    }

    public async Task CloseAsync(string reason = "client_closed")
    {
        // Later callers do not close again; they wait for the first close to finish.
        if (Interlocked.Exchange(ref _closing, 1) != 0)
        {
            await _completed.Task;
            return;
        }
        lock (_startupGate)
        {
            // If startup never began, nothing else would complete _startupDone, and the wait below
            // would hang.
            if (!_startupStarted) _startupDone.TrySetResult();
        }
        Events.Append("session_closing", new { SessionId });
        if (IsReady)
        {
            // Bounded save first, while the browser is still up.
            using var budget = new CancellationTokenSource(BrowserStatePolicy.CloseSaveBudget);
            // The final save runs with a bounded budget while the browser is still up; its errors
            // are handled inside the save.
            await SaveBrowserStateAsync("close", budget.Token);
        }
        Ownership.End();
        IsReady = false;
        // Cancelling the lifetime stops every loop and any startup still running.
        _lifetime.Cancel();
        await _navigationBlocks.DisposeAsync();
        try
        {
            // Waits until a running StartAsync has returned, so its objects are not disposed under
            // it.
            await _startupDone.Task;
            if (_browser != null)
            {
                // Close ownership relay channels before disposing their CDP transport.
                try { await ExtensionSession.SetHandoffAsync(_browser.Cdp, null, CancellationToken.None); }
                catch { }
                await _browser.DisposeAsync();
                // Disposal kills Chromium if it does not exit in time, which is logged.
                if (_browser.Killed) ClientLog.Info("Chromium", "did not exit within 5 s of Browser.close; killing it");
            }
            if (_proxy != null) await _proxy.DisposeAsync();
            _egress?.Dispose();
            // The remote close gets 10 s; a failure is logged and local cleanup continues.
            using var closeAttempt = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                await _api.CloseAsync(SessionId, reason, closeAttempt.Token);
            }
            catch (Exception exc)
            {
                ClientLog.Error("Remote session close failed", exc);
            }
            if (_ephemeral)
            {
                // The guest profile is deleted on a best-effort basis.
                try { Directory.Delete(_profile, recursive: true); }
                catch { }
            }
        }
        finally
        {
            // Runs even if cleanup throws, so waiters are released and Closed is raised.
            _completed.TrySetResult();
            Closed?.Invoke(this);
        }
    }

    /// <summary>
    /// Disposal is a close with the default reason.
    /// </summary>
    public ValueTask DisposeAsync() => new(CloseAsync());
}
