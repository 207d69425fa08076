using System.Text.Json;

namespace EzBrowser.Core;

public sealed record SessionEvent(long Seq, DateTimeOffset Ts, string Type, object? Data);

/// <summary>A session's ordered event log; only the newest Capacity events are kept.</summary>
public sealed class SessionEvents
{
    public const int Capacity = 1000;
    private readonly object _gate = new();
    private readonly Queue<SessionEvent> _events = new();
    private long _seq;
    private TaskCompletionSource _appended = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SessionEvent Append(string type, object? data)
    {
        SessionEvent item;
        TaskCompletionSource waiters;
        lock (_gate)
        {
            item = new(++_seq, DateTimeOffset.UtcNow, type, data);
            _events.Enqueue(item);
            if (_events.Count > Capacity) _events.Dequeue();
            waiters = _appended;
            _appended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        waiters.TrySetResult();
        return item;
    }

    public IReadOnlyList<SessionEvent> Since(long after)
    {
        lock (_gate) return _events.Where(item => item.Seq > after).ToArray();
    }

    /// <summary>The events after the given sequence number, waiting for the next append when there are none.</summary>
    public async Task<IReadOnlyList<SessionEvent>> WaitSinceAsync(long after, CancellationToken token)
    {
        while (true)
        {
            Task appended;
            lock (_gate)
            {
                var items = _events.Where(item => item.Seq > after).ToArray();
                if (items.Length > 0) return items;
                appended = _appended.Task;
            }
            await appended.WaitAsync(token);
        }
    }
}

/// <summary>
/// What a person does in the browser while a recording runs, as the extension reports it. An entry
/// counts once (by its "id"), up to maxEvents; without captureValues an entry carrying a typed
/// value is left out.
/// </summary>
public sealed class RecordingBuffer
{
    private readonly object _gate = new();
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private bool _captureValues;
    private int _maxEvents;
    private int _count;

    public bool Active { get; private set; }

    public void Start(bool captureValues, int maxEvents)
    {
        lock (_gate)
        {
            _captureValues = captureValues;
            _maxEvents = maxEvents;
            _count = 0;
            _seen.Clear();
            Active = true;
        }
    }

    public void Stop()
    {
        lock (_gate) Active = false;
    }

    public bool Add(JsonElement entry)
    {
        lock (_gate)
        {
            if (!Active || _count >= _maxEvents || entry.ValueKind != JsonValueKind.Object) return false;
            if (!_captureValues && entry.TryGetProperty("value", out var value) && value.ValueKind != JsonValueKind.Null) return false;
            if (entry.TryGetProperty("id", out var id) && !_seen.Add(id.ToString())) return false;
            _count++;
            return true;
        }
    }
}
