/*
 * Unit tests for the browser state policy: deciding whether a saved snapshot is restored,
 * filtering cookies and local storage to allowed hosts, composing a new snapshot under count and
 * size caps, and fingerprinting snapshots. The helpers build cookies on .shop-a.test that do not
 * expire by default, and a fixed Now keeps the expiry checks repeatable.
 */
using EzBrowser.Core;
using TelsaVex.Core;

namespace TelsaVex.Tests;

public class BrowserStatePolicyTests
{
    static readonly HashSet<string> Hosts = ["seller.shop-a.test"];
    /// <summary>
    /// A fixed clock of 1,800,000,000 Unix seconds keeps the expired cookie, one second before it,
    /// and the live one, 60 seconds after it, stable from run to run.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
    /// <summary>
    /// The cookie names whose presence counts as signed in.
    /// </summary>
    static readonly string[] Session = ["shop_session"];

    /// <summary>
    /// The default expiry of -1 is kept by Filter, as cookie a shows below.
    /// </summary>
    static BrowserStateCookie Cookie(string name, string value = "v", string domain = ".shop-a.test", double expires = -1) =>
        new() { Name = name, Value = value, Domain = domain, Expires = expires };

    static BrowserStateSnapshot State(params BrowserStateCookie[] cookies) => new() { Cookies = [.. cookies] };

    /// <summary>
    /// Revision 0 or no saved state means nothing is saved; saved state without the session cookie
    /// is SignedOut whatever the revisions; an equal local revision is already current; a newer
    /// saved revision, or a local revision of 0, is restored.
    /// </summary>
    [Theory]
    [InlineData(0u, true, "shop_session", 0u, BrowserStatePolicy.RestoreDecision.NothingSaved)]
    [InlineData(5u, false, "shop_session", 0u, BrowserStatePolicy.RestoreDecision.NothingSaved)]
    [InlineData(5u, true, "other", 9u, BrowserStatePolicy.RestoreDecision.SignedOut)]
    [InlineData(5u, true, "shop_session", 5u, BrowserStatePolicy.RestoreDecision.AlreadyCurrent)]
    [InlineData(6u, true, "shop_session", 5u, BrowserStatePolicy.RestoreDecision.Restore)]
    [InlineData(5u, true, "shop_session", 0u, BrowserStatePolicy.RestoreDecision.Restore)]
    public void DecideRestore_follows_revision_and_sign_in(uint revision, bool hasState, string cookie, uint local,
        BrowserStatePolicy.RestoreDecision expected)
    {
        // The same state object goes into the envelope and is passed as the current state.
        var state = hasState ? State(Cookie(cookie)) : null;
        var envelope = new BrowserStateEnvelope { Revision = revision, State = state };
        Assert.Equal(expected, BrowserStatePolicy.DecideRestore(envelope, state, Session, local));
    }

    [Fact]
    public void Filter_keeps_only_visible_unexpired_cookies_and_allowed_origins()
    {
        // Cookie a is kept, b is on another domain, c expired one second before Now, d's value
        // alone is MaxCookieBytes long, and e expires in a minute and is kept.
        var state = State(Cookie("a"), Cookie("b", domain: "other.test"), Cookie("c", expires: Now.ToUnixTimeSeconds() - 1),
            Cookie("d", new string('x', BrowserStatePolicy.MaxCookieBytes)), Cookie("e", expires: Now.ToUnixTimeSeconds() + 60));
        // Only the https origin on an allowed host survives, written without its trailing slash;
        // the http origin and the foreign host are dropped, and within the kept origin only k
        // survives.
        state.LocalStorage = [
            new() { Origin = "https://seller.shop-a.test/", Items = new() { ["k"] = "1", ["text.0123456789abcdef0123456789abcdef.x"] = "2" } },
            new() { Origin = "http://seller.shop-a.test", Items = new() { ["k"] = "3" } },
            new() { Origin = "https://evil.test", Items = new() { ["k"] = "4" } }];
        var filtered = BrowserStatePolicy.Filter(state, Hosts, Now);
        Assert.Equal(["a", "e"], filtered.Cookies.Select(c => c.Name));
        var origin = Assert.Single(filtered.LocalStorage);
        Assert.Equal("https://seller.shop-a.test", origin.Origin);
        Assert.Equal(["k"], origin.Items.Keys);
    }

    [Fact]
    public void Compose_prefers_live_storage_and_keeps_previous_only_for_unread_origins()
    {
        HashSet<string> hosts = ["seller.shop-a.test", "auth.shop-a.test"];
        var previous = new BrowserStateSnapshot { LocalStorage = [
            new() { Origin = "https://seller.shop-a.test", Items = new() { ["old"] = "1" } },
            new() { Origin = "https://auth.shop-a.test", Items = new() { ["kept"] = "2" } }] };
        var live = new Dictionary<string, Dictionary<string, string>> { ["https://seller.shop-a.test"] = new() { ["new"] = "3" } };
        // Two cookies named a collapse to one, and the later value 2 wins.
        var composed = BrowserStatePolicy.Compose([Cookie("a", "1"), Cookie("a", "2")], live, previous, hosts, Now);
        Assert.Equal("2", Assert.Single(composed.Cookies).Value);
        // The auth origin was not read live, so its previous items are kept, while the seller
        // origin's live items replace its old ones entirely.
        Assert.Equal(["kept"], composed.LocalStorage.Single(o => o.Origin == "https://auth.shop-a.test").Items.Keys);
        Assert.Equal(["new"], composed.LocalStorage.Single(o => o.Origin == "https://seller.shop-a.test").Items.Keys);
    }

    [Fact]
    public void Compose_caps_cookies_items_and_snapshot_size()
    {
        var cookies = Enumerable.Range(0, BrowserStatePolicy.MaxCookies + 5).Select(i => Cookie("c" + i));
        var items = Enumerable.Range(0, BrowserStatePolicy.MaxItems + 5).ToDictionary(i => "k" + i, i => "v");
        // Ten values of 500 × 1024 = 512,000 bytes each, 5,120,000 in all, must be shed until the
        // serialised snapshot fits MaxSnapshotBytes, keeping some items but not all ten.
        var big = Enumerable.Range(0, 10).ToDictionary(i => "big" + i, _ => new string('x', 500 * 1024));
        var live = new Dictionary<string, Dictionary<string, string>> { ["https://seller.shop-a.test"] = items };
        var composed = BrowserStatePolicy.Compose(cookies, live, null, Hosts, Now);
        Assert.Equal(BrowserStatePolicy.MaxCookies, composed.Cookies.Count);
        Assert.Equal(BrowserStatePolicy.MaxItems, composed.LocalStorage.Single().Items.Count);
        live["https://seller.shop-a.test"] = big;
        var shed = BrowserStatePolicy.Compose([], live, null, Hosts, Now);
        Assert.True(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(shed).Length <= BrowserStatePolicy.MaxSnapshotBytes);
        Assert.True(shed.LocalStorage.Single().Items.Count is > 0 and < 10);
    }

    [Fact]
    public void Fingerprint_ignores_order()
    {
        var one = new BrowserStateSnapshot { Cookies = [Cookie("a"), Cookie("b")], LocalStorage = [
            new() { Origin = "https://x.test", Items = new() { ["1"] = "a", ["2"] = "b" } },
            new() { Origin = "https://y.test", Items = new() { ["3"] = "c" } }] };
        var two = new BrowserStateSnapshot { Cookies = [Cookie("b"), Cookie("a")], LocalStorage = [
            new() { Origin = "https://y.test", Items = new() { ["3"] = "c" } },
            new() { Origin = "https://x.test", Items = new() { ["2"] = "b", ["1"] = "a" } }] };
        Assert.Equal(BrowserStatePolicy.Fingerprint(one), BrowserStatePolicy.Fingerprint(two));
        // Changing one cookie's value changes the fingerprint, so values are part of it and not
        // only names.
        two.Cookies[0].Value = "changed";
        Assert.NotEqual(BrowserStatePolicy.Fingerprint(one), BrowserStatePolicy.Fingerprint(two));
    }
}
