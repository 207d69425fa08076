/*
 * Runs a real store session for account 101 through the same Workspace calls the agent bridge
 * uses, checking both agent actions that succeed and actions the session must refuse. Each test
 * connects to the API fixture, launches the session with one allowed script hash and navigates to
 * the form page. The first test fills and submits the form, checks scrolling, the page text, a
 * screenshot and an allowed script, then opens, activates and closes a second tab. The second test
 * tries four forbidden actions and checks that the page is unchanged and that each refusal is
 * recorded, both in the session and in the server's block report.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EzBrowser.Core;
using TelsaVex.Core;
using Xunit;

namespace TelsaVex.Tests;

/// <summary>An agent at work in store A's browser, launched from the stand-ins as for a user.</summary>
[Collection("workspace")]
public sealed class AgentOperationsTests(ApiStandIn api) : IClassFixture<ApiStandIn>
{
    /// <summary>
    /// Its SHA-256 hash is the only entry passed as allowedScriptSha256, so evaluating this exact
    /// text is permitted while other scripts are refused.
    /// </summary>
    private const string Script = "document.querySelectorAll('#long p').length";
    private const string Form = "https://seller.shop-a.test/form";

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 bytes, the form the audit entries are compared
    /// against.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Serialising each result to a JsonElement lets the tests read its properties by name,
    /// whatever its concrete type.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task AgentFillsTheFormAndWorksASecondTab()
    {
        await using var workspace = new Workspace();
        await workspace.ConnectAsync(ApiStandIn.Key);
        // Signed out, or the second tab's sign-in page would send the person back to the store home.
        StorageStateJobTests.EmptyProfile(101);
        var session = await workspace.LaunchAsync(101, allowedScriptSha256: [Sha(Script)]);
        // The upload directory comes from the session state; the file is written there so the
        // upload below can name it by file name alone.
        var uploads = Json(await session.StateAsync()).GetProperty("uploadDirectory").GetString()!;
        File.WriteAllText(Path.Combine(uploads, "photo.txt"), "商品图");

        await session.NavigateAsync(new() { Url = Form }, default);
        // The snapshot's elements carry refs; Ref picks the first element of a given input type,
        // such as text or select-one, so later actions can target it by ref.
        var elements = Json(await session.SnapshotAsync(default)).GetProperty("Elements").EnumerateArray().ToList();
        string Ref(string type) => elements.First(e => e.GetProperty("type").GetString() == type).GetProperty("ref").GetString()!;
        await session.TypeAsync(new() { Ref = Ref("text"), Text = "红色跑鞋" }, default);
        await session.SelectAsync(new() { Ref = Ref("select-one"), Value = "bags" }, default);
        await session.UploadAsync(new() { Ref = Ref("file"), Files = ["photo.txt"] }, default);
        await session.ClickAsync(new() { Ref = Ref("submit") }, default);
        // A ScrollY above 1000 shows the scroll to #bottom actually moved the page.
        Assert.True(Json(await session.ScrollAsync(new() { Selector = "#bottom" }, default)).GetProperty("ScrollY").GetDouble() > 1000);
        Assert.Contains("已提交：红色跑鞋 / bags / photo.txt", Json(await session.PageAsync(default)).GetProperty("Text").GetString());
        // The first four bytes 0x89 0x50 0x4E 0x47 are the PNG signature, so the screenshot data
        // is a PNG image.
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], (await session.ScreenshotAsync(default)).Data[..4]);
        // The allowed script runs and returns its count of paragraphs under #long, which must be
        // 200.
        Assert.Equal(200, Json(await session.EvaluateAsync(new() { Script = Script }, default)).GetProperty("Result").GetInt32());
        // The first audit entry ends with the script's hash followed by the word allowed.
        Assert.EndsWith(Sha(Script) + " allowed", Json(await session.StateAsync()).GetProperty("evaluate_audit")[0].GetString());

        await session.ClickAsync(new() { Selector = "a.other-host", NewTab = true }, default);
        var tabs = Json(await session.TabsAsync(default)).GetProperty("tabs");
        // The new tab can appear after ClickAsync returns, so the list is polled up to 50 times,
        // 100 ms apart (about five seconds), until it holds two tabs.
        for (var i = 0; tabs.GetArrayLength() < 2 && i < 50; i++, await Task.Delay(100)) tabs = Json(await session.TabsAsync(default)).GetProperty("tabs");
        var second = tabs[1].GetProperty("id").GetString()!;
        await session.ActivateTabAsync(second, default);
        await session.WaitAsync(new() { Url = "https://auth.shop-a.test/login" }, default);
        // State reports the number of open tabs and the active tab's URL, which is now the sign-in
        // page the link led to.
        Assert.Equal((2, "https://auth.shop-a.test/login"), await TabsAndUrlAsync(session));
        await session.CloseTabAsync(second, default);
        // Closing the active second tab makes the first tab active again, on the form page.
        Assert.Equal((1, Form), await TabsAndUrlAsync(session));
    }

    /// <summary>
    /// Reads the tab count and the active URL from one state call so checks can compare both at
    /// once.
    /// </summary>
    private static async Task<(int, string)> TabsAndUrlAsync(StoreSession session)
    {
        var state = Json(await session.StateAsync());
        return (state.GetProperty("tab_count").GetInt32(), state.GetProperty("url").GetString()!);
    }

    [Fact]
    public async Task RefusedActionsLeaveThePageAndAreRecorded()
    {
        await using var workspace = new Workspace();
        await workspace.ConnectAsync(ApiStandIn.Key);
        var session = await workspace.LaunchAsync(101, allowedScriptSha256: [Sha(Script)]);
        await session.NavigateAsync(new() { Url = Form }, default);
        var tab = Json(await session.TabsAsync(default)).GetProperty("activeTabId").GetString()!;
        // A temporary file lies outside the session's upload directory, so uploading it must be
        // refused.
        var outside = Path.GetTempFileName();

        Func<Task>[] refused =
        [
            () => session.NavigateAsync(new() { Url = "https://seller.shop-a.test/account/billing" }, default),
            () => session.EvaluateAsync(new() { Script = "document.cookie" }, default),
            () => session.UploadAsync(new() { Selector = "#attachment", Files = [outside] }, default),
            () => session.CloseTabAsync(tab, default),
        ];
        var answers = new List<string>();
        // Each action must throw AgentBridgeException; the codes are collected in order so one
        // comparison checks all four.
        foreach (var action in refused) answers.Add((await Assert.ThrowsAnyAsync<AgentBridgeException>(action)).Code);
        File.Delete(outside);

        Assert.Equal(["navigation_blocked", "script_not_allowed", "upload_outside_root", "last_tab"], answers);
        // None of the refused actions changed the page: one tab, still on the form.
        Assert.Equal((1, Form), await TabsAndUrlAsync(session));
        var state = Json(await session.StateAsync());
        // The refused script still gets an audit entry, ending with its hash followed by the word
        // refused.
        Assert.EndsWith(Sha("document.cookie") + " refused", state.GetProperty("evaluate_audit")[0].GetString());
        Assert.Contains(session.EventsSince(0), e => e.Type == "navigation_blocked");
        // The client's refusal never reaches the browser's counter; the server hears of it in the block report.
        await session.CloseAsync();
        // The server's record lists reports, each with its own blocks; the reason and count pairs
        // from every report are flattened, and a single blocked_url with count 1 means only the
        // refused navigation was reported as a block.
        var reports = (await api.Admin.GetFromJsonAsync<JsonElement>($"sessions/{session.SessionId}")).GetProperty("blocks");
        Assert.Equal("blocked_url 1", string.Join(",", reports.EnumerateArray().SelectMany(r => r.GetProperty("blocks").EnumerateArray())
            .Select(b => $"{b.GetProperty("reason")} {b.GetProperty("count")}")));
    }
}
