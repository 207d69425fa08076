using System.Text.Json;
using System.Text.Json.Serialization;

namespace EzBrowser.Core;

public sealed class AgentNavigateRequest { }
public sealed class AgentEvaluateRequest { }
public sealed class AgentElementRequest { }
public sealed class AgentTypeRequest { }
public sealed class AgentWaitRequest { }
public sealed class AgentUploadRequest { }
public sealed class AgentSelectRequest { }
public sealed class AgentScrollRequest { }
public sealed class AgentScreenshotResponse { }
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
