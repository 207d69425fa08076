/*
 * Unit tests, with no browser or server, for the session state response and for the tab rules the
 * agent bridge applies. State builds a session with 60 audit entries so the response's trimming of
 * the audit can be checked, and Tab builds tabs whose URL and title derive from their id.
 */
using System.Text.Json;
using EzBrowser.Core;

namespace TelsaVex.Tests;

public class AgentRulesTests
{
    /// <summary>
    /// Sixty entries, a0 to a59, are more than the fifty the response keeps, so both the trimmed
    /// length and which end survives can be checked.
    /// </summary>
    static AgentSessionState State(string status = "active", int tabs = 1) =>
        new() { SessionId = "ses_1", Status = status, Url = "https://seller.shop-a.test/", TabCount = tabs,
            EvaluateAudit = Enumerable.Range(0, 60).Select(i => "a" + i) };

    static JsonElement Json(object body) => JsonSerializer.SerializeToElement(body);

    [Theory]
    [InlineData("active", true)]
    [InlineData("starting", false)]
    public void Response_reports_readiness_owner_and_recent_audit(string status, bool ready)
    {
        // The extra object's properties are merged into the response, and includeLegacyUrl adds
        // current_url taken from the state's URL.
        var body = Json(State(status).Response(new SessionOwnership(), new { AccountId = 7 }, includeLegacyUrl: true));
        Assert.Equal(ready, body.GetProperty("ready").GetBoolean());
        Assert.Equal("agent", body.GetProperty("owner").GetString());
        Assert.Equal(7, body.GetProperty("accountId").GetInt32());
        Assert.Equal("https://seller.shop-a.test/", body.GetProperty("current_url").GetString());
        Assert.Equal(50, body.GetProperty("evaluate_audit").GetArrayLength());
        // The last of the fifty kept entries is a59, so the newest entries are kept and the oldest
        // ten, a0 to a9, are dropped.
        Assert.Equal("a59", body.GetProperty("evaluate_audit")[49].GetString());
        // Without includeLegacyUrl no current_url property is written.
        Assert.False(Json(State(status).Response(new SessionOwnership())).TryGetProperty("current_url", out _));
    }

    [Theory]
    [InlineData("paused", 1, null, "session_state_invalid")]
    [InlineData("active", -1, null, "session_state_invalid")]
    [InlineData("active", 1, "text", "session_provider_fields_invalid")]
    [InlineData("active", 1, "conflict", "session_provider_field_conflict")]
    public void Response_refuses_invalid_state_and_provider_fields(string status, int tabs, string? provider, string error)
    {
        // A plain string is not a set of fields, and a Status property clashes with the state's
        // own status, so each case maps to its own error.
        object? fields = provider switch { "text" => "x", "conflict" => new { Status = "ok" }, _ => null };
        var thrown = Assert.Throws<InvalidOperationException>(() => State(status, tabs).Response(new SessionOwnership(), fields));
        Assert.Equal(error, thrown.Message);
    }

    /// <summary>
    /// The last argument is the id of the tab that opened this one; an empty string means no
    /// opener.
    /// </summary>
    static AgentTab Tab(string id, bool active = false, string opener = "") => new(id, "https://x.test/" + id, id, active, opener);

    [Fact]
    public void Closing_an_unknown_tab_is_404_and_the_last_tab_is_refused()
    {
        Assert.Equal(404, Assert.Throws<TabNotFoundException>(() => AgentTabPolicy.EnsureClosable([Tab("A")], "Z")).Status);
        Assert.Equal("last_tab", Assert.Throws<LastTabException>(() => AgentTabPolicy.EnsureClosable([Tab("A")], "A")).Code);
        // When another tab remains, the tab being closed is returned.
        Assert.Equal("B", AgentTabPolicy.EnsureClosable([Tab("A"), Tab("B")], "B").Id);
    }

    [Theory]
    [InlineData("C", "A")]   // another tab is active: it stays
    [InlineData("B", "C")]   // the closing active tab's opener is still open
    [InlineData("A", "B")]   // no opener: the left neighbour, clamped to the first
    public void NextActive_keeps_active_then_opener_then_left_neighbour(string closing, string expected)
    {
        var tabs = closing == "C" ? new[] { Tab("A", true), Tab("B"), Tab("C") }
            : closing == "B" ? new[] { Tab("A"), Tab("B", true, "C"), Tab("C") }
            : new[] { Tab("A", true), Tab("B"), Tab("C") };
        Assert.Equal(expected, AgentTabPolicy.NextActive(tabs, closing));
        // When the active id is not among the open tabs, a fallback is chosen: with A and C open
        // and gone given, C; with no tabs and no active id, null.
        Assert.Equal("C", AgentTabPolicy.EffectiveActive(["A", "C"], "gone"));
        Assert.Null(AgentTabPolicy.EffectiveActive([], null));
    }
}
