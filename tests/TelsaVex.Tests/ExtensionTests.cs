/*
 * Runs a real Chromium with the bundled extension against a launch that InitializeAsync obtains
 * from ApiStandIn for account 101. It then reads the extension's state by evaluating expressions
 * over CDP. StartAsync prepares the profile from that launch and starts a verified browser proxied
 * to socks5 port 7890; OpenHomeAsync also configures the extension and waits for the store tab.
 * DisposeAsync disposes the browser, if one started, and then deletes the profile.
 */
using System.Text.Json;
using EzBrowser.Core;
using TelsaVex.Client.Models;
using TelsaVex.Core;

namespace TelsaVex.Tests;

/// <summary>The bundled extension in a real Chromium, reaching the stand-in's store sites through the node's SOCKS inbound.</summary>
[Collection("workspace")]
public sealed class ExtensionTests(ApiStandIn api) : IClassFixture<ApiStandIn>, IAsyncLifetime
{
    private readonly string _profile = Directory.CreateTempSubdirectory("telsavex-extension-").FullName;
    /// <summary>
    /// One token bounds the whole test, including browser start and every poll in Until.
    /// </summary>
    private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(60));
    private ChromiumProcess? _browser;
    private LaunchResponse _launch = new();

    public async Task InitializeAsync()
    {
        // The api parameter is not otherwise used here. Injecting the fixture ensures ApiStandIn
        // exists before the launch request below.
        _ = api;
        using var workspace = new WorkspaceApi(ApiStandIn.Key, "extension-tests");
        _launch = await workspace.LaunchAsync(101);
    }

    public async Task DisposeAsync()
    {
        if (_browser is not null) await _browser.DisposeAsync();
        Directory.Delete(_profile, recursive: true);
    }

    private async Task<CdpClient> StartAsync(string? extension = null)
    {
        // Defaults to the shipped extension directory, so only a caller testing verification
        // passes a modified copy.
        extension ??= BrowserRuntime.ExtensionDirectory;
        ProfilePreparer.Prepare(_profile, _launch);
        // _browser is assigned only after the start returns. A failed verification therefore
        // leaves it null, and DisposeAsync skips it.
        _browser = await BrowserRuntime.StartVerifiedAsync("chromium", _profile, extension, "socks5://127.0.0.1:7890",
            "en-US", "UTC", false, _timeout.Token);
        return _browser.Cdp;
    }

    private async Task<CdpClient> OpenHomeAsync()
    {
        var cdp = await StartAsync();
        // The extension is configured with the launch and proxy port before the home tab opens.
        // OpenHomeAsync must return 0, and the tab titles are then polled until one contains 店铺 A.
        await ExtensionSession.ConfigureAsync(cdp, _launch, 7890, _timeout.Token);
        Assert.Equal(0, await ExtensionSession.OpenHomeAsync(cdp, _launch.Store.LaunchUrl, _timeout.Token));
        await Until(cdp, "chrome.tabs.query({}).then(tabs => tabs.map(tab => tab.title).join())", "店铺 A");
        return cdp;
    }

    /// <summary>
    /// Evaluates the expression every 100 ms and returns the first value whose text contains
    /// expected. There is no attempt limit; only the shared timeout token ends the loop, by
    /// throwing from the evaluation or the delay.
    /// </summary>
    private async Task<JsonElement> Until(CdpClient cdp, string expression, string expected)
    {
        while (true)
        {
            var value = await ExtensionSession.EvaluateAsync(cdp, expression, _timeout.Token);
            if (value.ToString().Contains(expected)) return value;
            await Task.Delay(100, _timeout.Token);
        }
    }

    [Fact]
    public async Task ANewProfileStartsWithTheCurrentExtension()
    {
        var cdp = await StartAsync();
        Assert.True(await ExtensionSession.IsCurrentRuntimeAsync(cdp, _timeout.Token));
        Assert.Equal(WorkspaceApi.Version, (await ExtensionSession.EvaluateAsync(cdp, "telsavexRuntimeVersion")).GetString());
    }

    [Fact]
    public async Task AConfiguredLaunchShowsTheStoreAndBlocksThePoliciesPath()
    {
        var cdp = await OpenHomeAsync();
        // Sending the tab to a URL containing the blocked fragment must produce one counted block
        // for /account/billing, a single navigation_blocked event with reason blocked_url, and a
        // policy diagnostic whose rule_id is that path.
        await ExtensionSession.EvaluateAsync(cdp, "chrome.tabs.query({}).then(([tab]) => chrome.tabs.update(tab.id, {url: 'https://seller.shop-a.test/account/billing'})).then(() => 0)");
        await Until(cdp, "readBlocked().count", "1");
        Assert.Equal((1, "/account/billing"), await ExtensionSession.ReadBlockedAsync(cdp, _timeout.Token));
        var blocked = Assert.Single(await ExtensionSession.ReadExtensionEventsAsync(cdp, _timeout.Token));
        Assert.Equal("navigation_blocked blocked_url", $"{blocked.GetProperty("type")} {blocked.GetProperty("data").GetProperty("reason")}");
        Assert.Equal("/account/billing", (await ExtensionSession.EvaluateAsync(cdp, "takePolicyDiagnostics()"))[0].GetProperty("rule_id").GetString());
    }

    [Fact]
    public async Task AClickAtThePageWhileRecordingIsRead()
    {
        var cdp = await OpenHomeAsync();
        await ExtensionSession.SetRecordingAsync(cdp, new AgentRecordingStartRequest(), _timeout.Token);
        // Mouse input is sent to a page target, so the first page is attached with flatten set,
        // and its sessionId carries both events.
        var page = (await cdp.SendAsync("Target.getTargets")).GetProperty("targetInfos").EnumerateArray().First(t => t.GetProperty("type").GetString() == "page");
        var session = (await cdp.SendAsync("Target.attachToTarget", new { targetId = page.GetProperty("targetId").GetString(), flatten = true })).GetProperty("sessionId").GetString();
        foreach (var type in new[] { "mousePressed", "mouseReleased" })
            await cdp.SendAsync("Input.dispatchMouseEvent", new { type, x = 40, y = 40, button = "left", clickCount = 1 }, session);
        IReadOnlyList<JsonElement> entries;
        while ((entries = await ExtensionSession.ReadRecordingAsync(cdp, _timeout.Token)).Count == 0) await Task.Delay(100, _timeout.Token);
        Assert.Equal("click body > h1 店铺 A", $"{entries[0].GetProperty("type")} {entries[0].GetProperty("selector")} {entries[0].GetProperty("text")}");
    }

    [Fact]
    public async Task AChangedExtensionFileFailsVerification()
    {
        // The copy lives inside the profile directory. Appending a newline to one file must make
        // the start throw with an error naming that file, and no browser may have been assigned.
        var extension = Directory.CreateDirectory(Path.Combine(_profile, "extension")).FullName;
        foreach (var file in Directory.GetFiles(BrowserRuntime.ExtensionDirectory)) File.Copy(file, Path.Combine(extension, Path.GetFileName(file)));
        File.AppendAllText(Path.Combine(extension, "browser-navigation.js"), "\n");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => StartAsync(extension));
        Assert.Contains("browser-navigation.js", error.Message);
        Assert.Null(_browser);
    }
}
