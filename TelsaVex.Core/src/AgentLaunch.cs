using EzBrowser.Core;
using TelsaVex.Client.Models;

namespace TelsaVex.Core;

public static class AgentLaunch
{
    /// <summary>The agent's limits for one launch; CheckNavigation answers "" or the reason a URL is refused.</summary>
    public static AgentSessionOptions Options(LaunchResponse launch) => new()
    {
        SessionId = launch.SessionId,
        CheckNavigation = url => BrowserGuard.Refusal(url, launch),
        AllowedScriptSha256 = () => launch.AllowedScriptSha256,
        UploadRoots = [UploadDirectory(launch)]
    };

    /// <summary>The only folder an agent may upload files from, one per session.</summary>
    public static string UploadDirectory(LaunchResponse launch) =>
        LocalState.PrivateDirectory(Path.Combine(LocalState.Root, "uploads", launch.SessionId));
}
