using TelsaVex.Client.Models;

namespace TelsaVex.Core;

/// <summary>Collects blocked navigations and sends them to the server in batches.</summary>
public sealed class NavigationBlockReporter(string policyVersion, Func<NavigationBlockReport, CancellationToken, Task> send) : IAsyncDisposable
{
    public void Record(string? reason) => throw new NotImplementedException();
    public void RecordDiagnostic(string? host, string? reason, string? ruleId) => throw new NotImplementedException();
    public void UpdatePolicy(string policyVersion, string snapshotId) => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
