/*
 * Gives each test a v2ray node built from stubs/vmess-node/config.json with both inbounds moved to
 * free ports, plus a loopback HTTP site. ProxyProcess, XrayProxy and EgressVerifier are then
 * checked against these. The node's stdout is collected into a locked log that tests search to see
 * which connections it accepted. InitializeAsync starts the site first, then writes the rewritten
 * config before starting v2ray; DisposeAsync kills the node, stops the site and deletes the
 * config.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using EzBrowser.Core;
using TelsaVex.Client.Models;
using TelsaVex.Core;
using Xunit;

namespace TelsaVex.Tests;

/// <summary>
/// Runs the VMess node stand-in (stubs/vmess-node, on free ports, its socks inbound as the front proxy) and a
/// loopback site that answers the caller's address.
/// </summary>
public sealed class ProxyRuntimeTests : IAsyncLifetime
{
    private const string Uuid = "6f1c2a4e-3b5d-4e7f-9a1b-2c3d4e5f6a7b";
    /// <summary>
    /// Port 0 lets the OS choose a port, and SitePort reads it back after Start.
    /// </summary>
    private readonly TcpListener site = new(IPAddress.Loopback, 0);
    private readonly StringBuilder log = new();
    private readonly string nodeConfig = Path.GetTempFileName();
    /// <summary>
    /// Each port comes from binding and then releasing a loopback listener.
    /// </summary>
    private readonly int vmessPort = FreePort(), socksPort = FreePort();
    private Process node = null!;

    private int SitePort => ((IPEndPoint)site.LocalEndpoint).Port;
    /// <summary>
    /// Output events arrive on another thread, so appends and reads share the lock on log.
    /// </summary>
    private string Log { get { lock (log) return log.ToString(); } }

    public async Task InitializeAsync()
    {
        site.Start();
        // Until the listener stops, every connection gets one read of up to 4096 bytes, treated as
        // the whole request. The reply body is the peer's IP, so a proxied request shows the
        // address the last hop connected from.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await site.AcceptTcpClientAsync();
                var stream = client.GetStream();
                await stream.ReadAsync(new byte[4096]);
                var body = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            }
        });
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "stubs", "vmess-node", "config.json")))!;
        config["inbounds"]![0]!["port"] = vmessPort;
        config["inbounds"]![1]!["port"] = socksPort;
        File.WriteAllText(nodeConfig, config.ToJsonString());
        node = Process.Start(new ProcessStartInfo("v2ray", ["-c", nodeConfig]) { RedirectStandardOutput = true })!;
        node.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        node.BeginOutputReadLine();
        // Waits up to 100 × 50 ms for v2ray to log " started". The tests go on after that time
        // even if the text never appears.
        for (var i = 0; i < 100 && !Log.Contains(" started"); i++) await Task.Delay(50);
    }

    public async Task DisposeAsync()
    {
        node.Kill();
        await node.WaitForExitAsync();
        site.Stop();
        File.Delete(nodeConfig);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ProxyProcessCarriesStoreRequestsThroughTheNodeAndLeavesNothing(bool front)
    {
        // A random session id lets Running match only this run's processes by command line.
        var session = "ses_test_" + Guid.NewGuid().ToString("N");
        var proxy = await ProxyProcess.StartAsync(new ProxyConfiguration { Address = "127.0.0.1", Port = vmessPort, Uuid = Uuid },
            session, new LocalSocks5ProxySettings { Enabled = front, Port = socksPort });
        try
        {
            Assert.True(Running(session));
            // Every hop here is on loopback, so the site must report 127.0.0.1.
            Assert.Equal("127.0.0.1", await Get(proxy.LocalPort, $"http://seller.shop-a.test:{SitePort}/"));
        }
        finally
        {
            await proxy.DisposeAsync();
        }
        // After dispose, no process may carry the session id and the session's runtime JSON under
        // LocalState.Root must be gone.
        Assert.False(Running(session) || proxy.IsRunning);
        Assert.False(File.Exists(Path.Combine(LocalState.Root, "runtime", "sessions", session + ".json")));
        // The front proxy's access log shows it dialing the node only when it is enabled.
        Assert.Equal(front, Log.Contains($"accepted tcp:127.0.0.1:{vmessPort}"));
    }

    [Fact]
    public async Task XrayThatExitsFailsWithItsOutputAndLeavesNoConfig()
    {
        var config = Path.Combine(Path.GetTempPath(), "ses_test_" + Guid.NewGuid().ToString("N") + ".json");
        // An outbound with an unknown protocol makes xray exit at startup. The exception must
        // include xray's output, and the config file must not remain.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => EzBrowser.Proxy.Xray.XrayProxy.StartAsync(
            Path.Combine(AppContext.BaseDirectory, "runtime", "xray", "xray"), config, [new { protocol = "nope" }], default));
        Assert.Contains("unknown config id: nope", error.Message);
        Assert.False(File.Exists(config));
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("localhost", true)]
    [InlineData("192.0.2.1", false)]
    public async Task EgressProofHoldsOnlyWhenTheExitIsTheNodeAddress(string nodeAddress, bool holds)
    {
        var probe = $"http://ip.echo.test:{SitePort}/";
        // Sets the probe URL in this environment variable so that it points at the loopback site.
        // The variable stays set for the rest of the test process.
        Environment.SetEnvironmentVariable("TELSAVEX_EGRESS_PROBE_URL", probe);
        using var verifier = new EgressVerifier(socksPort, nodeAddress);
        if (!holds)
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => verifier.VerifyAsync());
            return;
        }
        var proof = await verifier.VerifyAsync();
        var exit = Convert.ToHexStringLower(SHA256.HashData("127.0.0.1"u8));
        Assert.Equal((exit, exit, exit, probe), (proof.ExpectedIpSha256, proof.ObservedIpSha256, verifier.ExpectedHash, proof.Probe));
        Assert.True(proof.ExpiresAt > proof.CheckedAt);
    }

    private static async Task<string> Get(int port, string url)
    {
        // The SOCKS5 proxy is set on SocketsHttpHandler, so the request goes through the given
        // local port.
        using var http = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{port}") });
        return await http.GetStringAsync(url);
    }

    /// <summary>
    /// Same /proc cmdline scan as in LaunchTests, but only I/O and permission errors count as no
    /// match.
    /// </summary>
    private static bool Running(string session) => Directory.EnumerateDirectories("/proc").Any(d =>
    {
        try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(session); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    });

    /// <summary>
    /// Binding to port 0 lets the OS choose. The port is read, then the listener is stopped so the
    /// caller can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
