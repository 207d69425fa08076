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
    public static PolicyDocument Validate(PolicySnapshot snapshot, LaunchResponse launch) => throw new NotImplementedException();
    public static void Install(LaunchResponse launch, PolicySnapshot snapshot, PolicyDocument document) => throw new NotImplementedException();
}
