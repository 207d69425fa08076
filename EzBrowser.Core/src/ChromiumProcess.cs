using System.Diagnostics;
using System.Text.Json;

namespace EzBrowser.Core;

/// <summary>A Chromium child process spoken to over the DevTools pipe.</summary>
public sealed class ChromiumProcess : IAsyncDisposable
{
    private ChromiumProcess(Process process, CdpClient cdp) { Process = process; Cdp = cdp; }

    public Process Process { get; }
    public CdpClient Cdp { get; }
    public bool Killed { get; private set; }

    public static async Task<ChromiumProcess> StartAsync(string executable, string profile, string extension, string proxy,
        string language, string timezone, bool darkMode, CancellationToken token, bool ignoreCertificateErrors = false,
        string? startupUrl = null)
    {
        // --remote-debugging-pipe speaks on fds 3 and 4. The shell moves the child's stdin and stdout
        // there, where CdpClient reads and writes, and Chromium's own output goes to stderr.
        ProcessStartInfo start = new("sh")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        List<string> arguments =
        [
            "-c", "exec \"$0\" \"$@\" 3<&0 4>&1 1>&2 0</dev/null", executable,
            "--remote-debugging-pipe", $"--user-data-dir={Path.GetFullPath(profile)}",
            $"--load-extension={Path.GetFullPath(extension)}",
            // --lang is ignored on Linux, so the language also goes out as Accept-Language.
            $"--lang={language}", $"--accept-lang={language}",
            // Without these Chromium keeps calling Google hosts, through the store's proxy.
            "--disable-background-networking", "--disable-component-update", "--disable-sync",
            "--no-first-run", "--no-default-browser-check"
        ];
        if (proxy.Length > 0) arguments.Add($"--proxy-server={proxy}");
        if (darkMode) arguments.Add("--force-dark-mode");
        if (ignoreCertificateErrors) arguments.Add("--ignore-certificate-errors");
        // As root Chromium refuses to start with its sandbox.
        if (Environment.UserName == "root") arguments.Add("--no-sandbox");
        if (startupUrl is not null) arguments.Add(startupUrl);
        arguments.ForEach(start.ArgumentList.Add);
        if (timezone.Length > 0) start.Environment["TZ"] = timezone;

        Process process = Process.Start(start)!;
        // Stderr is drained so Chromium never blocks on it; its last lines explain a failed start.
        Queue<string> errors = new();
        process.ErrorDataReceived += (_, line) =>
        {
            if (line.Data is null) return;
            lock (errors) { errors.Enqueue(line.Data); if (errors.Count > 20) errors.Dequeue(); }
        };
        process.BeginErrorReadLine();
        try
        {
            Task<CdpClient> connect = CdpClient.ConnectAsync(process, token);
            // A Chromium that dies at start may leave the first command unanswered, so its exit also ends the wait.
            Task exited = process.WaitForExitAsync(token);
            await Task.WhenAny(connect, exited);
            if (connect.IsCompletedSuccessfully) return new ChromiumProcess(process, connect.Result);
            token.ThrowIfCancellationRequested();
            // The pipe closes a moment before the exit is seen.
            await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(2), token));
            if (!process.HasExited) await connect;
            string tail;
            lock (errors) tail = string.Join('\n', errors);
            throw new InvalidOperationException($"Chromium 启动后立即退出（退出码 {process.ExitCode}）：\n{tail}");
        }
        catch
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.Dispose();
            throw;
        }
    }

    /// <summary>Open page tabs; extension workers and other targets are not counted.</summary>
    public async Task<int> PageCountAsync(CancellationToken token = default)
    {
        JsonElement targets = await Cdp.SendAsync("Target.getTargets", cancellationToken: token);
        return targets.GetProperty("targetInfos").EnumerateArray().Count(target => target.GetProperty("type").GetString() == "page");
    }

    public async ValueTask DisposeAsync()
    {
        // Browser.close lets Chromium save the profile; one that has not exited within 5 s is killed.
        using CancellationTokenSource wait = new(TimeSpan.FromSeconds(5));
        try
        {
            if (!Process.HasExited) await Cdp.SendAsync("Browser.close", cancellationToken: wait.Token);
        }
        catch (Exception) { }
        try
        {
            await Process.WaitForExitAsync(wait.Token);
        }
        catch (OperationCanceledException)
        {
            Process.Kill(entireProcessTree: true);
            Killed = true;
            await Process.WaitForExitAsync();
        }
        await Cdp.DisposeAsync();
        Process.Dispose();
    }
}
