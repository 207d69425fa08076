using System.Runtime.CompilerServices;
using System.Text.Json;

namespace EzBrowser.Core;

/// <summary>Calls into the extension's service worker over CDP.</summary>
public sealed class ChromiumExtension(ICdpTransport cdp, string extensionId, string script)
{
    private readonly ICdpTransport _cdp = cdp;
    private readonly string _extensionId = extensionId;
    private readonly string _script = script;

    // Callers build a wrapper per call, so the worker session lives with the connection: attached once, reused.
    private sealed class Attachment { public readonly SemaphoreSlim Gate = new(1, 1); public string? SessionId; }
    /// <summary>
    /// Keyed by the transport instance and dropped with it, so a new connection always starts
    /// unattached.
    /// </summary>
    private static readonly ConditionalWeakTable<ICdpTransport, Attachment> Attachments = new();

    /// <summary>
    /// Runs the expression in the worker and returns its value (default when undefined). With redact the expression
    /// (it may hold secrets) stays out of the command log and of error messages.
    /// </summary>
    public async Task<JsonElement> EvaluateAsync(string expression, CancellationToken token = default, bool redact = false)
    {
        var attachment = Attachments.GetValue(_cdp, _ => new Attachment());
        var session = await SessionAsync(attachment, token);
        JsonElement reply;
        // Any CDP error reply arrives as InvalidOperationException. Only one retry is made; a
        // second failure propagates.
        try { reply = await SendAsync(session); }
        catch (InvalidOperationException)
        {
            // The worker was restarted (its session is gone): attach to the new one once.
            Interlocked.CompareExchange(ref attachment.SessionId, null, session);
            reply = await SendAsync(await SessionAsync(attachment, token));
        }
        // A script that throws reports exceptionDetails; the message prefers the exception's
        // description over the bare text.
        if (reply.TryGetProperty("exceptionDetails", out var error))
            throw new InvalidOperationException(redact ? "扩展调用失败。"
                : $"扩展调用失败（{expression}）：{(error.TryGetProperty("exception", out var exception) && exception.TryGetProperty("description", out var text) ? text : error.GetProperty("text"))}");
        return reply.GetProperty("result").TryGetProperty("value", out var value) ? value.Clone() : default;

        Task<JsonElement> SendAsync(string session) => _cdp.SendAsync("Runtime.evaluate",
            new { expression, awaitPromise = true, returnByValue = true }, session, token, redact);
    }

    private async Task<string> SessionAsync(Attachment attachment, CancellationToken token)
    {
        await attachment.Gate.WaitAsync(token);
        // Under the gate, concurrent callers attach once and share the resulting session id.
        try { return attachment.SessionId ??= await AttachAsync(token); }
        finally { attachment.Gate.Release(); }
    }

    private async Task<string> AttachAsync(CancellationToken token)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
        // 15 seconds cover every round below together, not each round.
        budget.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            var url = $"chrome-extension://{_extensionId}/{_script}";
            await _cdp.SendAsync("Target.setDiscoverTargets", new { discover = true }, cancellationToken: budget.Token);
            // Rounds are 100 ms apart, so about 150 fit in the budget.
            for (var attempt = 0; ; attempt++, await Task.Delay(100, budget.Token))
            {
                var targets = (await _cdp.SendAsync("Target.getTargets", cancellationToken: budget.Token)).GetProperty("targetInfos").EnumerateArray().ToList();
                var worker = targets.FirstOrDefault(target => target.GetProperty("type").GetString() == "service_worker" && target.GetProperty("url").GetString() == url);
                if (worker.ValueKind == JsonValueKind.Object)
                {
                    var session = await AttachToAsync(worker, budget.Token);
                    // The first evaluate may run before the worker's script has: wait until its globals exist.
                    while ((await _cdp.SendAsync("Runtime.evaluate", new { expression = "typeof configureSession === 'function'", returnByValue = true },
                        session, budget.Token)).GetProperty("result").GetProperty("value").ValueKind != JsonValueKind.True) await Task.Delay(50, budget.Token);
                    return session;
                }
                // A worker left idle has stopped and has no target until a page session starts it again.
                var page = targets.FirstOrDefault(target => target.GetProperty("type").GetString() == "page");
                // A wake is tried on rounds 0, 10, 20 and so on, about once a second, and only
                // when a page target exists.
                if (attempt % 10 != 0 || page.ValueKind != JsonValueKind.Object) continue;
                var pageSession = await AttachToAsync(page, budget.Token);
                try
                {
                    await _cdp.SendAsync("ServiceWorker.enable", null, pageSession, budget.Token);
                    await _cdp.SendAsync("ServiceWorker.startWorker", new { scopeURL = $"chrome-extension://{_extensionId}/" }, pageSession, budget.Token);
                }
                catch (InvalidOperationException) { /* not registered yet: a later round finds or wakes it */ }
                finally { await _cdp.SendAsync("Target.detachFromTarget", new { sessionId = pageSession }, cancellationToken: budget.Token); }
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new InvalidOperationException("未能连接浏览器扩展，请重新安装工作舱后重试。");
        }
    }

    private async Task<string> AttachToAsync(JsonElement target, CancellationToken token) =>
        (await _cdp.SendAsync("Target.attachToTarget", new { targetId = target.GetProperty("targetId").GetString(), flatten = true },
            cancellationToken: token)).GetProperty("sessionId").GetString()!;

    private Task<JsonElement> CallAsync(string function, CancellationToken token, bool redact, params object?[] arguments) =>
        EvaluateAsync($"{function}({string.Join(",", arguments.Select(argument => JsonSerializer.Serialize(argument)))})", token, redact);

    public Task ConfigureAsync(object session, CancellationToken token = default) => CallAsync("configureSession", token, false, session);
    public Task UpdateSessionPolicyAsync(object session, CancellationToken token = default) => CallAsync("updateSessionPolicy", token, false, session);
    public Task ConfigureLoginAsync(object settings, CancellationToken token = default) => CallAsync("configureLogin", token, false, settings);
    public Task BeginPolicyUpdateAsync(CancellationToken token = default) => CallAsync("beginPolicyUpdate", token, false);
    public Task FinishPolicyUpdateAsync(CancellationToken token = default) => CallAsync("finishPolicyUpdate", token, false);
    public async Task<string> ReadNavigationEpochAsync(CancellationToken token = default) => (await CallAsync("readNavigationEpoch", token, false)).GetString()!;
    /// <summary>Shows the URL in the first tab and closes the others; returns how many were closed.</summary>
    public async Task<int> OpenHomeAsync(string url, CancellationToken token = default) => (await CallAsync("openHome", token, false, url)).GetInt32();
    /// <summary>Origins whose page did not load are left out.</summary>
    public async Task<Dictionary<string, Dictionary<string, string>>> ExportLocalStorageAsync(IEnumerable<string> origins,
        IReadOnlyList<string> excludedKeyPatterns, CancellationToken token = default) =>
        (await CallAsync("exportLocalStorage", token, false, origins.ToArray(), excludedKeyPatterns)).Deserialize<Dictionary<string, Dictionary<string, string>>>()!;
    /// <summary>How many items were written; negative when the origin's bootstrap page did not load.</summary>
    public async Task<int> RestoreLocalStorageAsync(string origin, IReadOnlyDictionary<string, string> items,
        CancellationToken token = default) => (await CallAsync("restoreLocalStorage", token, true, origin, items)).GetInt32();
    public async Task<(int Count, string Path)> ReadBlockedAsync(CancellationToken token = default)
    {
        var blocked = await CallAsync("readBlocked", token, false);
        return (blocked.GetProperty("count").GetInt32(), blocked.GetProperty("path").GetString()!);
    }
    public Task SetHandoffAsync(HandoffState? handoff, CancellationToken token = default) => CallAsync("setHandoff", token, false, handoff);
    public Task SetRecordingAsync(AgentRecordingStartRequest request, CancellationToken token = default) => CallAsync("setRecording", token, false, request);
    public Task StopRecordingAsync(CancellationToken token = default) => CallAsync("stopRecording", token, false);
    public async Task<IReadOnlyList<JsonElement>> ReadRecordingAsync(CancellationToken token = default) =>
        [.. (await CallAsync("readRecording", token, false)).EnumerateArray()];
    public Task MarkActorAsync(string actor, CancellationToken token = default) => CallAsync("markActor", token, false, actor);
    public async Task<IReadOnlyList<JsonElement>> ReadExtensionEventsAsync(CancellationToken token = default) =>
        [.. (await CallAsync("takeExtensionEvents", token, false)).EnumerateArray()];
    public async Task ReloadForRestartAsync(CancellationToken token = default)
    {
        await CallAsync("reloadForRestart", token, false);
        // The reloaded worker is a new target.
        Attachments.GetValue(_cdp, _ => new Attachment()).SessionId = null;
    }
}
