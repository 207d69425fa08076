using EzBrowser.Core;
using TelsaVex.Client.Models;

namespace TelsaVex.Core;

public static class AgentLaunch
{
    public static AgentSessionOptions Options(LaunchResponse launch) => throw new NotImplementedException();
    public static string UploadDirectory(LaunchResponse launch) => throw new NotImplementedException();
}
