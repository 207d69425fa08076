/*
 * Static facade that sends every workspace-extension operation through a ChromiumExtension bound
 * to the given CDP client, ProfilePreparer.ExtensionId and the "worker.js" service worker. A fresh
 * wrapper is built per call, so the class keeps no state and callers just pass the same CdpClient
 * each time. IsCurrentRuntimeAsync polls the worker until its setup function exists, then checks
 * its version against WorkspaceApi.Version. ConfigureAsync turns a LaunchResponse into the session
 * object the worker receives, either as a first configuration or as a policy update.
 */
using System.Text.Json;
using TelsaVex.Client.Models;
using EzBrowser.Core;

namespace TelsaVex.Core;

public static class ExtensionSession
{
    /// <summary>
    /// A new wrapper is created on every call, so nothing about the extension is cached between
    /// operations.
    /// </summary>
    private static ChromiumExtension For(CdpClient cdp) => new(cdp, ProfilePreparer.ExtensionId, "worker.js");
    public static async Task<bool> IsCurrentRuntimeAsync(CdpClient cdp, CancellationToken token = default)
    {
        // The 10-second budget is linked to the caller's token, so either cancellation or the
        // timeout ends the poll. The loop then exits through the cancellation thrown by the
        // evaluate call or Task.Delay, not by returning false.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(token); budget.CancelAfter(TimeSpan.FromSeconds(10));
        while (true)
        {
            // One round trip reports three facts: whether configureSession is defined yet, the
            // runtime version string ('' when unset), and whether all four policy functions exist.
            // The trailing true goes to the redact parameter.
            var runtime = await For(cdp).EvaluateAsync("({initialized:typeof configureSession==='function',version:globalThis.telsavexRuntimeVersion||'',ready:['takePolicyDiagnostics','beginPolicyUpdate','updateSessionPolicy','finishPolicyUpdate'].every(name=>typeof globalThis[name]==='function')})", budget.Token, true);
            // Before configureSession exists the worker is still loading, so the loop keeps
            // waiting. Once it exists, the answer is final. An initialized runtime with another
            // version, or with a policy function missing, returns false at once instead of
            // waiting.
            if (runtime.GetProperty("initialized").GetBoolean()) return runtime.GetProperty("version").GetString() == WorkspaceApi.Version && runtime.GetProperty("ready").GetBoolean();
            // 50 ms between probes, so roughly up to 200 probes fit in the budget, fewer when
            // evaluation itself is slow.
            await Task.Delay(50, budget.Token);
        }
    }
    public static Task<string> ReadNavigationEpochAsync(CdpClient cdp, CancellationToken token = default) => For(cdp).ReadNavigationEpochAsync(token);
    public static Task<int> OpenHomeAsync(CdpClient cdp, string url, CancellationToken token = default) => For(cdp).OpenHomeAsync(url, token);
    /// <summary>
    /// update selects the path: false sends the session through ConfigureAsync, true through
    /// UpdateSessionPolicyAsync. The same object is built in both cases.
    /// </summary>
    public static async Task ConfigureAsync(CdpClient cdp, LaunchResponse launch, int proxyPort, CancellationToken token = default, bool update = false)
    {
        // Matching is on the lowercased platform, so "TIKTOK" becomes "TikTok Shop". An unlisted
        // platform keeps its original text and casing.
        var platform = launch.Store.Platform.ToLowerInvariant() switch { "tiktok" => "TikTok Shop", "amazon" => "Amazon", "mercadolibre" => "Mercado Libre", "shopee" => "Shopee", "shein" => "SHEIN", _ => launch.Store.Platform };
        // Workspace reads, for example, "Shopee · MY". EffectiveRegion and FingerprintRegion both
        // carry the store region. BlockedUrlFragments is sent both on its own and inside the whole
        // BrowserPolicy.
        var session = new {
            launch.Account.Name,
            Workspace = platform + " · " + launch.Store.Region,
            Store = launch.Store.Name,
            StoreId = launch.Store.ExternalStoreId,
            Proxy = launch.Proxy.Address,
            Socks = "SOCKS5 127.0.0.1:" + proxyPort,
            EffectiveRegion = launch.Store.Region,
            FingerprintRegion = launch.Store.Region,
            launch.Store.LaunchUrl,
            launch.BrowserPolicy.BlockedUrlFragments,
            StoreName = launch.Store.Name,
            launch.BrowserPolicy
        };
        if (update) await For(cdp).UpdateSessionPolicyAsync(session, token);
        else await For(cdp).ConfigureAsync(session, token);
    }
    /// <summary>
    /// Login settings are derived from the launch by BrowserGuard.LoginSettings rather than built
    /// here.
    /// </summary>
    public static Task ConfigureLoginAsync(CdpClient cdp, LaunchResponse launch, CancellationToken token = default)
        => For(cdp).ConfigureLoginAsync(BrowserGuard.LoginSettings(launch), token);

    /// <summary>
    /// Export filters keys against BrowserStatePolicy.ExcludedKeyPatterns. The restore call below
    /// passes items through without applying that filter itself.
    /// </summary>
    public static Task<Dictionary<string,Dictionary<string,string>>> ExportLocalStorageAsync(CdpClient cdp, IEnumerable<string> origins, CancellationToken token = default) => For(cdp).ExportLocalStorageAsync(origins, BrowserStatePolicy.ExcludedKeyPatterns, token);
    public static Task<int> RestoreLocalStorageAsync(CdpClient cdp, string origin, IReadOnlyDictionary<string,string> items, CancellationToken token = default) => For(cdp).RestoreLocalStorageAsync(origin, items, token);

    public static Task<(int Count,string Path)> ReadBlockedAsync(CdpClient cdp,CancellationToken token=default)=>For(cdp).ReadBlockedAsync(token);
    public static Task SetHandoffAsync(CdpClient cdp,HandoffState handoff,CancellationToken token=default)=>For(cdp).SetHandoffAsync(handoff,token);
    public static Task SetRecordingAsync(CdpClient cdp,AgentRecordingStartRequest request,CancellationToken token=default)=>For(cdp).SetRecordingAsync(request,token);
    public static Task StopRecordingAsync(CdpClient cdp,CancellationToken token=default)=>For(cdp).StopRecordingAsync(token);
    public static Task<IReadOnlyList<JsonElement>> ReadRecordingAsync(CdpClient cdp,CancellationToken token=default)=>For(cdp).ReadRecordingAsync(token);
    public static Task MarkActorAsync(CdpClient cdp,string actor,CancellationToken token=default)=>For(cdp).MarkActorAsync(actor,token);
    public static Task<IReadOnlyList<JsonElement>> ReadExtensionEventsAsync(CdpClient cdp,CancellationToken token=default)=>For(cdp).ReadExtensionEventsAsync(token);
    /// <summary>
    /// Evaluates arbitrary script in the worker. redact defaults to false here, whereas the runtime
    /// probe above passes true.
    /// </summary>
    public static Task<JsonElement> EvaluateAsync(CdpClient cdp, string expression, CancellationToken token = default, bool redact = false) => For(cdp).EvaluateAsync(expression, token, redact);
}
