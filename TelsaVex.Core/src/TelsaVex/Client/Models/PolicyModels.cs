using System.Text.Json.Serialization;

namespace TelsaVex.Client.Models;

public sealed class BrowserPolicy
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("accept_language")] public string? AcceptLanguage { get; set; }
    [JsonPropertyName("blocked_url_fragments")] public List<string> BlockedUrlFragments { get; set; } = [];
    [JsonPropertyName("allowed_navigation_hosts")] public List<string> AllowedNavigationHosts { get; set; } = [];
    [JsonPropertyName("auth_navigation_rules")] public List<AuthNavigationRule> AuthNavigationRules { get; set; } = [];
    [JsonPropertyName("state_hosts")] public List<string> StateHosts { get; set; } = [];
    [JsonPropertyName("session_cookie_names")] public List<string> SessionCookieNames { get; set; } = [];
}

/// <summary>A sign-in host the store sends the browser to, limited to its paths.</summary>
public sealed class AuthNavigationRule
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("path_prefixes")] public List<string> PathPrefixes { get; set; } = [];
}

/// <summary>
/// A signed policy release for one session. Document is the exact JSON text that Sha256 covers; it
/// holds the session id and the browser policy (PolicyRuntime reads it).
/// </summary>
public sealed class PolicySnapshot
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("release_id")] public string ReleaseId { get; set; } = "";
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
    [JsonPropertyName("document")] public string Document { get; set; } = "";
}

public sealed class PolicyHeartbeat
{
    [JsonPropertyName("desired_snapshot_id")] public string DesiredSnapshotId { get; set; } = "";
    [JsonPropertyName("applied_snapshot_id")] public string AppliedSnapshotId { get; set; } = "";
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
}

/// <summary>A batch of blocked navigations, counted per host, reason and rule.</summary>
public sealed class NavigationBlockReport
{
    [JsonPropertyName("policy_version")] public string PolicyVersion { get; set; } = "";
    [JsonPropertyName("snapshot_id")] public string SnapshotId { get; set; } = "";
    [JsonPropertyName("blocks")] public List<NavigationBlockEntry> Blocks { get; set; } = [];
}

public sealed class NavigationBlockEntry
{
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    [JsonPropertyName("rule_id")] public string RuleId { get; set; } = "";
    [JsonPropertyName("count")] public int Count { get; set; }
}
