/*
 * Drives the workspace's agent bridge over real HTTP and WebSocket connections on the loopback
 * address, the way an outside agent would. BridgeAsync connects a Workspace to the API fixture and
 * starts the bridge on port 0. It then builds an HttpClient from the port and token it reads back
 * from the bridge file. SendAsync issues a GET when no body is given and a POST otherwise, and
 * returns the status code with the parsed JSON answer. Each test owns its workspace through await
 * using, so the bridge and its sessions are disposed when the test ends, and the shared workspace
 * collection keeps these tests from running in parallel with the other classes in it.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TelsaVex.Client.Services;
using TelsaVex.Core;

namespace TelsaVex.Tests;

[Collection("workspace")]
public sealed class AgentBridgeTests : IClassFixture<ApiStandIn>
{
    /// <summary>A connected workspace with its bridge on a free port, reached as an agent would: port and token from agent-bridge.json.</summary>
    private static async Task<(Workspace, HttpClient)> BridgeAsync()
    {
        var workspace = new Workspace();
        await workspace.ConnectAsync(ApiStandIn.Key);
        // Passing 0 means the port cannot be known up front, so the address and token are taken
        // from the file at LocalState.BridgePath, which is read only after StartBridge returns.
        workspace.StartBridge(0);
        var file = JsonDocument.Parse(File.ReadAllText(LocalState.BridgePath)).RootElement;
        // The base address ends in /v1/ so relative routes such as manifest resolve to
        // /v1/manifest; a route with a leading slash would drop the /v1 prefix.
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{file.GetProperty("port")}/v1/") };
        http.DefaultRequestHeaders.Authorization = new("Bearer", file.GetProperty("token").GetString());
        return (workspace, http);
    }

    private static async Task<(int, JsonElement)> SendAsync(HttpClient http, string route, string? body = null)
    {
        // A null body selects GET; an empty string still sends a POST with an empty JSON-typed
        // body, which the close and launch calls below use.
        using var response = body is null ? await http.GetAsync(route)
            : await http.PostAsync(route, new StringContent(body, Encoding.UTF8, "application/json"));
        // Every answer, success or error, is parsed as JSON, so a body that is not JSON makes
        // JsonDocument.Parse throw and fails the test.
        return ((int)response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    [Fact]
    public async Task AgentLaunchesReadsAndClosesASessionOverHttp()
    {
        var (workspace, http) = await BridgeAsync();
        await using var _ = workspace;
        var (status, manifest) = await SendAsync(http, "manifest");
        // The manifest must report the same port the workspace bound, tying the bridge file, the
        // manifest and the live listener together.
        Assert.Equal((200, workspace.BridgePort), (status, manifest.GetProperty("bridge").GetProperty("port").GetInt32()));
        var launchPath = manifest.GetProperty("accounts")[0].GetProperty("launch_path").GetString()!;
        // Slicing off the first four characters turns a launch_path that begins with /v1/ into a
        // route relative to the /v1/ base address, for example /v1/accounts/101/launch becomes
        // accounts/101/launch.
        var (launched, state) = await SendAsync(http, launchPath[4..], "{\"allow_login\":true}");
        Assert.Equal((200, "active"), (launched, state.GetProperty("status").GetString()));
        var id = state.GetProperty("session_id").GetString();
        // A session started through the bridge is recorded as owned by the agent.
        Assert.Equal("agent", (await SendAsync(http, $"sessions/{id}")).Item2.GetProperty("owner").GetString());
        // A second launch of the same account while its first session is still open is refused
        // with 409.
        Assert.Equal(409, (await SendAsync(http, launchPath[4..], "{}")).Item1);
        // Closing must answer 200 and also remove the session from the workspace; both are checked
        // in one tuple.
        Assert.Equal((200, true), ((await SendAsync(http, $"sessions/{id}/close", "")).Item1, workspace.Sessions.Count == 0));
    }

    [Theory]
    [InlineData("Bearer wrong", 401)]
    [InlineData("Bearer TOKEN", 200)]
    public async Task EveryRequestNeedsTheBearerToken(string header, int expected)
    {
        var (workspace, http) = await BridgeAsync();
        await using var _ = workspace;
        var token = http.DefaultRequestHeaders.Authorization!.Parameter!;
        // The typed header is removed first so the raw value added next is the only Authorization
        // header; TryAddWithoutValidation sends the value exactly as given.
        http.DefaultRequestHeaders.Remove("Authorization");
        http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", header.Replace("TOKEN", token));
        Assert.Equal(expected, (await SendAsync(http, "manifest")).Item1);
    }

    [Theory]
    [InlineData("sessions/nope", null, 404, "not_found")]
    [InlineData("sessions/nope/events", null, 404, "not_found")]
    [InlineData("sessions/nope/events?after=-1", null, 400, "bad_request")]
    [InlineData("accounts/101/launch", "{\"allow_login\":", 400, "bad_request")]
    [InlineData("nothing/here", null, 404, "not_found")]
    [InlineData("accounts/103/launch", "{}", 500, "internal_error")]
    public async Task FailuresAnswerWithStatusAndCode(string route, string? body, int status, string code)
    {
        var (workspace, http) = await BridgeAsync();
        await using var _ = workspace;
        // The log's size before the call is the baseline; a missing log counts as zero bytes so
        // the comparison below also works when nothing has been logged yet.
        var logged = File.Exists(ClientLog.Path) ? new FileInfo(ClientLog.Path).Length : 0;
        var (answered, error) = await SendAsync(http, route, body);
        Assert.Equal((status, code), (answered, error.GetProperty("error").GetString()));
        // Only the unexpected failure (the blocked account) is logged.
        Assert.Equal(status == 500, File.Exists(ClientLog.Path) && new FileInfo(ClientLog.Path).Length > logged);
    }

    [Fact]
    public async Task APostTheListenerAnswered411DoesNotRun()
    {
        var (workspace, http) = await BridgeAsync();
        await using var _ = workspace;
        // As curl -X POST without a body sends it: no Content-Length.
        using (var tcp = new TcpClient("127.0.0.1", http.BaseAddress!.Port))
        {
            var stream = tcp.GetStream();
            // Connection: close asks the server to end the connection after its reply, and only
            // the status line is read back.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"POST /v1/accounts/101/launch HTTP/1.1\r\nHost: 127.0.0.1\r\n"
                + $"Authorization: Bearer {http.DefaultRequestHeaders.Authorization!.Parameter}\r\nConnection: close\r\n\r\n"));
            Assert.StartsWith("HTTP/1.1 411", await new StreamReader(stream).ReadLineAsync());
        }
        // Had the refused launch run, it would hold the account and this one would answer 409.
        Assert.Equal(200, (await SendAsync(http, "accounts/101/launch", "")).Item1);
    }

    [Fact]
    public async Task ASecondScreencastTakesOverFromTheFirst()
    {
        var (workspace, http) = await BridgeAsync();
        await using var _ = workspace;
        var id = (await SendAsync(http, "accounts/101/launch", "{}")).Item2.GetProperty("session_id").GetString();
        // Reading the page first waits for the store page to load.
        Assert.Equal(200, (await SendAsync(http, $"sessions/{id}/page")).Item1);
        // The handoff id is kept because every input batch sent below must carry it.
        var handoff = (await SendAsync(http, $"sessions/{id}/handoff", "{\"reason\":\"captcha\",\"mode\":\"relay\"}")).Item2.GetProperty("id");
        // Opens a WebSocket to the session's screencast route with the same bearer token as the
        // HTTP calls; each call creates a new viewer.
        async Task<ClientWebSocket> CastAsync()
        {
            var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + http.DefaultRequestHeaders.Authorization!.Parameter);
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{http.BaseAddress!.Port}/v1/sessions/{id}/screencast"), default);
            return socket;
        }
        // A Tab press moves the focus ring, so the page repaints and sends a frame.
        Task<(int, JsonElement)> TabAsync() => SendAsync(http, $"sessions/{id}/input",
            $"{{\"handoff_id\":\"{handoff}\",\"events\":[{{\"type\":\"rawKeyDown\",\"key\":\"Tab\",\"code\":\"Tab\",\"windowsVirtualKeyCode\":9}},{{\"type\":\"keyUp\",\"key\":\"Tab\",\"code\":\"Tab\",\"windowsVirtualKeyCode\":9}}]}}");
        // 1 << 20 is 1,048,576 bytes; the same buffer is reused for every receive, and only the
        // message type of each result is checked.
        var buffer = new byte[1 << 20];
        using var first = await CastAsync();
        await TabAsync();
        // The first viewer receives a binary frame after the key press.
        Assert.Equal(WebSocketMessageType.Binary, (await first.ReceiveAsync(buffer, default)).MessageType);
        using var second = await CastAsync();
        // The first relay ends once the second begins.
        await Assert.ThrowsAnyAsync<Exception>(async () => { while (true) await first.ReceiveAsync(buffer, default); });
        // Three rounds show the second viewer keeps getting frames, each within ten seconds so a
        // stalled relay fails instead of hanging.
        for (var i = 0; i < 3; i++)
        {
            await TabAsync();
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            Assert.Equal(WebSocketMessageType.Binary, (await second.ReceiveAsync(buffer, wait.Token)).MessageType);
        }
    }

    [Fact]
    public async Task EventStreamFollowsAHandoffAndEndsAtSessionClosing()
    {
        var (workspace, http) = await BridgeAsync();
        await using var _ = workspace;
        var id = (await SendAsync(http, "accounts/101/launch", "{}")).Item2.GetProperty("session_id").GetString();
        // A handoff without a mode still takes control from the agent, so the agent's navigate is
        // refused with 409 until the handoff is resumed.
        var handoff = (await SendAsync(http, $"sessions/{id}/handoff", "{\"reason\":\"captcha\"}")).Item2.GetProperty("id");
        Assert.Equal(409, (await SendAsync(http, $"sessions/{id}/navigate", "{\"url\":\"https://seller.shop-a.test/\"}")).Item1);
        Assert.Equal(200, (await SendAsync(http, $"sessions/{id}/resume", $"{{\"handoff_id\":\"{handoff}\"}}")).Item1);
        // Last-Event-ID 1 asks the stream to resume after event 1, so the first event read must
        // have a higher id.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"sessions/{id}/events") { Headers = { { "Last-Event-ID", "1" } } };
        // ResponseHeadersRead returns as soon as the headers arrive, so the close request can run
        // while the stream is still open.
        using var stream = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // The close is started before the body is read and awaited after, because
        // ReadAsStringAsync completes only when the stream ends at session closing.
        var closed = SendAsync(http, $"sessions/{id}/close", "");
        var text = await stream.Content.ReadAsStringAsync();
        await closed;
        // Each record is matched as an id line followed by an event line; for example "id:
        // 3\nevent: owner_changed" yields (3, "owner_changed").
        var events = Regex.Matches(text, "^id: (\\d+)\nevent: (.+)$", RegexOptions.Multiline).Select(m => (long.Parse(m.Groups[1].Value), m.Groups[2].Value)).ToList();
        Assert.True(events[0].Item1 > 1);
        // The handoff and the resume each change the owner once, and session_closing follows them;
        // events of other types are filtered out before comparing.
        Assert.Equal(new[] { "owner_changed", "owner_changed", "session_closing" }, events.Select(e => e.Item2).Where(t => t is "owner_changed" or "session_closing"));
    }
}
