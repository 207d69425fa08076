/*
 * Shapes the assignments reply: the accounts and nodes given to a device as two lists, where each
 * account also carries its own node record. Lists and the nested node start as empty instances, so
 * a reply that omits them still gives values a caller can read without null checks.
 */
using System.Text.Json.Serialization;

namespace TelsaVex.Client.Models;

public sealed class AssignmentResponse
{
    [JsonPropertyName("accounts")] public List<AccountAssignment> Accounts { get; set; } = [];
    [JsonPropertyName("nodes")] public List<NodeAssignment> Nodes { get; set; } = [];
}

public sealed class AccountAssignment
{
    /// <summary>
    /// Ids are unsigned, so a negative number in the JSON makes System.Text.Json throw instead of
    /// deserializing.
    /// </summary>
    [JsonPropertyName("id")] public uint Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("store_id")] public uint StoreId { get; set; }
    [JsonPropertyName("store_name")] public string StoreName { get; set; } = "";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("region")] public string Region { get; set; } = "";
    [JsonPropertyName("timezone")] public string Timezone { get; set; } = "";
    [JsonPropertyName("external_store_id")] public string ExternalStoreId { get; set; } = "";
    [JsonPropertyName("login_username_masked")] public string LoginUsernameMasked { get; set; } = "";
    /// <summary>
    /// AccountRow reads BlockedReason only when Launchable is false and no session is running,
    /// falling back to a generic text when the reason is blank.
    /// </summary>
    [JsonPropertyName("launchable")] public bool Launchable { get; set; }
    [JsonPropertyName("blocked_reason")] public string BlockedReason { get; set; } = "";
    /// <summary>
    /// An omitted node leaves an empty NodeAssignment, so AccountRow.ExitIp finds an empty Ip and
    /// shows the unassigned text instead of failing on null.
    /// </summary>
    [JsonPropertyName("node")] public NodeAssignment Node { get; set; } = new();
}

public sealed class NodeAssignment
{
    [JsonPropertyName("id")] public uint Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("ip")] public string Ip { get; set; } = "";
    [JsonPropertyName("region")] public string Region { get; set; } = "";
    [JsonPropertyName("protocol")] public string Protocol { get; set; } = "";
}
