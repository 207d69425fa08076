using System.Text.Json.Serialization;

namespace EzBrowser.Core;

/// <summary>Cookies and localStorage of a store's allowed hosts; the wire form of the team login state.</summary>
public sealed class BrowserStateSnapshot
{
    [JsonPropertyName("cookies")] public List<BrowserStateCookie> Cookies { get; set; } = [];
    [JsonPropertyName("local_storage")] public List<BrowserStateOrigin> LocalStorage { get; set; } = [];
}

public sealed class BrowserStateCookie
{
    /// <summary>Identity of a cookie in a jar: domain, path and name.</summary>
    [JsonIgnore] public string Key => Domain.ToLowerInvariant() + "|" + Path + "|" + Name;
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("value")] public string Value { get; set; } = "";
    [JsonPropertyName("domain")] public string Domain { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "/";
    /// <summary>Unix seconds; -1 for a session cookie.</summary>
    [JsonPropertyName("expires")] public double Expires { get; set; } = -1;
    [JsonPropertyName("http_only")] public bool HttpOnly { get; set; }
    [JsonPropertyName("secure")] public bool Secure { get; set; }
    [JsonPropertyName("same_site")] public string SameSite { get; set; } = "";
}

public sealed class BrowserStateOrigin
{
    [JsonPropertyName("origin")] public string Origin { get; set; } = "";
    [JsonPropertyName("items")] public Dictionary<string, string> Items { get; set; } = new(StringComparer.Ordinal);
}
