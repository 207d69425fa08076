/*
 * Command-line entry point that runs one command: help, install-browser, list, launch or serve,
 * with serve used when no argument is given. For list, launch and serve, Ctrl+C and SIGTERM feed
 * one cancellation token, the API key comes from the environment or else from saved settings, and
 * the workspace connects before the command runs. list prints the manifest as JSON, launch opens a
 * session and waits for it, and serve starts the bridge and waits until cancelled. Exit code is 0
 * on success or cancellation and 1 with the message on any other error.
 */
using TelsaVex.Core;
using Microsoft.Playwright;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TelsaVex.StoreWorkspace.Cli;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            BrowserRuntime.Configure();
            var command = args.FirstOrDefault() ?? "serve";
            if (command == "install-browser")
                return Microsoft.Playwright.Program.Main(["install", "chromium", "--no-shell"]);
            if (command is "help" or "--help" or "-h")
            {
                Console.WriteLine("telsavex-bridge [list | launch <account-id> | serve [port] | install-browser]\n读取 TELSAVEX_API_KEY 或系统密钥环。launch 会保持运行，按 Ctrl+C 关闭会话。\nBridge 使用 agent-bridge.json 中的本机访问令牌。");
                return 0;
            }
            // Unknown commands are rejected before any key lookup or connection happens.
            if (command is not ("list" or "launch" or "serve")) throw new ArgumentException("未知命令。使用 --help 查看用法。");
            using var stop = new CancellationTokenSource();
            // Setting Cancel stops the runtime from killing the process, so the token unwinds the
            // waits and the using disposals still run.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            using var terminationRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Cancel(); });
            await using var workspace = new Workspace();
            SavedSettings? saved = null;
            var key = Environment.GetEnvironmentVariable("TELSAVEX_API_KEY");
            if (string.IsNullOrWhiteSpace(key))
            {
                saved = await SecureSettings.LoadAsync();
                key = saved?.ApiKey;
            }
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("请设置 TELSAVEX_API_KEY，或先在桌面工作舱保存连接设置。");
            // The saved proxy is applied only when the key came from saved settings, since saved
            // stays null when the environment variable is set.
            if (saved is not null) workspace.LocalProxy = saved.Proxy;
            await workspace.ConnectAsync(key, stop.Token);
            // Status text goes to stderr so stdout carries only the JSON output.
            workspace.StatusChanged += text => Console.Error.WriteLine(text);
            if (command == "list") Console.WriteLine(JsonSerializer.Serialize(workspace.Manifest()));
            else if (command == "launch")
            {
                // Needs exactly two arguments with an unsigned numeric id, for example "launch
                // 42".
                if (args.Length != 2 || !uint.TryParse(args[1], out var id)) throw new ArgumentException("用法：launch <account-id>");
                var session = await workspace.LaunchAsync(id, allowLogin: true, token: stop.Token);
                Console.WriteLine(JsonSerializer.Serialize(await session.StateAsync(stop.Token)));
                try { await session.Completion.WaitAsync(stop.Token); }
                catch (OperationCanceledException) { /* 运维者请求关闭会话。 */ }
            }
            else
            {
                // A missing or non-numeric port falls back to 18765, so "serve abc" listens on
                // 18765.
                var port = args.Length > 1 && int.TryParse(args[1], out var n) ? n : 18765;
                workspace.StartBridge(port);
                Console.Error.WriteLine($"Bridge: http://127.0.0.1:{workspace.BridgePort}\n令牌文件: {LocalState.BridgePath}");
                // Blocks until Ctrl+C or SIGTERM cancels the token.
                try { await Task.Delay(Timeout.Infinite, stop.Token); }
                catch (OperationCanceledException) { /* 正常取消。 */ }
            }
            return 0;
        }
        catch (OperationCanceledException)
        {
            // Cancellation at any other point, such as during connect, also counts as a normal
            // exit.
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
