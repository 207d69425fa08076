namespace EzBrowser.Core;

/// <summary>What an agent does in a store browser, on its page targets over CDP.</summary>
public sealed class AgentOperations(CdpClient cdp, AgentSessionOptions options, Action<string> onBlocked,
    Func<CancellationToken, Task<string>> readEpoch, Func<CancellationToken, Task> markAgent,
    Func<CancellationToken, Task> markHuman)
{
    public string CurrentUrl => throw new NotImplementedException();
    public string CurrentTitle => throw new NotImplementedException();
    public IEnumerable<string> ScriptAudit => throw new NotImplementedException();
    public void SetInitialPage(string url) => throw new NotImplementedException();
    public Task FocusAsync() => throw new NotImplementedException();
    public Task<object> NavigateAsync(AgentNavigateRequest request, CancellationToken token) => throw new NotImplementedException();
    public Task<object> EvaluateAsync(AgentEvaluateRequest request, CancellationToken token) => throw new NotImplementedException();
    public Task<object> ClickAsync(AgentElementRequest request, CancellationToken token) => throw new NotImplementedException();
    public Task<object> TypeAsync(AgentTypeRequest request, CancellationToken token) => throw new NotImplementedException();
    public Task<object> PageAsync(CancellationToken token) => throw new NotImplementedException();
    public Task<AgentScreenshotResponse> ScreenshotAsync(CancellationToken token) => throw new NotImplementedException();
    public Task<object> SnapshotAsync(CancellationToken token) => throw new NotImplementedException();
    public Task<object> WaitAsync(AgentWaitRequest request, CancellationToken token) => throw new NotImplementedException();
    public Task<object> UploadAsync(AgentUploadRequest request, CancellationToken token) => throw new NotImplementedException();
    public Task<object> SelectAsync(AgentSelectRequest request, CancellationToken token) => throw new NotImplementedException();
    public Task<object> ScrollAsync(AgentScrollRequest request, CancellationToken token) => throw new NotImplementedException();
    public Task<object> TabsAsync(CancellationToken token) => throw new NotImplementedException();
    public Task<object> ActivateTabAsync(string tabId, CancellationToken token) => throw new NotImplementedException();
    public Task<object> CloseTabAsync(string tabId, CancellationToken token) => throw new NotImplementedException();
    public Task<object> DispatchInputAsync(IReadOnlyList<System.Text.Json.JsonElement> events, CancellationToken token) => throw new NotImplementedException();
    public Task ScreencastFramesAsync(Func<ReadOnlyMemory<byte>, Task<bool>> onFrame, CancellationToken token) => throw new NotImplementedException();
}
