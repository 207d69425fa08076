/*
 * Starts a local Xray proxy for one session and wraps it. StartAsync ensures Xray is installed,
 * deletes session configurations left behind by older runs, builds the outbound list, and passes
 * it with a per-session configuration path to XrayProxy.StartAsync. The returned object exposes
 * the local port and running state. Disposing it forwards to the runtime, so callers must dispose
 * it to stop the proxy.
 */
using System.Text.Json;
using EzBrowser.Proxy.Xray;
using TelsaVex.Client.Models;

namespace TelsaVex.Core;

public sealed class ProxyProcess : IAsyncDisposable
{
    private readonly XrayProxy runtime;

    private ProxyProcess(XrayProxy runtime)
    {
        this.runtime = runtime;
    }

    public int LocalPort => runtime.LocalPort;
    public bool IsRunning => runtime.IsRunning;

    public static async Task<ProxyProcess> StartAsync(
        ProxyConfiguration proxy,
        string sessionId,
        LocalSocks5ProxySettings? localSocks5 = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default
    )
    {
        var xray = await XrayProvisioner.EnsureInstalledAsync(progress, cancellationToken);
        // Sessions share one per-user folder under local application data, so concurrent processes
        // see each other's files.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelsaVex", "runtime", "sessions");
        // The existence check is needed because Directory.EnumerateFiles throws when the folder is
        // missing, which it is on a first run.
        if (Directory.Exists(directory)) CleanupAbandonedConfigurations(directory);
        var outbounds = BuildOutbounds(proxy, localSocks5);
        // The session's own ses_*.json in that directory, so the cleanup above covers a left-over one.
        var instance = await XrayProxy.StartAsync(xray, Path.Combine(LocalState.PrivateDirectory(directory), sessionId + ".json"), outbounds, cancellationToken);
        return new ProxyProcess(instance);
    }

    /// <summary>
    /// Returns one outbound (the vmess node) or two (the node plus a SOCKS5 hop). The node is a
    /// dictionary rather than an anonymous object so the proxySettings key can be added after it is
    /// built.
    /// </summary>
    internal static object[] BuildOutbounds(ProxyConfiguration proxy, LocalSocks5ProxySettings? local)
    {
        var storeNode = new Dictionary<string, object?>
        {
            ["tag"] = "store-node",
            ["protocol"] = "vmess",
            ["settings"] = new
            {
                vnext = new[]
                {
                    new
                    {
                        address = proxy.Address,
                        port = proxy.Port,
                        users = new[] { new { id = proxy.Uuid, alterId = 0, security = proxy.Security } }
                    }
                }
            },
            ["streamSettings"] = new { network = proxy.Network }
        };
        // Comparing with true sends both a null settings object and Enabled == false down this
        // path, so the node connects directly.
        if (local?.Enabled != true) return [storeNode];
        var settings = new Dictionary<string, object?>
        {
            ["servers"] = new[]
            {
                new
                {
                    address = local.Host,
                    port = local.Port,
                    users = string.IsNullOrWhiteSpace(local.Username) ? null : new[] { new { user = local.Username, pass = local.Password } }
                }
            }
        };
        // This points the node at the outbound tagged local-socks5, so the two tag strings must
        // stay identical.
        storeNode["proxySettings"] = new { tag = "local-socks5" };
        return [storeNode, new { tag = "local-socks5", protocol = "socks", settings }];
    }

    /// <summary>
    /// Deletes ses_*.json files last written more than two hours ago. For example, a file written
    /// three hours ago is removed and one written one hour ago is kept. Each file's errors are
    /// swallowed so one locked or vanished file does not stop the loop or the start.
    /// </summary>
    private static void CleanupAbandonedConfigurations(string directory)
    {
        // Another TelsaVex process may still be using these. Delete only
        // configurations that have clearly been abandoned by older sessions.
        foreach (var file in Directory.EnumerateFiles(directory, "ses_*.json"))
        {
            try { if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddHours(-2)) File.Delete(file); }
            catch { }
        }
    }

    public ValueTask DisposeAsync() => runtime.DisposeAsync();
}
