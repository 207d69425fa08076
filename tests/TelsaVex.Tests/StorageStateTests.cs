/*
 * Tests the browser-state codec, its validation limits, and the export, import and team-sync jobs
 * built on them. The codec tests run on in-memory JSON and snapshots with a fixed clock. The job
 * tests launch real sessions through a Workspace against the ApiStandIn fixture. They clear local
 * profiles first, so any signed-in state can only come from an export, import or restore. Launch,
 * SignedIn and Revisions are shared by both job tests, and Launch must allow the Draft script's
 * digest before a test evaluates it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EzBrowser.Core;
using TelsaVex.Core;

namespace TelsaVex.Tests;

public class StorageStateTests
{
    /// <summary>
    /// The cookies are filtered against these hosts: seller.shop-a.test keeps its own and
    /// .shop-a.test cookies, while x.seller.shop-a.test and evil.test cookies fall out.
    /// </summary>
    static readonly HashSet<string> Hosts = ["seller.shop-a.test", "auth.shop-a.test"];

    [Fact]
    public void CookiesFromCdp_keeps_visible_unexpired_small_cookies_and_round_trips_through_ToCookieParams()
    {
        // In this double-dollar raw string, single braces stay literal JSON and only {{...}}
        // interpolates, here a value exactly MaxCookieBytes long, which is already too big to
        // keep.
        var jar = JsonDocument.Parse($$"""
            [{"name":"sid","value":"s","domain":"seller.shop-a.test","expires":1900000000,"session":true,"sameSite":"Lax"},
            {"name":"pref","value":"1","domain":".shop-a.test","path":"/a","expires":1800000060.5},
            {"name":"old","value":"1","domain":".shop-a.test","expires":1799999999}, {"name":"sub","domain":"x.seller.shop-a.test"},
            {"name":"foreign","domain":"evil.test"}, {"name":"","domain":".shop-a.test"}, "x",
            {"name":"big","value":"{{new string('x', StorageStateCodec.MaxCookieBytes)}}","domain":".shop-a.test"}]
            """).RootElement;
        // With now at 1800000000, old (1799999999) has expired while pref (1800000060.5) still has
        // a minute left; sub, foreign, the nameless cookie, the bare string and big are dropped
        // for domain, name, shape or size.
        var now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        var kept = StorageStateCodec.CookiesFromCdp(jar, Hosts, now);
        Assert.Equal(["sid", "pref"], kept.Select(cookie => cookie.Name));
        // sid is marked session, so its expires of 1900000000 is replaced by -1.
        Assert.Equal(-1, kept[0].Expires);
        var parameters = StorageStateCodec.ToCookieParams(kept);
        // The parameters omit expires for the session cookie, and omit sameSite where the source
        // gave none.
        Assert.False(parameters[0].ContainsKey("expires") || parameters[1].ContainsKey("sameSite"));
        // Feeding the parameters back through the codec must rebuild an identical list, compared
        // as serialized JSON.
        var again = StorageStateCodec.CookiesFromCdp(JsonSerializer.SerializeToElement(parameters), Hosts, now);
        Assert.Equal(JsonSerializer.Serialize(kept), JsonSerializer.Serialize(again));
    }

    [Theory]
    [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)]
    public void Validation_refuses_malformed_and_over_limit_states(int fault)
    {
        BrowserStateCookie cookie = new() { Name = "sid", Domain = "seller.shop-a.test" };
        BrowserStateOrigin origin = new() { Origin = "https://seller.shop-a.test", Items = new() { ["k"] = "v" } };
        var state = new BrowserStateSnapshot { Cookies = [cookie], LocalStorage = [origin] };
        // The untouched state must pass, so each fault below is the only reason for the throw.
        StorageStateValidation.State(state);
        var big = new string('x', StorageStateCodec.MaxValueBytes);
        if (fault == 0) cookie.Name = "";
        if (fault == 1) cookie.Value = big[..StorageStateCodec.MaxCookieBytes];
        // Repeat yields the same cookie instance each time, so only the count exceeds the limit.
        if (fault == 2) state.Cookies = [.. Enumerable.Repeat(cookie, StorageStateCodec.MaxCookies + 1)];
        // An origin with no scheme is refused.
        if (fault == 3) origin.Origin = "seller";
        if (fault == 4) origin.Items["k"] = big + "x";
        // Nine values of MaxValueBytes each on one origin must be refused as a whole.
        for (var i = 0; fault == 5 && i < 9; i++) origin.Items["k" + i] = big;
        Assert.Throws<ArgumentException>(() => StorageStateValidation.State(state));
    }
}

/// <summary>
/// Sharing the workspace collection keeps these tests from running in parallel with other tests in
/// that collection.
/// </summary>
[Collection("workspace")]
public sealed class StorageStateJobTests : IClassFixture<ApiStandIn>
{
    const string Draft = "localStorage.setItem('draft', '草稿')";

    // The account's local profile (store 1 for 10x, store 2 for 201) removed: its sign-in cookie lasts past a close.
    internal static void EmptyProfile(uint account)
    {
        // Account 201 maps to store-2-account-201-v1 under LocalState.Root; the recursive delete
        // wipes its cookies and local storage.
        var profile = Path.Combine(LocalState.Root, "profiles", $"store-{account / 100}-account-{account}-v1");
        if (Directory.Exists(profile)) Directory.Delete(profile, true);
    }

    static Task<StoreSession> Launch(Workspace workspace, uint account, bool empty, bool login = true)
    {
        if (empty) EmptyProfile(account);
        // Only the lowercase hex SHA-256 of Draft's UTF-8 bytes is allowed, which is what lets
        // EvaluateAsync run Draft later.
        return workspace.LaunchAsync(account, login, allowedScriptSha256: [Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Draft)))]);
    }

    // Told to, it signs in on the login page (data.json's credentials); then the home page must say signed in.
    static async Task SignedIn(StoreSession session, string store, bool signIn = false)
    {
        await session.NavigateAsync(new() { Url = $"https://seller.{store}.test/{(signIn ? "login" : "")}" }, default);
        if (signIn)
        {
            // store[^1] is the last letter, so shop-a signs in as seller-a@shop-a.test with the
            // password shop-a-pass.
            await session.TypeAsync(new() { Selector = "#username", Text = $"seller-{store[^1]}@{store}.test" }, default);
            await session.TypeAsync(new() { Selector = "#password", Text = store + "-pass" }, default);
            await session.ClickAsync(new() { Selector = "#sign-in" }, default);
        }
        await session.WaitAsync(new() { Text = "已登录" }, default);
    }

    /// <summary>
    /// Each event's Data is serialized to JSON to read its Revision, so this works whatever type
    /// Data holds.
    /// </summary>
    static IEnumerable<uint> Revisions(StoreSession session, string type) => session.EventsSince(0).Where(e => e.Type == type)
        .Select(e => JsonSerializer.SerializeToElement(e.Data).GetProperty("Revision").GetUInt32());

    [Fact]
    public async Task ExportAfterSignInCarriesTheSessionAndImportSignsInAFreshSession()
    {
        await using var workspace = new Workspace();
        await workspace.ConnectAsync(ApiStandIn.Key);
        var a = await Launch(workspace, 101, empty: true);
        await SignedIn(a, "shop-a", signIn: true);
        await a.EvaluateAsync(new() { Script = Draft }, default);
        // The export result is round-tripped through JSON, and its state property is read back as
        // a snapshot.
        var state = JsonSerializer.SerializeToElement(await a.ExportStorageAsync(new(), default)).GetProperty("state")
            .Deserialize<BrowserStateSnapshot>()!;
        Assert.Contains(state.Cookies, cookie => cookie.Name == "shop_session");
        // The export carries only shop-a.test cookies.
        Assert.All(state.Cookies, cookie => Assert.EndsWith("shop-a.test", cookie.Domain));
        Assert.Equal("草稿", state.LocalStorage.Single(origin => origin.Origin == "https://seller.shop-a.test").Items["draft"]);
        await a.CloseAsync();

        // Account 102 is also store 1 but starts with an empty profile, so only the imported state
        // can sign it in.
        var b = await Launch(workspace, 102, empty: true);
        var counts = JsonSerializer.SerializeToElement(await b.ImportStorageAsync(new() { State = state }, default));
        // The import must report as many cookies and origins as the snapshot held.
        Assert.Equal($"{state.Cookies.Count} {state.LocalStorage.Count}", $"{counts.GetProperty("cookies")} {counts.GetProperty("origins")}");
        await SignedIn(b, "shop-a");
        await b.CloseAsync();

        // The account is the same and its profile is kept, but when launched without login the
        // export is refused with status 403.
        await using var guest = await Launch(workspace, 101, empty: false, login: false);
        Assert.Equal(403, (await Assert.ThrowsAsync<AgentBridgeException>(() => guest.ExportStorageAsync(new(), default))).Status);
    }

    [Fact]
    public async Task TeamSyncSavesASignedInBrowserAndRestoresItIntoAnEmptyProfile()
    {
        await using var workspace = new Workspace();
        await workspace.ConnectAsync("tvk_team_b_8d21e6a0c5f7");
        // Signed out at close: nothing is uploaded, so the signed-in save below is revision 1.
        var signedOut = await Launch(workspace, 201, empty: true);
        await signedOut.CloseAsync();
        // This session reuses the profile left by the signed-out launch; it signs in, and closing
        // it saves revision 1.
        var first = await Launch(workspace, 201, empty: false);
        await SignedIn(first, "shop-b", signIn: true);
        await first.CloseAsync();
        // Events stay readable after the session is closed.
        Assert.Equal([1u], Revisions(first, "browser_state_saved"));

        // The profile is wiped again, so the sign-in that follows depends on restoring revision 1.
        await using var second = await Launch(workspace, 201, empty: true);
        Assert.Equal([1u], Revisions(second, "browser_state_restored"));
        await SignedIn(second, "shop-b");
    }
}
