using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace EzBrowser.Proxy.Xray;

/// <summary>An Xray process with a SOCKS inbound on loopback and the outbounds it was given.</summary>
public sealed class XrayProxy : IAsyncDisposable
{
    private readonly Process process;
    private readonly string config;

    private XrayProxy(Process process, string config, int port)
    {
        this.process = process;
        this.config = config;
        LocalPort = port;
    }

    public int LocalPort { get; private set; }
    public bool IsRunning => !process.HasExited;

    public static async Task<XrayProxy> StartAsync(string executable, string config, object[] outbounds, CancellationToken token)
    {
        // Xray listens with SO_REUSEPORT, so a taken port would not fail: the port is one the system
        // just handed out as free.
        var port = EzBrowser.Core.Loopback.FreePort();
        var inbound = new { listen = "127.0.0.1", port, protocol = "socks", settings = new { udp = false, auth = "noauth" } };
        await File.WriteAllTextAsync(config, JsonSerializer.Serialize(new
        {
            log = new { loglevel = "warning" },
            inbounds = new[] { inbound },
            outbounds
        }), token);

        var process = new Process { StartInfo = new ProcessStartInfo(executable, ["-c", config])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        }, EnableRaisingEvents = true };
        var output = new StringBuilder();
        var listening = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        DataReceivedEventHandler read = (_, e) =>
        {
            if (e.Data is null) return;
            lock (output) output.AppendLine(e.Data);
            // Xray and v2ray both log "<name> <version> started" once the inbounds listen.
            if (e.Data.EndsWith(" started")) listening.TrySetResult();
        };
        process.OutputDataReceived += read;
        process.ErrorDataReceived += read;
        var proxy = new XrayProxy(process, config, port);
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var exited = process.WaitForExitAsync(token);
            var done = await Task.WhenAny(listening.Task, exited, Task.Delay(TimeSpan.FromSeconds(15), token));
            token.ThrowIfCancellationRequested();
            if (done != listening.Task)
            {
                // A finished WaitForExitAsync has also read all output, so the error carries all of it.
                string text;
                lock (output) text = output.ToString();
                throw new InvalidOperationException("代理运行时未能启动：" + text.Trim());
            }
            return proxy;
        }
        catch
        {
            await proxy.DisposeAsync();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        // A process that never started has nothing to stop.
        catch (InvalidOperationException) { }
        // The Process is left undisposed: a closed session's status still reads IsRunning (false).
        File.Delete(config);
    }
}
