using System.Net;
using System.Net.Sockets;

namespace EzBrowser.Core;

internal static class Loopback
{
    /// <summary>A loopback port the system just handed out as free.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }
}
