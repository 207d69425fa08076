using System.Text.Json.Serialization;

namespace EzBrowser.Core;

public sealed record HandoffState(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>
/// Who drives a session: the agent by default, or a person during a handoff. A "local" handoff
/// lets the person at the browser work; a "relay" handoff also accepts input relayed through the
/// bridge. A handoff ends by Resume with its id, or at its TTL (Expired), and the agent owns the
/// session again.
/// </summary>
public sealed class SessionOwnership
{
    private readonly object _gate = new();
    private HandoffState? _handoff;
    private Timer? _expiry;
    private int _leases;
    private bool _ended;

    public event Action<string, HandoffState?>? Changed;
    public event Action? Expired;

    /// <summary>The person's handoff while one is under way; null while the agent owns the session.</summary>
    public HandoffState? Handoff => Volatile.Read(ref _handoff);

    public HandoffState Begin(string reason, string mode, int ttlSeconds)
    {
        if (mode is not ("local" or "relay")) throw new ArgumentException("mode 必须为 local 或 relay。");
        if (ttlSeconds is < 1 or > 3600) throw new ArgumentException("ttl_seconds 必须在 1 到 3600 之间。");
        HandoffState handoff;
        lock (_gate)
        {
            if (_ended) throw new HandoffConflictException("session_closed");
            if (_handoff is not null) throw new HandoffConflictException("session_human_owned");
            // An agent action holding a lease (storage import) finishes before a person takes over.
            if (_leases > 0) throw new HandoffConflictException("agent_lease_active");
            handoff = new("hnd_" + Guid.NewGuid().ToString("N"), reason, mode, DateTimeOffset.UtcNow.AddSeconds(ttlSeconds));
            _handoff = handoff;
            _expiry = new Timer(_ => Expire(handoff), null, TimeSpan.FromSeconds(ttlSeconds), Timeout.InfiniteTimeSpan);
        }
        Changed?.Invoke("human", handoff);
        return handoff;
    }

    public HandoffState Resume(string handoffId)
    {
        HandoffState handoff;
        lock (_gate)
        {
            if (_handoff is null || _handoff.Id != handoffId) throw new HandoffConflictException("handoff_not_found");
            handoff = _handoff;
            ClearLocked();
        }
        Changed?.Invoke("agent", null);
        return handoff;
    }

    public void EnsureAgent()
    {
        if (Handoff is not null) throw new HandoffConflictException("session_human_owned");
    }

    /// <summary>Input is relayed only for the relay handoff under way, named by its id.</summary>
    public void EnsureRelay(string handoffId)
    {
        if (Handoff is not { Mode: "relay" } handoff || handoff.Id != handoffId)
            throw new HandoffConflictException("handoff_not_relaying");
    }

    public (string Owner, HandoffState? Handoff) Snapshot() => Handoff is { } handoff ? ("human", handoff) : ("agent", null);

    /// <summary>Keeps the session with the agent until the lease is disposed.</summary>
    public IDisposable AcquireAgentLease()
    {
        lock (_gate)
        {
            if (_handoff is not null) throw new HandoffConflictException("session_human_owned");
            _leases++;
        }
        return new Lease(this);
    }

    public void End()
    {
        lock (_gate) { _ended = true; ClearLocked(); }
    }

    private void Expire(HandoffState handoff)
    {
        lock (_gate)
        {
            // A handoff already resumed or replaced does not expire again.
            if (!ReferenceEquals(_handoff, handoff)) return;
            ClearLocked();
        }
        Expired?.Invoke();
        Changed?.Invoke("agent", null);
    }

    private void ClearLocked()
    {
        _expiry?.Dispose();
        _expiry = null;
        Volatile.Write(ref _handoff, null);
    }

    private sealed class Lease(SessionOwnership owner) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) lock (owner._gate) owner._leases--;
        }
    }
}
