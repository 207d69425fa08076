namespace EzBrowser.Core;

/// <summary>An agent request refused with an HTTP status and a machine-readable code.</summary>
public class AgentBridgeException(int status, string code, string? message = null) : Exception(message ?? code)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>The request does not fit who owns the session now (answered as 409).</summary>
public sealed class HandoffConflictException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
