/*
 * Drives a Chromium DevTools session over the stdio pipes of an already started process, where
 * each JSON message ends with a NUL byte. The constructor starts one background read loop.
 * SendAsync assigns an increasing id, parks a completion source in the pending map and writes the
 * request under a one-writer lock. The read loop completes that source when a reply with the same
 * id arrives and raises other messages as EventReceived. DisposeAsync stops the loop, and
 * outstanding waiters are then failed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace EzBrowser.Core;

public sealed record CdpCommandRecord(int Id, string Method, string? SessionId, string ParametersJson);

public sealed class CdpClient : ICdpTransport, IAsyncDisposable
{
    private readonly Process _process;
    private readonly Stream _input;
    private readonly Stream _output;
    private readonly SemaphoreSlim _write = new(1, 1);
    /// <summary>
    /// Waiters keyed by command id; an entry leaves when its reply arrives or when its SendAsync
    /// call finishes either way.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly Task _reader;
    private int _nextId;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Both lists are guarded by the _commandLog lock, and the properties hand out copies taken
    /// under that lock.
    /// </summary>
    private readonly List<string> _commandLog = [];
    private readonly List<CdpCommandRecord> _commandRecords = [];

    public IReadOnlyList<string> CommandLog { get { lock (_commandLog) return [.. _commandLog]; } }
    public IReadOnlyList<CdpCommandRecord> CommandRecords { get { lock (_commandLog) return [.. _commandRecords]; } }
    public event Action<string>? CommandSent;
    public event Action<JsonElement>? EventReceived;

    private CdpClient(Process process)
    {
        _process = process;
        _input = process.StandardInput.BaseStream;
        _output = process.StandardOutput.BaseStream;
        _reader = ReadLoopAsync();
    }

    public static async Task<CdpClient> ConnectAsync(Process process, CancellationToken token)
    {
        CdpClient client = new(process);
        // Only a client whose pipe has answered one command is returned; any other is disposed.
        try { await client.SendAsync("Browser.getVersion", cancellationToken: token); }
        catch { await client.DisposeAsync(); throw; }
        return client;
    }

    public async Task<JsonElement> SendAsync(string method, object? parameters = null,
        string? sessionId = null, CancellationToken cancellationToken = default, bool redact = false)
    {
        // Ids start at 1 and stay unique per client even when several callers send at once.
        int id = Interlocked.Increment(ref _nextId);
        TaskCompletionSource<JsonElement> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Dictionary<string, object?> request = new() { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new { } };
        if (sessionId is not null) request["sessionId"] = sessionId;
        // The trailing NUL frames the message; the read loop splits on the same byte.
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request) + '\0');
        await _write.WaitAsync(cancellationToken);
        // Registered before writing, so a reply arriving before the write returns still finds its
        // waiter, and only once the lock is held, so a wait cancelled for it leaves no waiter behind.
        _pending[id] = completion;
        try
        {
            await _input.WriteAsync(bytes, cancellationToken);
            await _input.FlushAsync(cancellationToken);
        }
        catch
        {
            _pending.TryRemove(id, out _);
            throw;
        }
        finally
        {
            _write.Release();
        }
        // Logged only after a successful write; with redact set, the record keeps the method but
        // replaces the parameters with a fixed marker.
        lock (_commandLog)
        {
            _commandLog.Add(method);
            _commandRecords.Add(new(id, method, sessionId,
                redact ? "{\"redacted\":true}" : JsonSerializer.Serialize(parameters ?? new { })));
        }
        CommandSent?.Invoke(method);
        using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        // The wait ends after 30 seconds, on caller cancellation or on dispose, whichever comes
        // first, and surfaces as a cancelled task.
        cancel.CancelAfter(TimeSpan.FromSeconds(30));
        using CancellationTokenRegistration registration = cancel.Token.Register(() => completion.TrySetCanceled(cancel.Token));
        try
        {
            return await completion.Task;
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task ReadLoopAsync()
    {
        byte[] buffer = new byte[64 * 1024];
        using MemoryStream message = new();
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                int read = await _output.ReadAsync(buffer, _stop.Token);
                if (read == 0) break;
                for (int i = 0; i < read; i++)
                    if (buffer[i] == 0)
                    {
                        // Consecutive NULs yield empty frames, which are skipped.
                        if (message.Length == 0) continue;
                        using JsonDocument document = JsonDocument.Parse(message.ToArray());
                        JsonElement root = document.RootElement.Clone();
                        message.SetLength(0);
                        // A message whose id matches no waiter, such as a reply arriving after its
                        // 30-second wait ended, is raised as an event.
                        if (root.TryGetProperty("id", out JsonElement idElement) &&
                            _pending.TryRemove(idElement.GetInt32(), out TaskCompletionSource<JsonElement>? waiter))
                        {
                            // An error reply becomes an InvalidOperationException carrying the
                            // error object's JSON; a reply without result yields a default
                            // JsonElement.
                            if (root.TryGetProperty("error", out JsonElement error))
                                waiter.TrySetException(new InvalidOperationException(error.ToString()));
                            else waiter.TrySetResult(root.TryGetProperty("result", out JsonElement result)
                                ? result.Clone() : default);
                        }
                        else EventReceived?.Invoke(root);
                    }
                    else message.WriteByte(buffer[i]);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception failure)
        {
            // A read or parse failure, including a non-integer id, ends the loop and fails every
            // waiter with that exception.
            foreach (TaskCompletionSource<JsonElement> waiter in _pending.Values)
                waiter.TrySetException(failure);
        }
        finally
        {
            // Also runs after end of stream or dispose; TrySetException leaves already-failed
            // waiters unchanged, so an earlier failure wins.
            foreach (TaskCompletionSource<JsonElement> waiter in _pending.Values)
                waiter.TrySetException(new EndOfStreamException("Chromium CDP pipe closed."));
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try { await _reader; } catch { }
        _input.Dispose(); _output.Dispose(); _write.Dispose(); _stop.Dispose();
    }
}
