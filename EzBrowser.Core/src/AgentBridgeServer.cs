/*
 * Serves the agent API over an HttpListener bound to 127.0.0.1. A background loop accepts
 * connections and runs each request on its own task, where the bearer header is compared in fixed
 * time. The path after "/v1/" is split into segments that a pattern switch maps to one
 * AgentBridgeHandlers delegate. JSON bodies are read with snake_case names, and each handler's
 * result is written back as a 200 JSON body. Exceptions are mapped by type to a status and an
 * {error, message} body. The events and screencast routes instead get the raw response or context
 * and write it themselves. Start must run before anything is served, and Dispose cancels the one
 * token every handler is given, then closes the listener.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace EzBrowser.Core;

/// <summary>One handler for each route of the agent bridge.</summary>
public sealed class AgentBridgeHandlers
{
    /// <summary>
    /// Each result object is serialized by WriteAsync with the bridge's snake_case options; an
    /// exception thrown here becomes the status chosen in HandleAsync.
    /// </summary>
    public required Func<CancellationToken, Task<object>> ManifestAsync { get; init; }
    /// <summary>
    /// Takes the account id parsed from the path, then allow_login and require_egress from the
    /// body.
    /// </summary>
    public required Func<uint, bool, bool, CancellationToken, Task<object>> LaunchAccountAsync { get; init; }
    /// <summary>
    /// Used instead of LaunchAccountAsync whenever the body carries allowed_script_sha256 at all,
    /// even as an empty list.
    /// </summary>
    public required Func<uint, bool, bool, IReadOnlyList<string>, CancellationToken, Task<object>> LaunchAccountWithScriptsAsync { get; init; }
    public required Func<CancellationToken, Task<object>> SessionsAsync { get; init; }
    /// <summary>
    /// The string is the session id segment of the path, passed on unchecked.
    /// </summary>
    public required Func<string, CancellationToken, Task<object>> SessionAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> CloseSessionAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> EgressAsync { get; init; }
    public required Func<string, AgentNavigateRequest, CancellationToken, Task<object>> NavigateAsync { get; init; }
    public required Func<string, AgentEvaluateRequest, CancellationToken, Task<object>> EvaluateAsync { get; init; }
    public required Func<string, AgentElementRequest, CancellationToken, Task<object>> ClickAsync { get; init; }
    public required Func<string, AgentTypeRequest, CancellationToken, Task<object>> TypeAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> PageAsync { get; init; }
    public required Func<string, CancellationToken, Task<AgentScreenshotResponse>> ScreenshotAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> SnapshotAsync { get; init; }
    public required Func<string, AgentWaitRequest, CancellationToken, Task<object>> WaitAsync { get; init; }
    public required Func<string, AgentStorageExportRequest, CancellationToken, Task<object>> StorageExportAsync { get; init; }
    public required Func<string, AgentStorageImportRequest, CancellationToken, Task<object>> StorageImportAsync { get; init; }
    public required Func<string, AgentUploadRequest, CancellationToken, Task<object>> UploadAsync { get; init; }
    public required Func<string, AgentSelectRequest, CancellationToken, Task<object>> SelectAsync { get; init; }
    public required Func<string, AgentScrollRequest, CancellationToken, Task<object>> ScrollAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> TabsAsync { get; init; }
    /// <summary>
    /// The second string is the tab id segment.
    /// </summary>
    public required Func<string, string, CancellationToken, Task<object>> CloseTabAsync { get; init; }
    public required Func<string, string, CancellationToken, Task<object>> ActivateTabAsync { get; init; }
    public required Func<string, AgentHandoffRequest, CancellationToken, Task<object>> HandoffAsync { get; init; }
    public required Func<string, AgentResumeRequest, CancellationToken, Task<object>> ResumeAsync { get; init; }
    public required Func<string, AgentInputRequest, CancellationToken, Task<object>> InputAsync { get; init; }
    public required Func<string, AgentRecordingStartRequest, CancellationToken, Task<object>> RecordingStartAsync { get; init; }
    public required Func<string, CancellationToken, Task<object>> RecordingStopAsync { get; init; }
    /// <summary>
    /// The long is the "after" query value, 0 when it is absent.
    /// </summary>
    public required Func<string, long, CancellationToken, Task<object>> RecordingEventsAsync { get; init; }
    /// <summary>
    /// Writes its own stream into the response; the long comes from the "after" query, or from the
    /// Last-Event-ID header when that query is missing.
    /// </summary>
    public required Func<string, long, HttpListenerResponse, CancellationToken, Task> EventsAsync { get; init; }
    /// <summary>
    /// Gets the whole context so it can accept the WebSocket upgrade itself.
    /// </summary>
    public required Func<string, HttpListenerContext, CancellationToken, Task> ScreencastAsync { get; init; }
}

/// <summary>The agents' HTTP bridge on 127.0.0.1, guarded by a bearer token.</summary>
/// <remarks>
/// HttpListener rather than Kestrel: the event stream and screencast handlers Workspace hands over
/// already write to HttpListenerResponse and HttpListenerContext (WebSocket), and it keeps this
/// library free of the ASP.NET Core framework. It serves plain http on loopback as any user.
/// </remarks>
public sealed class AgentBridgeServer(int port, string token, AgentBridgeHandlers handlers, Action<string, Exception> log) : IDisposable
{
    /// <summary>
    /// Web defaults plus snake_case, so a body field allowed_script_sha256 fills
    /// AllowedScriptSha256, and answers use the same style for properties and dictionary keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
        // The messages are Chinese; agents read them as text, not inside HTML.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Precomputed once, so each request compares two byte arrays. Any other header text is
    /// refused, for example another spelling of "Bearer" or an extra space.
    /// </summary>
    private readonly byte[] _authorization = Encoding.UTF8.GetBytes("Bearer " + token);

    /// <summary>
    /// 0 until Start runs; after it, the port actually bound, even when the constructor was given
    /// 0.
    /// </summary>
    public int Port { get; private set; }

    public void Start()
    {
        // HttpListener cannot bind port 0, so a free port is asked of the system first.
        Port = port == 0 ? Loopback.FreePort() : port;
        // The trailing slash makes the prefix cover every path on this port.
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // Not awaited: Start returns once the listener is bound, and the loop runs until Dispose.
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        // The loop ends only through cancellation or a listener failure; a single bad request
        // never ends it.
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContextAsync throws. Both catches end the loop
            // quietly without logging.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (HttpListenerException) { return; }
            // Each request runs on its own, so a long event stream does not hold up the others.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    /// <summary>
    /// Checks the token, then dispatches to a stream handler or to RouteAsync. Whatever happens, it
    /// closes the response in finally, so every connection is finished exactly here.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        // The listener hands on a request it has already answered itself (411 for a POST without a length): it must not run.
        if (response.StatusCode != 200) return;
        try
        {
            // A missing header becomes an empty array, whose length differs from the expected one,
            // so it is refused before any route is examined.
            var given = Encoding.UTF8.GetBytes(context.Request.Headers["Authorization"] ?? "");
            if (!CryptographicOperations.FixedTimeEquals(given, _authorization))
                throw new AgentBridgeException(401, "unauthorized", "缺少或无效的 Bridge 访问令牌。");
            // For example "/v1/sessions/abc/click/" becomes ["v1","sessions","abc","click"]. A
            // doubled slash leaves an empty segment that then matches no route.
            var path = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
            // Needs "v1" and at least one more segment, so "/v1" alone is a 404.
            if (path is not ["v1", _, ..]) throw new AgentBridgeException(404, "not_found", "未知路由。");
            // Drops the version, leaving for example ["sessions","abc","click"] for the pattern
            // matches.
            var route = path[1..];
            var method = context.Request.HttpMethod;
            // The two streaming routes write the response themselves.
            if (method == "GET" && route is ["sessions", var streamed, "events"])
            {
                // The query wins over the header; with neither present the null reaches Number and
                // reads as 0.
                var after = context.Request.QueryString["after"] ?? context.Request.Headers["Last-Event-ID"];
                // A negative or non-numeric value throws in Number before the stream begins, and
                // is answered as a 400.
                await handlers.EventsAsync(streamed, Number(after, "after"), response, _stop.Token);
            }
            else if (method == "GET" && route is ["sessions", var cast, "screencast"])
                await handlers.ScreencastAsync(cast, context, _stop.Token);
            else
                await WriteAsync(response, 200, await RouteAsync(method, route, context.Request, _stop.Token));
        }
        catch (Exception error)
        {
            // The order of the arms matters only for the final catch-all. Any ArgumentException
            // subclass, for example from LaunchAsync or Number, lands on 400.
            var (status, code) = error switch
            {
                AgentBridgeException bridge => (bridge.Status, bridge.Code),
                HandoffConflictException conflict => (409, conflict.Code),
                KeyNotFoundException => (404, "not_found"),
                // A screencast asked for without the WebSocket upgrade.
                ArgumentException or JsonException or WebSocketException { WebSocketErrorCode: WebSocketError.NotAWebSocket } => (400, "bad_request"),
                _ => (500, "internal_error")
            };
            // A stopped bridge or an agent that hung up on a stream has nobody left to answer.
            if (_stop.IsCancellationRequested || error is HttpListenerException or ObjectDisposedException
                || error is WebSocketException && status != 400) return;
            // Only unexpected failures are logged; refusals carrying their own status are answered
            // silently.
            if (status == 500) log("Agent bridge request failed", error);
            // The write can fail when a stream handler already sent headers or the client left;
            // swallowing it lets finally still close the response.
            try { await WriteAsync(response, status, new { error = code, message = error.Message }); } catch { }
        }
        finally { try { response.Close(); } catch { } }
    }

    /// <summary>
    /// An id or tab segment can be any text, and the handler decides whether it exists. A known
    /// path sent with the wrong method falls through to 404, not 405.
    /// </summary>
    private Task<object> RouteAsync(string method, string[] route, HttpListenerRequest request, CancellationToken ct) => (method, route) switch
    {
        ("GET", ["manifest"]) => handlers.ManifestAsync(ct),
        ("POST", ["accounts", var account, "launch"]) => LaunchAsync(account, request, ct),
        ("GET", ["sessions"]) => handlers.SessionsAsync(ct),
        ("GET", ["sessions", var id]) => handlers.SessionAsync(id, ct),
        ("POST", ["sessions", var id, "close"]) => handlers.CloseSessionAsync(id, ct),
        ("GET", ["sessions", var id, "egress"]) => handlers.EgressAsync(id, ct),
        ("POST", ["sessions", var id, "navigate"]) => With<AgentNavigateRequest>(request, body => handlers.NavigateAsync(id, body, ct)),
        ("POST", ["sessions", var id, "evaluate"]) => With<AgentEvaluateRequest>(request, body => handlers.EvaluateAsync(id, body, ct)),
        ("POST", ["sessions", var id, "click"]) => With<AgentElementRequest>(request, body => handlers.ClickAsync(id, body, ct)),
        ("POST", ["sessions", var id, "type"]) => With<AgentTypeRequest>(request, body => handlers.TypeAsync(id, body, ct)),
        ("POST", ["sessions", var id, "wait"]) => With<AgentWaitRequest>(request, body => handlers.WaitAsync(id, body, ct)),
        ("POST", ["sessions", var id, "select"]) => With<AgentSelectRequest>(request, body => handlers.SelectAsync(id, body, ct)),
        ("POST", ["sessions", var id, "scroll"]) => With<AgentScrollRequest>(request, body => handlers.ScrollAsync(id, body, ct)),
        ("POST", ["sessions", var id, "upload"]) => With<AgentUploadRequest>(request, body => handlers.UploadAsync(id, body, ct)),
        ("GET", ["sessions", var id, "page"]) => handlers.PageAsync(id, ct),
        ("GET", ["sessions", var id, "screenshot"]) => Boxed(handlers.ScreenshotAsync(id, ct)),
        ("GET", ["sessions", var id, "snapshot"]) => handlers.SnapshotAsync(id, ct),
        ("GET", ["sessions", var id, "tabs"]) => handlers.TabsAsync(id, ct),
        ("POST", ["sessions", var id, "tabs", var tab, "activate"]) => handlers.ActivateTabAsync(id, tab, ct),
        ("POST", ["sessions", var id, "tabs", var tab, "close"]) => handlers.CloseTabAsync(id, tab, ct),
        ("POST", ["sessions", var id, "storage", "export"]) => With<AgentStorageExportRequest>(request, body => handlers.StorageExportAsync(id, body, ct)),
        ("POST", ["sessions", var id, "storage", "import"]) => With<AgentStorageImportRequest>(request, body => handlers.StorageImportAsync(id, body, ct)),
        ("POST", ["sessions", var id, "handoff"]) => With<AgentHandoffRequest>(request, body => handlers.HandoffAsync(id, body, ct)),
        ("POST", ["sessions", var id, "resume"]) => With<AgentResumeRequest>(request, body => handlers.ResumeAsync(id, body, ct)),
        ("POST", ["sessions", var id, "input"]) => With<AgentInputRequest>(request, body => handlers.InputAsync(id, body, ct)),
        ("POST", ["sessions", var id, "recording", "start"]) => With<AgentRecordingStartRequest>(request, body => handlers.RecordingStartAsync(id, body, ct)),
        ("POST", ["sessions", var id, "recording", "stop"]) => handlers.RecordingStopAsync(id, ct),
        ("GET", ["sessions", var id, "recording", "events"]) => handlers.RecordingEventsAsync(id, Number(request.QueryString["after"], "after"), ct),
        _ => throw new AgentBridgeException(404, "not_found", "未知路由。")
    };

    /// <summary>
    /// For example "12" parses, while "-1" or "abc" throws an ArgumentException that the bridge
    /// answers as 400.
    /// </summary>
    private async Task<object> LaunchAsync(string account, HttpListenerRequest request, CancellationToken ct)
    {
        var id = uint.TryParse(account, out var value) ? value : throw new ArgumentException("账号 id 无效。");
        // An empty body is allowed here and leaves every LaunchBody default in place.
        var body = await ReadAsync<LaunchBody>(request);
        // Only a launch that names script digests replaces the session's allowed list.
        return body.AllowedScriptSha256 is { } scripts
            ? await handlers.LaunchAccountWithScriptsAsync(id, body.AllowLogin, body.RequireEgress, scripts, ct)
            : await handlers.LaunchAccountAsync(id, body.AllowLogin, body.RequireEgress, ct);
    }

    /// <summary>
    /// Omitted fields keep these defaults, because the deserializer sets only the properties
    /// present in the JSON.
    /// </summary>
    private sealed class LaunchBody
    {
        /// <summary>
        /// Login stays allowed unless the body sends allow_login false.
        /// </summary>
        public bool AllowLogin { get; set; } = true;
        public bool RequireEgress { get; set; }
        /// <summary>
        /// Null and an empty list differ: only null keeps the session's existing script list.
        /// </summary>
        public List<string>? AllowedScriptSha256 { get; set; }
    }

    /// <summary>
    /// The body is read and deserialized before the handler runs. A malformed body throws
    /// JsonException, which becomes 400, and the handler is never called.
    /// </summary>
    private static async Task<object> With<T>(HttpListenerRequest request, Func<T, Task<object>> handler)
        => await handler(await ReadAsync<T>(request));

    /// <summary>
    /// Turns the typed screenshot task into Task&lt;object&gt; so it fits the switch arms, which
    /// all share one type.
    /// </summary>
    private static async Task<object> Boxed<T>(Task<T> task) => (await task)!;

    /// <summary>An empty body reads as "{}", so requests whose fields all have defaults may omit it.</summary>
    private static async Task<T> ReadAsync<T>(HttpListenerRequest request)
    {
        // The whole body is read as UTF-8 text before parsing.
        var text = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
        // Whitespace-only text is treated as empty. A body that is the literal null deserializes
        // to null and is refused with an ArgumentException, answered as 400.
        return JsonSerializer.Deserialize<T>(string.IsNullOrWhiteSpace(text) ? "{}" : text, Json)
               ?? throw new ArgumentException("请求体不能为 null。");
    }

    /// <summary>
    /// Null or "" gives 0 and "5" gives 5, while "-1" or "x" throws naming the parameter, which
    /// becomes a 400.
    /// </summary>
    private static long Number(string? text, string name) => string.IsNullOrEmpty(text) ? 0
        : long.TryParse(text, out var value) && value >= 0 ? value : throw new ArgumentException($"{name} 必须是非负整数。");

    /// <summary>
    /// Fixing the length up front sends one sized response instead of a chunked one.
    /// </summary>
    private static async Task WriteAsync(HttpListenerResponse response, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
        // Status and headers must be set before the first body byte, because writing sends them.
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>
    /// Calling it twice is tolerated: the second Close is caught below.
    /// </summary>
    public void Dispose()
    {
        // Cancelling first ends the running event streams and screencasts; Close drops the rest.
        _stop.Cancel();
        // Closing ends the pending GetContextAsync, so AcceptAsync returns.
        try { _listener.Close(); } catch (ObjectDisposedException) { }
    }
}
