/*
 * JSON wire shapes read and written with System.Text.Json, each property bound to a snake_case
 * field by its JsonPropertyName attribute; the non-nullable strings start as empty, so a field the
 * JSON omits reads as "" rather than null.
 */
using System.Text.Json.Serialization;

namespace TelsaVex.Client.Models;

public sealed class TokenResponse
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    /// <summary>
    /// A reply without expires_at leaves this at default(DateTimeOffset), not at the current time.
    /// </summary>
    [JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class ApiError
{
    [JsonPropertyName("error")] public string? Error { get; set; }
}

public sealed class ClientUpdateInfo
{
    [JsonPropertyName("latest_version")] public string LatestVersion { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

/// <summary>The optional SOCKS5 proxy in front of the store node; the window's defaults.</summary>
public sealed class LocalSocks5ProxySettings
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("host")] public string Host { get; set; } = "127.0.0.1";
    [JsonPropertyName("port")] public int Port { get; set; } = 7890;
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("password")] public string Password { get; set; } = "";
}
