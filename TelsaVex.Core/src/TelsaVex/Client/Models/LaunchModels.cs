/*
 * Shapes the launch reply that starts one browser session: the session id, the account, the store
 * with its launch URL, the proxy settings, the browser policy and an optional policy snapshot.
 * Each nested section starts as a new instance, so a reply that omits one still deserializes to
 * its defaults.
 */
using System.Text.Json.Serialization;

namespace TelsaVex.Client.Models;

public sealed class LaunchResponse
{
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("account")] public LaunchAccount Account { get; set; } = new();
    [JsonPropertyName("store")] public LaunchStore Store { get; set; } = new();
    [JsonPropertyName("proxy")] public ProxyConfiguration Proxy { get; set; } = new();
    [JsonPropertyName("browser_policy")] public BrowserPolicy BrowserPolicy { get; set; } = new();
    /// <summary>
    /// The only nullable section: it stays null when the reply omits policy_snapshot, while the
    /// other sections fall back to new instances.
    /// </summary>
    [JsonPropertyName("policy_snapshot")] public PolicySnapshot? PolicySnapshot { get; set; }
    // Client-side state of the running session, never on the wire.
    [JsonIgnore] public List<string> AllowedScriptSha256 { get; set; } = [];
    [JsonIgnore] public bool PolicyAcknowledged { get; set; }
    [JsonIgnore] public bool PolicyUpdating { get; set; }
}

public sealed class LaunchAccount
{
    [JsonPropertyName("id")] public uint Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("profile_version")] public uint ProfileVersion { get; set; }
}

public sealed class LaunchStore
{
    [JsonPropertyName("id")] public uint Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("region")] public string Region { get; set; } = "";
    [JsonPropertyName("timezone")] public string Timezone { get; set; } = "";
    [JsonPropertyName("external_store_id")] public string ExternalStoreId { get; set; } = "";
    [JsonPropertyName("launch_url")] public string LaunchUrl { get; set; } = "";
}

public sealed class ProxyConfiguration
{
    /// <summary>
    /// When the reply omits them, protocol, network and security default to vmess, tcp and auto,
    /// while address and uuid stay empty and port stays 0.
    /// </summary>
    [JsonPropertyName("protocol")] public string Protocol { get; set; } = "vmess";
    [JsonPropertyName("address")] public string Address { get; set; } = "";
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("uuid")] public string Uuid { get; set; } = "";
    [JsonPropertyName("network")] public string Network { get; set; } = "tcp";
    [JsonPropertyName("security")] public string Security { get; set; } = "auto";
}
