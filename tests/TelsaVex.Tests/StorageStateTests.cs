using System.Text.Json;
using EzBrowser.Core;

namespace TelsaVex.Tests;

public class StorageStateTests
{
    static readonly HashSet<string> Hosts = ["seller.shop-a.test", "auth.shop-a.test"];
    static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);

    [Theory]
    [InlineData("seller.shop-a.test", true)]
    [InlineData(".shop-a.test", true)]
    [InlineData("AUTH.shop-a.test", true)]
    [InlineData("other.seller.shop-a.test", false)]
    [InlineData("hop-a.test", false)]
    [InlineData(".", false)]
    public void CookieVisible_takes_hosts_and_their_parents(string domain, bool visible) =>
        Assert.Equal(visible, StorageStateCodec.CookieVisible(domain, Hosts));

    [Theory]
    [InlineData("https://seller.shop-a.test/", "https://seller.shop-a.test")]
    [InlineData("HTTPS://Seller.Shop-A.test:443", "https://seller.shop-a.test")]
    [InlineData("https://auth.shop-a.test:8443", "https://auth.shop-a.test:8443")]
    [InlineData("http://seller.shop-a.test", null)]
    [InlineData("https://seller.shop-a.test/login", null)]
    [InlineData("https://user@seller.shop-a.test", null)]
    [InlineData("https://shop-a.test", null)]
    [InlineData("not an origin", null)]
    public void NormalizeOrigin_gives_the_canonical_https_origin_of_an_allowed_host(string origin, string? expected) =>
        Assert.Equal(expected, StorageStateCodec.NormalizeOrigin(origin, Hosts));

    [Fact]
    public void CookiesFromCdp_keeps_visible_unexpired_cookies_and_ToCookieParams_round_trips_them()
    {
        var jar = JsonSerializer.SerializeToElement(new object[]
        {
            new { name = "shop_session", value = "s", domain = "seller.shop-a.test", path = "/", expires = 1_900_000_000.0, session = true,
                httpOnly = true, secure = true, sameSite = "Lax" },
            new { name = "pref", value = "1", domain = ".shop-a.test", path = "/a", expires = 1_800_000_060.5, session = false },
            new { name = "old", value = "1", domain = ".shop-a.test", path = "/", expires = 1_799_999_999.0, session = false },
            new { name = "foreign", value = "1", domain = "evil.test", path = "/", expires = -1.0, session = true },
            new { name = "big", value = new string('x', StorageStateCodec.MaxCookieBytes), domain = ".shop-a.test" },
            new { name = "", value = "1", domain = ".shop-a.test" },
            (object)"not a cookie"
        });
        var kept = StorageStateCodec.CookiesFromCdp(jar, Hosts, Now);
        Assert.Equal(["shop_session", "pref"], kept.Select(cookie => cookie.Name));
        Assert.Equal(-1, kept[0].Expires);
        var parameters = StorageStateCodec.ToCookieParams(kept);
        Assert.False(parameters[0].ContainsKey("expires"));
        Assert.False(parameters[1].ContainsKey("sameSite"));
        Assert.Equal("seller.shop-a.test", parameters[0]["domain"]);
        var again = StorageStateCodec.CookiesFromCdp(JsonSerializer.SerializeToElement(parameters), Hosts, Now);
        Assert.Equal(JsonSerializer.Serialize(kept), JsonSerializer.Serialize(again));
    }

    public static TheoryData<string> Refused => ["no cookies", "unnamed cookie", "cookie too big", "too many cookies",
        "no items", "bad origin", "too many origins", "empty key", "value too big", "too many items", "state too big"];

    [Theory]
    [MemberData(nameof(Refused))]
    public void Validation_refuses_malformed_and_over_limit_states(string fault)
    {
        var state = new BrowserStateSnapshot
        {
            Cookies = [new() { Name = "shop_session", Value = "s", Domain = "seller.shop-a.test" }],
            LocalStorage = [new() { Origin = "https://seller.shop-a.test", Items = new() { ["k"] = "v" } }]
        };
        StorageStateValidation.State(state);
        var cookie = state.Cookies[0];
        var items = state.LocalStorage[0].Items;
        switch (fault)
        {
            case "no cookies": state.Cookies = null!; break;
            case "unnamed cookie": cookie.Name = ""; break;
            case "cookie too big": cookie.Value = new string('x', StorageStateCodec.MaxCookieBytes); break;
            case "too many cookies": state.Cookies = [.. Enumerable.Repeat(cookie, StorageStateCodec.MaxCookies + 1)]; break;
            case "no items": state.LocalStorage[0].Items = null!; break;
            case "bad origin": state.LocalStorage[0].Origin = "seller"; break;
            case "too many origins": state.LocalStorage = [.. Enumerable.Repeat(state.LocalStorage[0], StorageStateCodec.MaxOrigins + 1)]; break;
            case "empty key": items[""] = "v"; break;
            case "value too big": items["k"] = new string('x', StorageStateCodec.MaxValueBytes + 1); break;
            case "too many items": for (var i = 0; i < StorageStateCodec.MaxItems; i++) items["k" + i] = "v"; break;
            case "state too big": for (var i = 0; i < 9; i++) items["k" + i] = new string('x', StorageStateCodec.MaxValueBytes); break;
        }
        Assert.Throws<ArgumentException>(() => StorageStateValidation.State(state));
    }
}
