using System.Net;

namespace EzBrowser.Core;

/// <summary>One handler for each route of the agent bridge.</summary>
public sealed class AgentBridgeHandlers
{
    public required Func<CancellationToken, Task<object>> ManifestAsync { get; init; }
    public required Func<uint, bool, bool, CancellationToken, Task<object>> LaunchAccountAsync { get; init; }
    public required Func<uint, bool, bool, IReadOnlyList<string>, CancellationToken, Task<object>> LaunchAccountWithScriptsAsync { get; init; }
    public required Func<CancellationToken, Task<object>> SessionsAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> SessionAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> CloseSessionAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> EgressAsync { get; init; }
    public required Func<string, AgentNavigateRequest, CancellationToken, Task<object>> NavigateAsync { get; init; }
    public required Func<string, AgentEvaluateRequest, CancellationToken, Task<object>> EvaluateAsync { get; init; }
    public required Func<string, AgentElementRequest, CancellationToken, Task<object>> ClickAsync { get; init; }
    public required Func<string, AgentTypeRequest, CancellationToken, Task<object>> TypeAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> PageAsync { get; init; }
    public required Func<string, CancellationToken, Task<AgentScreenshotResponse>> ScreenshotAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> SnapshotAsync { get; init; }
    public required Func<string, AgentWaitRequest, CancellationToken, Task<object>> WaitAsync { get; init; }
    public required Func<string, AgentStorageExportRequest, CancellationToken, Task<object>> StorageExportAsync { get; init; }
    public required Func<string, AgentStorageImportRequest, CancellationToken, Task<object>> StorageImportAsync { get; init; }
    public required Func<string, AgentUploadRequest, CancellationToken, Task<object>> UploadAsync { get; init; }
    public required Func<string, AgentSelectRequest, CancellationToken, Task<object>> SelectAsync { get; init; }
    public required Func<string, AgentScrollRequest, CancellationToken, Task<object>> ScrollAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> TabsAsync { get; init; }
    public required Func<string, string, CancellationToken, Task<object>> CloseTabAsync { get; init; }
    public required Func<string, string, CancellationToken, Task<object>> ActivateTabAsync { get; init; }
    public required Func<string, AgentHandoffRequest, CancellationToken, Task<object>> HandoffAsync { get; init; }
    public required Func<string, AgentResumeRequest, CancellationToken, Task<object>> ResumeAsync { get; init; }
    public required Func<string, AgentInputRequest, CancellationToken, Task<object>> InputAsync { get; init; }
    public required Func<string, AgentRecordingStartRequest, CancellationToken, Task<object>> RecordingStartAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> RecordingStopAsync { get; init; }
    public required Func<string, long, CancellationToken, Task<object>> RecordingEventsAsync { get; init; }
    public required Func<string, long, HttpListenerResponse, CancellationToken, Task> EventsAsync { get; init; }
    public required Func<string, HttpListenerContext, CancellationToken, Task> ScreencastAsync { get; init; }
}

/// <summary>The agents' HTTP bridge on 127.0.0.1, guarded by a bearer token.</summary>
public sealed class AgentBridgeServer(int port, string token, AgentBridgeHandlers handlers, Action<string, Exception> log) : IDisposable
{
    public int Port { get; private set; }
    public void Start() => throw new NotImplementedException();
    public void Dispose() { }
}
