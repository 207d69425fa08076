using TelsaVex.Client.Models;
using TelsaVex.Client.Services;

namespace TelsaVex.Core;

/// <summary>
/// Collects blocked navigations, counted per host, reason and rule under the policy in force, and
/// sends them in batches: every FlushInterval, and what is left on DisposeAsync.
/// </summary>
public sealed class NavigationBlockReporter : IAsyncDisposable
{
    public static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(5);
    private readonly Func<NavigationBlockReport, CancellationToken, Task> _send;
    private readonly Dictionary<(string Version, string Snapshot, string Host, string Reason, string Rule), int> _pending = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _flush = new(1, 1);
    private readonly Task _loop;
    private string _version;
    private string _snapshot = "";

    public NavigationBlockReporter(string policyVersion, Func<NavigationBlockReport, CancellationToken, Task> send)
    {
        _version = policyVersion;
        _send = send;
        _loop = LoopAsync();
    }

    public void Record(string? reason) => RecordDiagnostic(null, reason, null);

    public void RecordDiagnostic(string? host, string? reason, string? ruleId)
    {
        lock (_pending)
        {
            var key = (_version, _snapshot, host ?? "", string.IsNullOrWhiteSpace(reason) ? "unknown" : reason, ruleId ?? "");
            _pending[key] = _pending.GetValueOrDefault(key) + 1;
        }
    }

    /// <summary>Blocks recorded from now on belong to this policy version and snapshot.</summary>
    public void UpdatePolicy(string policyVersion, string snapshotId)
    {
        lock (_pending) { _version = policyVersion; _snapshot = snapshotId; }
    }

    private async Task LoopAsync()
    {
        using var timer = new PeriodicTimer(FlushInterval);
        try { while (await timer.WaitForNextTickAsync(_stop.Token)) await FlushAsync(_stop.Token); }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    private async Task FlushAsync(CancellationToken token)
    {
        await _flush.WaitAsync(token);
        try
        {
            List<NavigationBlockReport> reports;
            lock (_pending)
            {
                reports = _pending.GroupBy(pair => (pair.Key.Version, pair.Key.Snapshot)).Select(group => new NavigationBlockReport
                {
                    PolicyVersion = group.Key.Version,
                    SnapshotId = group.Key.Snapshot,
                    Blocks = group.Select(pair => new NavigationBlockEntry
                        { Host = pair.Key.Host, Reason = pair.Key.Reason, RuleId = pair.Key.Rule, Count = pair.Value }).ToList()
                }).ToList();
                _pending.Clear();
            }
            // A batch the server did not take is logged and dropped, so the counts stay bounded.
            foreach (var report in reports)
            {
                try { await _send(report, token); }
                catch (Exception exc) when (exc is not OperationCanceledException) { ClientLog.Error("Navigation block report failed", exc); }
            }
        }
        finally { _flush.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        await _loop;
        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await FlushAsync(budget.Token); }
        catch (OperationCanceledException) { }
    }
}
