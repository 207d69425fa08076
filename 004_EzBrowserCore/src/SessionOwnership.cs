using System.Text.Json.Serialization;

namespace EzBrowser.Core;

public sealed record HandoffState(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>Who drives a session: the agent by default, or a person during a handoff.</summary>
public sealed class SessionOwnership
{
    public event Action<string, HandoffState?>? Changed;
    public event Action? Expired;
    private HandoffState? _handoff;

    /// <summary>The person's handoff while one is under way; null while the agent owns the session.</summary>
    public HandoffState? Handoff => Volatile.Read(ref _handoff);
    public HandoffState Begin(string reason, string mode, int ttlSeconds) => throw new NotImplementedException();
    public HandoffState Resume(string handoffId) => throw new NotImplementedException();
    public void EnsureAgent() => throw new NotImplementedException();
    public void EnsureRelay(string handoffId) => throw new NotImplementedException();
    public (string Owner, HandoffState? Handoff) Snapshot() => Handoff is { } handoff ? ("human", handoff) : ("agent", null);
    public IDisposable AcquireAgentLease() => throw new NotImplementedException();
    public void End() => throw new NotImplementedException();
}
