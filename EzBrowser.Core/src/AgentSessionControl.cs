/*
 * Builds the wire body for an agent session. Response first checks that the state is well formed.
 * It then copies any provider-supplied extension fields and writes the fixed session fields after
 * them, with owner and handoff taken from one ownership snapshot. Provider fields may not use a
 * reserved name, so the fixed fields always come from this state.
 */
using System.Text.Json;

namespace EzBrowser.Core;

public sealed class AgentSessionOptions
{
    public required string SessionId { get; init; }
    public required Func<string, string> CheckNavigation { get; init; }
    public Func<IReadOnlyList<string>> AllowedScriptSha256 { get; init; } = () => [];
    public IReadOnlyList<string> UploadRoots { get; init; } = [];
}

public sealed class AgentSessionState
{
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Matched case-insensitively, so a provider field named "Status" or "URL" is rejected as well.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "session_id", "status", "ready", "url", "current_url", "title", "tab_count",
        "owner", "handoff", "blocked", "evaluate_audit"
    };

    public required string SessionId { get; init; }
    public required string Status { get; init; }
    public string Url { get; init; } = "";
    public string Title { get; init; } = "";
    public int TabCount { get; init; }
    public int BlockedCount { get; init; }
    public string BlockedReason { get; init; } = "";
    public IEnumerable<string> EvaluateAudit { get; init; } = [];

    public object Response(SessionOwnership ownership, object? providerFields = null,
        bool includeLegacyUrl = false)
    {
        // A blank id, any status outside the five listed values, or a negative count rejects the
        // whole response instead of emitting a partial body.
        if (string.IsNullOrWhiteSpace(SessionId) ||
            Status is not ("starting" or "active" or "failed" or "closing" or "closed") ||
            TabCount < 0 || BlockedCount < 0)
            throw new InvalidOperationException("session_state_invalid");
        Dictionary<string, object?> body = new(StringComparer.Ordinal);
        if (providerFields is not null)
        {
            // Serialized with web defaults, so a C# property Foo arrives as foo and is checked
            // under that name; an anonymous object passes, an array or string does not.
            JsonElement extension = JsonSerializer.SerializeToElement(providerFields, Wire);
            if (extension.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("session_provider_fields_invalid");
            // Deterministic provider state cannot masquerade as wire truth.
            foreach (JsonProperty property in extension.EnumerateObject())
            {
                if (Reserved.Contains(property.Name))
                    throw new InvalidOperationException("session_provider_field_conflict");
                body.Add(property.Name, property.Value.Clone());
            }
        }
        (string owner, HandoffState handoff) = ownership.Snapshot();
        body["session_id"] = SessionId;
        body["status"] = Status;
        // ready is derived, not stored: true only for "active", so "starting" reports false.
        body["ready"] = Status == "active";
        body["url"] = Url;
        if (includeLegacyUrl) body["current_url"] = Url;
        body["title"] = Title;
        body["tab_count"] = TabCount;
        body["owner"] = owner;
        body["handoff"] = handoff;
        body["blocked"] = new { count = BlockedCount, reason = BlockedReason };
        // Only the 50 newest audit entries are sent; with 120 entries, entries 71 through 120
        // appear, oldest first.
        body["evaluate_audit"] = EvaluateAudit.TakeLast(50).ToArray();
        return body;
    }
}
