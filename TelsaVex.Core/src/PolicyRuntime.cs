using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelsaVex.Client.Models;

namespace TelsaVex.Core;

/// <summary>The signed document of a policy snapshot: the session it is for and its browser policy.</summary>
public sealed class PolicyDocument
{
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("browser_policy")] public BrowserPolicy BrowserPolicy { get; set; } = new();
}

public static class PolicyRuntime
{
    /// <summary>
    /// The document must hash to the snapshot's SHA-256 and be issued for this launch's session;
    /// anything else is refused before it can change the browser's rules.
    /// </summary>
    public static PolicyDocument Validate(PolicySnapshot snapshot, LaunchResponse launch)
    {
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(snapshot.Document)));
        if (string.IsNullOrEmpty(snapshot.Id) || !digest.Equals(snapshot.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("policy_snapshot_digest_mismatch");
        PolicyDocument? document;
        try { document = JsonSerializer.Deserialize<PolicyDocument>(snapshot.Document); }
        catch (JsonException) { document = null; }
        if (document is null) throw new InvalidOperationException("policy_snapshot_invalid");
        if (document.SessionId != launch.SessionId) throw new InvalidOperationException("policy_snapshot_session_mismatch");
        return document;
    }

    public static void Install(LaunchResponse launch, PolicySnapshot snapshot, PolicyDocument document)
    {
        launch.PolicySnapshot = snapshot;
        launch.BrowserPolicy = document.BrowserPolicy;
    }
}
