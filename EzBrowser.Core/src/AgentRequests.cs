using System.Text.Json;
using System.Text.Json.Serialization;

namespace EzBrowser.Core;

public sealed class AgentNavigateRequest
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public sealed class AgentEvaluateRequest
{
    /// <summary>Runs only when its UTF-8 SHA-256 is in the session's allowed list.</summary>
    [JsonPropertyName("script")] public string Script { get; set; } = "";
}

// Element requests name the element by CSS selector or by a ref from the latest snapshot; ref wins.
public sealed class AgentElementRequest
{
    [JsonPropertyName("selector")] public string? Selector { get; set; }
    [JsonPropertyName("ref")] public string? Ref { get; set; }
    /// <summary>Clicks with the middle button, so a link opens in a new tab.</summary>
    [JsonPropertyName("new_tab")] public bool NewTab { get; set; }
}

public sealed class AgentTypeRequest
{
    [JsonPropertyName("selector")] public string? Selector { get; set; }
    [JsonPropertyName("ref")] public string? Ref { get; set; }
    [JsonPropertyName("text")] public string Text { get; set; } = "";
}

/// <summary>Waits for the text on the page, else a URL containing url, else the element.</summary>
public sealed class AgentWaitRequest
{
    [JsonPropertyName("selector")] public string? Selector { get; set; }
    [JsonPropertyName("ref")] public string? Ref { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("timeout_ms")] public int TimeoutMs { get; set; } = 10000;
}

public sealed class AgentUploadRequest
{
    [JsonPropertyName("selector")] public string? Selector { get; set; }
    [JsonPropertyName("ref")] public string? Ref { get; set; }
    /// <summary>Paths under the session's upload directory; a relative path is taken from there.</summary>
    [JsonPropertyName("files")] public List<string> Files { get; set; } = [];
}

public sealed class AgentSelectRequest
{
    [JsonPropertyName("selector")] public string? Selector { get; set; }
    [JsonPropertyName("ref")] public string? Ref { get; set; }
    [JsonPropertyName("value")] public string Value { get; set; } = "";
}

/// <summary>Scrolls the element into view, or without one the page by x and y pixels.</summary>
public sealed class AgentScrollRequest
{
    [JsonPropertyName("selector")] public string? Selector { get; set; }
    [JsonPropertyName("ref")] public string? Ref { get; set; }
    [JsonPropertyName("x")] public int X { get; set; }
    [JsonPropertyName("y")] public int Y { get; set; }
}

public sealed class AgentScreenshotResponse
{
    [JsonPropertyName("session_id")] public string SessionId { get; init; } = "";
    [JsonPropertyName("mime_type")] public string MimeType { get; init; } = "image/png";
    /// <summary>The PNG bytes (base64 in JSON).</summary>
    [JsonPropertyName("data")] public byte[] Data { get; init; } = [];
}
public sealed class AgentStorageExportRequest { }

public sealed class AgentStorageImportRequest
{
    [JsonPropertyName("state")] public BrowserStateSnapshot State { get; set; } = new();
}

public sealed class AgentHandoffRequest
{
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    [JsonPropertyName("mode")] public string Mode { get; set; } = "local";
    [JsonPropertyName("ttl_seconds")] public int TtlSeconds { get; set; } = 300;
}

public sealed class AgentResumeRequest
{
    [JsonPropertyName("handoff_id")] public string HandoffId { get; set; } = "";
}

public sealed class AgentInputRequest
{
    [JsonPropertyName("handoff_id")] public string HandoffId { get; set; } = "";
    [JsonPropertyName("events")] public List<JsonElement> Events { get; set; } = [];
}

public sealed class AgentRecordingStartRequest
{
    [JsonPropertyName("capture_values")] public bool CaptureValues { get; set; }
    [JsonPropertyName("frames")] public string Frames { get; set; } = "top";
    [JsonPropertyName("max_events")] public int MaxEvents { get; set; } = 500;
}
