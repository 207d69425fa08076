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
    private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(60));
    private ChromiumProcess? _browser;
    private LaunchResponse _launch = new();

    public async Task InitializeAsync()
    {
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
        extension ??= BrowserRuntime.ExtensionDirectory;
        ProfilePreparer.Prepare(_profile, _launch);
        _browser = await BrowserRuntime.StartVerifiedAsync("chromium", _profile, extension, "socks5://127.0.0.1:7890",
            "en-US", "UTC", false, _timeout.Token);
        return _browser.Cdp;
    }

    private async Task<CdpClient> OpenHomeAsync()
    {
        var cdp = await StartAsync();
        await ExtensionSession.ConfigureAsync(cdp, _launch, 7890, _timeout.Token);
        Assert.Equal(0, await ExtensionSession.OpenHomeAsync(cdp, _launch.Store.LaunchUrl, _timeout.Token));
        await Until(cdp, "chrome.tabs.query({}).then(tabs => tabs.map(tab => tab.title).join())", "店铺 A");
        return cdp;
    }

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
}
