using System.Text.Json;

namespace EzBrowser.Core;

public sealed record SessionEvent(long Seq, DateTimeOffset Ts, string Type, object? Data);

/// <summary>A session's ordered, bounded event log.</summary>
public sealed class SessionEvents
{
    public SessionEvent Append(string type, object? data) => throw new NotImplementedException();
    public IReadOnlyList<SessionEvent> Since(long after) => throw new NotImplementedException();
    public Task<IReadOnlyList<SessionEvent>> WaitSinceAsync(long after, CancellationToken token) => throw new NotImplementedException();
}

/// <summary>What a person does in the browser while a recording runs.</summary>
public sealed class RecordingBuffer
{
    public bool Active => throw new NotImplementedException();
    public void Start(bool captureValues, int maxEvents) => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public bool Add(JsonElement entry) => throw new NotImplementedException();
}
