// Stand-in for the TelsaVex client API server (the api/client/v1/ routes WorkspaceApi calls) and for the
// store web sites a launched browser opens. It references no project code: it speaks the JSON wire format
// of TelsaVex.Client.Models itself. Device keys, accounts, nodes, stores and policies come from data.json
// beside this file; the store sites' certificate authority and the installer file are kept in .state/.
// Start: dotnet run --project stubs/telsavex-api [-- --urls http://127.0.0.1:18080 --store-port 443]
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var folder = typeof(Session).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "StandInFolder").Value!;
var state = Directory.CreateDirectory(Path.Combine(folder, ".state")).FullName;
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "data.json")))!;
var stores = data["stores"]!.AsArray().Select(s => s!).ToList();
var lifetime = TimeSpan.FromSeconds((int)data["token_lifetime_seconds"]!);
const string EchoHost = "ip.echo.test";

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddRequestDecompression();
// The store sites join the API address as a second, HTTPS address; --urls names only the API.
var storePort = builder.Configuration.GetValue("store-port", 443);
var certificate = SiteCertificate();
builder.WebHost.UseUrls((builder.Configuration["urls"] ?? "http://127.0.0.1:18080").Split(';')[0], $"https://127.0.0.1:{storePort}");
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
var app = builder.Build();
app.UseRequestDecompression();
// The HTTPS endpoint serves only the store sites; the API and admin routes are plain HTTP.
app.Use(async (c, next) => { if (c.Request.IsHttps) await SiteAsync(c); else await next(); });

var tokens = new ConcurrentDictionary<string, (string Key, DateTimeOffset Expiry)>();
var sessions = new ConcurrentDictionary<string, Session>();
var teamStates = new ConcurrentDictionary<uint, TeamState>();
var tokenRequests = 0;
var snapshots = 0;
var (installer, installerSha) = Installer();
var (dropOnce, wrongDigest, rangeRequests) = (false, false, 0);

app.MapPost("api/client/v1/token", (HttpContext c) =>
{
    Interlocked.Increment(ref tokenRequests);
    if (Bearer(c) is not { } key || data["device_keys"]![key] is null) return Error(401, "API Key 无效或已吊销。");
    var token = "tat_" + RandomNumberGenerator.GetHexString(32, true);
    var expiry = DateTimeOffset.UtcNow + lifetime;
    tokens[token] = (key, expiry);
    return Results.Json(new { access_token = token, expires_at = expiry });
});

// Every other client route needs a live access token; a 401 makes WorkspaceApi sign in again.
var api = app.MapGroup("api/client/v1").AddEndpointFilter(async (ctx, next) =>
{
    if (Bearer(ctx.HttpContext) is { } t && tokens.TryGetValue(t, out var entry) && entry.Expiry > DateTimeOffset.UtcNow)
    {
        ctx.HttpContext.Items["key"] = entry.Key;
        return await next(ctx);
    }
    return Error(401, "访问令牌无效或已过期。");
});

api.MapGet("assignments", (HttpContext c) =>
{
    var accounts = Mine(c).Select(a =>
    {
        var item = Pick(a, null, "id", "name", "display_name", "store_id", "login_username_masked", "launchable", "blocked_reason");
        Pick(Store(a), item, "platform", "region", "timezone", "external_store_id");
        item["store_name"] = Store(a)["name"]!.DeepClone();
        item["node"] = NodeSummary(a);
        return (JsonNode)item;
    });
    var nodes = Mine(c).Select(NodeSummary).DistinctBy(n => (uint)n["id"]!);
    return new JsonObject { ["accounts"] = new JsonArray([.. accounts]), ["nodes"] = new JsonArray([.. nodes]) };
});

api.MapPost("accounts/{id}/launch", (HttpContext c, uint id) =>
{
    if (Mine(c).FirstOrDefault(a => (uint)a["id"]! == id) is not { } account) return Error(404, "账号不存在或未分配给此设备。");
    if (!(bool)account["launchable"]!) return Error(403, (string)account["blocked_reason"]!);
    var store = Store(account);
    var session = new Session("ses_" + RandomNumberGenerator.GetHexString(24, true), (string)c.Items["key"]!, account, store);
    session.Snapshots.Add(Snapshot(session.Id, store["browser_policy"]!.AsObject(), false));
    sessions[session.Id] = session;
    return Results.Json(new JsonObject
    {
        ["session_id"] = session.Id,
        ["account"] = Pick(account, null, "id", "name", "profile_version"),
        ["store"] = Pick(store, null, "id", "name", "platform", "region", "timezone", "external_store_id", "launch_url"),
        ["proxy"] = Pick(Node(account), null, "protocol", "address", "port", "uuid", "network", "security"),
        ["browser_policy"] = store["browser_policy"]!.DeepClone(),
        ["policy_snapshot"] = session.Snapshots[^1].DeepClone(),
    });
});

api.MapPost("sessions/{id}/heartbeat", (HttpContext c, string id) => Find(c, id) is not { } s ? Gone() : Results.Json(new
{
    desired_snapshot_id = (string)s.Snapshots[^1]["id"]!, applied_snapshot_id = s.Applied, mandatory = (bool)s.Snapshots[^1]["mandatory"]!
}));

api.MapGet("sessions/{id}/policy", (HttpContext c, string id) => Find(c, id) is not { } s ? Gone() : Results.Json(s.Snapshots[^1]));

api.MapPost("sessions/{id}/policy-ack", (HttpContext c, string id, JsonObject ack) =>
{
    if (Find(c, id) is not { } s) return Gone();
    s.Acks.Add(ack);
    if ((string?)ack["state"] != "applied") return Results.Json(new { });
    if (s.Snapshots.FirstOrDefault(p => (string)p["id"]! == (string?)ack["policy_id"] && (string)p["sha256"]! == (string?)ack["sha256"]) is null)
        return Error(409, "策略快照或摘要不匹配。");
    s.Applied = (string)ack["policy_id"]!;
    return Results.Json(new { });
});

api.MapPost("sessions/{id}/navigation-blocks", (HttpContext c, string id, JsonObject report) =>
{
    if (Find(c, id) is not { } s) return Gone();
    s.Blocks.Add(report);
    return Results.Json(new { });
});

api.MapPost("sessions/{id}/close", (HttpContext c, string id, JsonObject body) =>
{
    if (Find(c, id) is not { } s) return Gone();
    s.CloseReason = (string?)body["reason"] ?? "";
    return Results.Json(new { });
});

// Team login state belongs to the account, so every session of it shares one revision line.
api.MapGet("sessions/{id}/browser-state", (HttpContext c, string id) =>
{
    if (Find(c, id) is not { } s) return Gone();
    var team = teamStates.GetOrAdd(s.AccountId, _ => new());
    lock (team) return Results.Json(new JsonObject
    {
        ["revision"] = team.Revision, ["updated_at"] = team.UpdatedAt, ["updated_by"] = team.UpdatedBy,
        ["state"] = team.State?.DeepClone(), ["session_cookie_names"] = s.Store["browser_policy"]!["session_cookie_names"]!.DeepClone(),
    });
});

api.MapPut("sessions/{id}/browser-state", (HttpContext c, string id, JsonObject body) =>
{
    if (Find(c, id) is not { } s) return Gone();
    var team = teamStates.GetOrAdd(s.AccountId, _ => new());
    var incoming = body["state"] as JsonObject ?? new JsonObject();
    var names = s.Store["browser_policy"]!["session_cookie_names"]!.AsArray().Select(n => (string)n!).ToList();
    lock (team)
    {
        if (!(incoming["cookies"] as JsonArray ?? []).Any(k => names.Contains((string)k!["name"]!)))
            return Results.Json(new { revision = team.Revision, skipped = "signed_out" });
        // A save based on an older revision keeps the cookies others saved since, the newer ones winning.
        var merged = team.State is not null && (uint)body["base_revision"]! < team.Revision;
        var next = merged ? Merge(team.State!, incoming) : incoming;
        if (team.State is not null && JsonNode.DeepEquals(next, team.State))
            return Results.Json(new { revision = team.Revision, updated_at = team.UpdatedAt, unchanged = true });
        team.Revision++; team.State = next.DeepClone().AsObject(); team.UpdatedAt = DateTimeOffset.UtcNow; team.UpdatedBy = s.Id;
        return Results.Json(new { revision = team.Revision, updated_at = team.UpdatedAt, merged });
    }
});

api.MapGet("update", (HttpContext c, string? platform) => Results.Json(new
{
    latest_version = (string)data["update"]!["latest_version"]!,
    url = $"{c.Request.Scheme}://{c.Request.Host}/downloads/{Path.GetFileName(installer)}",
    size = new FileInfo(installer).Length,
    // Told to (admin/update-faults), the update announces a digest the installer does not have.
    sha256 = wrongDigest ? new string('0', 64) : installerSha,
}));
app.MapGet("downloads/{name}", async (HttpContext c, string name) =>
{
    if (name != Path.GetFileName(installer)) return Results.NotFound();
    if (c.Request.Headers.Range.Count > 0) Interlocked.Increment(ref rangeRequests);
    if (!dropOnce) return Results.File(installer, "application/octet-stream", enableRangeProcessing: true);
    // Told to, one download breaks off after half of the file, as a dropped connection does.
    dropOnce = false;
    var bytes = await File.ReadAllBytesAsync(installer);
    c.Response.ContentLength = bytes.Length;
    await c.Response.Body.WriteAsync(bytes.AsMemory(0, bytes.Length / 2));
    await c.Response.Body.FlushAsync();
    c.Abort();
    return Results.Empty;
});

// Admin routes for tests and manual tries: no bearer, loopback only.
app.MapGet("admin/stats", () => new { token_requests = tokenRequests, range_requests = rangeRequests });
app.MapPost("admin/update-faults", (bool? drop_once, bool? wrong_digest) =>
{
    dropOnce = drop_once ?? false;
    wrongDigest = wrong_digest ?? false;
    return Results.Ok();
});
app.MapPost("admin/revoke-tokens", () => { tokens.Clear(); return Results.Ok(); });
app.MapGet("admin/sessions/{id}", (string id) => sessions.TryGetValue(id, out var s)
    ? Results.Json(new { applied = s.Applied, snapshots = s.Snapshots, acks = s.Acks, blocks = s.Blocks, close_reason = s.CloseReason }) : Gone());
// Publishes a new snapshot for a running session; the body, if any, is the new browser policy.
app.MapPost("admin/sessions/{id}/publish", async (HttpContext c, string id, bool? mandatory) =>
{
    if (!sessions.TryGetValue(id, out var s)) return Gone();
    // Without a body the store's policy is republished under a new version, so the document differs.
    var policy = c.Request.ContentLength > 0 ? (await c.Request.ReadFromJsonAsync<JsonObject>())! : s.Store["browser_policy"]!.DeepClone().AsObject();
    if (c.Request.ContentLength is null or 0) policy["version"] = $"{policy["version"]}-r{s.Snapshots.Count + 1}";
    var snapshot = Snapshot(id, policy, mandatory ?? false);
    s.Snapshots.Add(snapshot);
    return Results.Json(snapshot);
});

await app.StartAsync();
Console.WriteLine("API " + app.Urls.First(u => u.StartsWith("http:")) + "/");
Console.WriteLine("Stores " + app.Urls.First(u => u.StartsWith("https:")) + "/ CA " + Path.Combine(state, "ca.crt"));
await app.WaitForShutdownAsync();

static string? Bearer(HttpContext c) =>
    c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..].Trim() : null;
static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);
static IResult Gone() => Error(404, "会话不存在或已关闭。");

static JsonObject Pick(JsonNode from, JsonObject? into, params string[] names)
{
    into ??= new JsonObject();
    foreach (var name in names) into[name] = from[name]?.DeepClone();
    return into;
}

static JsonObject Merge(JsonObject current, JsonObject incoming)
{
    JsonArray Union(string list, Func<JsonNode, string> key)
    {
        var all = new Dictionary<string, JsonNode>();
        foreach (var item in (current[list] as JsonArray ?? []).Concat(incoming[list] as JsonArray ?? [])) all[key(item!)] = item!.DeepClone();
        return new JsonArray([.. all.Values]);
    }
    return new JsonObject
    {
        ["cookies"] = Union("cookies", k => ((string)k["domain"]!).ToLowerInvariant() + "|" + (string?)k["path"] + "|" + (string?)k["name"]),
        ["local_storage"] = Union("local_storage", o => (string)o["origin"]!),
    };
}

IEnumerable<JsonNode> Mine(HttpContext c) => data["device_keys"]![(string)c.Items["key"]!]!.AsArray()
    .Select(id => data["accounts"]!.AsArray().First(a => (uint)a!["id"]! == (uint)id!)!);
JsonNode Store(JsonNode account) => stores.First(s => (uint)s["id"]! == (uint)account["store_id"]!);
JsonNode Node(JsonNode account) => data["nodes"]!.AsArray().First(n => (uint)n!["id"]! == (uint)account["node_id"]!)!;
JsonObject NodeSummary(JsonNode account) => Pick(Node(account), null, "id", "name", "ip", "region", "protocol");
Session? Find(HttpContext c, string id) => sessions.TryGetValue(id, out var s) && s.Key == (string)c.Items["key"]! && s.CloseReason is null ? s : null;

// The document is the exact JSON text of a PolicyDocument; sha256 covers its UTF-8 bytes.
JsonObject Snapshot(string sessionId, JsonObject policy, bool mandatory)
{
    var n = Interlocked.Increment(ref snapshots);
    var document = new JsonObject { ["session_id"] = sessionId, ["browser_policy"] = policy.DeepClone() }.ToJsonString();
    return new JsonObject
    {
        ["id"] = $"pol_{n}", ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(document))),
        ["release_id"] = $"rel_{n}", ["mandatory"] = mandatory, ["document"] = document,
    };
}

(string, string) Installer()
{
    var path = Path.Combine(state, (string)data["update"]!["file"]!);
    var size = (int)data["update"]!["size"]!;
    if (!File.Exists(path) || new FileInfo(path).Length != size)
    {
        var bytes = new byte[size];
        new Random(11).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
    }
    using var file = File.OpenRead(path);
    return (path, Convert.ToHexStringLower(SHA256.HashData(file)));
}

IEnumerable<string> Hosts(JsonNode store) => store["browser_policy"]!["allowed_navigation_hosts"]!.AsArray()
    .Concat(store["browser_policy"]!["auth_navigation_rules"]!.AsArray().Select(r => r!["host"])).Select(h => (string)h!).Distinct();

// The CA stays in .state/ so a browser or system store that trusts it keeps trusting it; the site
// certificate is issued anew on each start for every store host and the IP echo.
X509Certificate2 SiteCertificate()
{
    string crt = Path.Combine(state, "ca.crt"), key = Path.Combine(state, "ca.key");
    var now = DateTimeOffset.UtcNow;
    if (!File.Exists(crt) || !File.Exists(key))
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=TelsaVex Stand-in CA", caKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        using var created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        File.WriteAllText(key, caKey.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(crt, created.ExportCertificatePem());
    }
    using var ca = X509Certificate2.CreateFromPemFile(crt, key);
    var siteKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var site = new CertificateRequest("CN=TelsaVex stand-in stores", siteKey, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    foreach (var host in stores.SelectMany(Hosts).Append(EchoHost)) names.AddDnsName(host);
    site.CertificateExtensions.Add(names.Build());
    site.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    site.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    site.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    using var issued = site.Create(ca, now.AddDays(-1), now.AddDays(90), RandomNumberGenerator.GetBytes(16));
    return issued.CopyWithPrivateKey(siteKey);
}

// Store sites, told apart by Host: home (launch_url), login, a form page, robots.txt; and the IP echo.
async Task SiteAsync(HttpContext c)
{
    var host = c.Request.Host.Host.ToLowerInvariant();
    if (host == EchoHost)
    {
        var ip = c.Connection.RemoteIpAddress!;
        await c.Response.WriteAsync((ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString());
        return;
    }
    if (stores.FirstOrDefault(s => Hosts(s).Contains(host)) is not { } store) { c.Response.StatusCode = 404; return; }
    var policy = store["browser_policy"]!;
    var cookie = (string)policy["session_cookie_names"]![0]!;
    var path = c.Request.Path.Value ?? "/";
    var login = "<form method=\"post\" action=\"/login\"><label>用户名 <input id=\"username\" name=\"username\"></label>"
        + "<label>密码 <input id=\"password\" name=\"password\" type=\"password\"></label><button id=\"sign-in\" type=\"submit\">登录</button></form>";
    if (path == "/robots.txt") { await c.Response.WriteAsync("User-agent: *\nDisallow: /\n"); return; }
    if (path == "/login" && HttpMethods.IsPost(c.Request.Method))
    {
        var form = await c.Request.ReadFormAsync();
        if (form["username"] != (string)store["login"]!["username"]! || form["password"] != (string)store["login"]!["password"]!)
        {
            await PageAsync(c, "登录", "<p id=\"error\">用户名或密码错误</p>" + login, 401);
            return;
        }
        c.Response.Cookies.Append(cookie, RandomNumberGenerator.GetHexString(32, true), new CookieOptions
            { Domain = (string)store["cookie_domain"]!, Path = "/", Secure = true, HttpOnly = true, SameSite = SameSiteMode.Lax, MaxAge = TimeSpan.FromDays(7) });
        c.Response.Redirect((string)store["launch_url"]!);
        return;
    }
    var signedIn = c.Request.Cookies.ContainsKey(cookie);
    var links = string.Concat(Hosts(store).Where(h => h != host).Select(h => $"<a class=\"other-host\" href=\"https://{h}/login\">{h}</a> "))
        + string.Concat(policy["blocked_url_fragments"]!.AsArray().Select(f => $"<a class=\"blocked\" href=\"{f}\">{f}</a> "));
    var text = string.Concat(Enumerable.Range(1, 200).Select(i => $"<p>第 {i} 段：长内容，用于滚动。</p>"));
    await PageAsync(c, (string)store["name"]!, path switch
    {
        "/" => $"<h1>{store["name"]}</h1><p id=\"status\">{(signedIn ? "已登录" : "未登录")}</p><a href=\"/login\">登录</a> <a href=\"/form\">商品表单</a>",
        "/login" => login,
        "/form" => "<h1>商品表单</h1><form id=\"item\" onsubmit=\"event.preventDefault(); document.getElementById('result').textContent = "
            + "'已提交：' + this.title.value + ' / ' + this.category.value + ' / ' + (this.attachment.files[0]?.name ?? '')\">"
            + "<label>标题 <input id=\"title\" name=\"title\" type=\"text\"></label>"
            + "<label>类目 <select id=\"category\" name=\"category\"><option value=\"shoes\">鞋</option><option value=\"bags\">包</option><option value=\"toys\">玩具</option></select></label>"
            + "<label>附件 <input id=\"attachment\" name=\"attachment\" type=\"file\"></label><button id=\"submit\" type=\"submit\">提交</button></form>"
            + $"<p id=\"result\"></p><p>{links}</p><div id=\"long\">{text}</div><p id=\"bottom\">页面底部</p>",
        _ => $"<h1>{WebUtility.HtmlEncode(path)}</h1>",
    });
}

static Task PageAsync(HttpContext c, string title, string body, int status = 200)
{
    c.Response.StatusCode = status;
    c.Response.ContentType = "text/html; charset=utf-8";
    return c.Response.WriteAsync($"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body>{body}</body></html>");
}

sealed class Session(string id, string key, JsonNode account, JsonNode store)
{
    public string Id => id;
    public string Key => key;
    public uint AccountId => (uint)account["id"]!;
    public JsonNode Store => store;
    public List<JsonObject> Snapshots { get; } = [];
    public List<JsonObject> Acks { get; } = [];
    public List<JsonObject> Blocks { get; } = [];
    public string Applied { get; set; } = "";
    public string? CloseReason { get; set; }
}

sealed class TeamState
{
    public uint Revision;
    public DateTimeOffset? UpdatedAt;
    public string UpdatedBy = "";
    public JsonObject? State;
}
