using System.Text.Json;

namespace EzBrowser.Core;

/// <summary>Calls into the extension's service worker over CDP.</summary>
public sealed class ChromiumExtension(ICdpTransport cdp, string extensionId, string script)
{
    private readonly ICdpTransport _cdp = cdp;
    private readonly string _extensionId = extensionId;
    private readonly string _script = script;

    public Task<JsonElement> EvaluateAsync(string expression, CancellationToken token = default, bool redact = false) => throw new NotImplementedException();
    public Task ConfigureAsync(object session, CancellationToken token = default) => throw new NotImplementedException();
    public Task UpdateSessionPolicyAsync(object session, CancellationToken token = default) => throw new NotImplementedException();
    public Task ConfigureLoginAsync(object settings, CancellationToken token = default) => throw new NotImplementedException();
    public Task BeginPolicyUpdateAsync(CancellationToken token = default) => throw new NotImplementedException();
    public Task FinishPolicyUpdateAsync(CancellationToken token = default) => throw new NotImplementedException();
    public Task<string> ReadNavigationEpochAsync(CancellationToken token = default) => throw new NotImplementedException();
    public Task<int> OpenHomeAsync(string url, CancellationToken token = default) => throw new NotImplementedException();
    public Task<Dictionary<string, Dictionary<string, string>>> ExportLocalStorageAsync(IEnumerable<string> origins,
        IReadOnlyList<string> excludedKeyPatterns, CancellationToken token = default) => throw new NotImplementedException();
    public Task<int> RestoreLocalStorageAsync(string origin, IReadOnlyDictionary<string, string> items,
        CancellationToken token = default) => throw new NotImplementedException();
    public Task<(int Count, string Path)> ReadBlockedAsync(CancellationToken token = default) => throw new NotImplementedException();
    public Task SetHandoffAsync(HandoffState? handoff, CancellationToken token = default) => throw new NotImplementedException();
    public Task SetRecordingAsync(AgentRecordingStartRequest request, CancellationToken token = default) => throw new NotImplementedException();
    public Task StopRecordingAsync(CancellationToken token = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<JsonElement>> ReadRecordingAsync(CancellationToken token = default) => throw new NotImplementedException();
    public Task MarkActorAsync(string actor, CancellationToken token = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<JsonElement>> ReadExtensionEventsAsync(CancellationToken token = default) => throw new NotImplementedException();
    public Task ReloadForRestartAsync(CancellationToken token = default) => throw new NotImplementedException();
}
