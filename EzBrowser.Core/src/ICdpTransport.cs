using System.Text.Json;

namespace EzBrowser.Core;

/// <summary>A DevTools protocol connection: commands with replies, events, and the log of what was sent.</summary>
public interface ICdpTransport
{
    IReadOnlyList<string> CommandLog { get; }
    IReadOnlyList<CdpCommandRecord> CommandRecords { get; }
    event Action<string>? CommandSent;
    event Action<JsonElement>? EventReceived;
    Task<JsonElement> SendAsync(string method, object? parameters = null, string? sessionId = null,
        CancellationToken cancellationToken = default, bool redact = false);
}
