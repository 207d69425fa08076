using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TelsaVex.Core;
using Xunit;

namespace TelsaVex.Tests;

/// <summary>Starts the built API stand-in (stubs/telsavex-api) on free ports and points WorkspaceApi at it.</summary>
public sealed class ApiStandIn : IDisposable
{
    public const string Key = "tvk_demo_3f9a2c7e41b84d0f";
    private readonly Process _process;
    public HttpClient Admin { get; }

    public ApiStandIn()
    {
        // The stand-in is built by the same configuration as this assembly: <root>/tests/TelsaVex.Tests/bin/<config>/net10.0/.
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var dll = Path.Combine(root, "stubs", "telsavex-api", "bin", bin.Parent.Name, bin.Name, "TelsaVex.StandIn.Api.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", "http://127.0.0.1:0", "--store-port", "0"]) { RedirectStandardOutput = true })!;
        string? line;
        while ((line = _process.StandardOutput.ReadLine()) is not null && !line.StartsWith("API ")) { }
        var url = line?[4..] ?? throw new InvalidOperationException("API stand-in did not start: " + dll);
        _ = _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        Environment.SetEnvironmentVariable("TELSAVEX_API_URL", url);
        Admin = new HttpClient { BaseAddress = new Uri(url + "admin/") };
    }

    public async Task<int> TokenRequestsAsync() =>
        (await Admin.GetFromJsonAsync<JsonElement>("stats")).GetProperty("token_requests").GetInt32();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TELSAVEX_API_URL", null);
        Admin.Dispose();
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

[Collection("workspace")]
public sealed class ApiStandInTests(ApiStandIn api) : IClassFixture<ApiStandIn>
{
    [Theory]
    [InlineData(ApiStandIn.Key, "101 shop-a-main True ,102 shop-a-ops True ,103 shop-b-main False 账号已被管理员停用")]
    [InlineData("tvk_team_b_8d21e6a0c5f7", "201 shop-b-team True ")]
    public async Task ListShowsTheKeysAccounts(string key, string expected)
    {
        await using var workspace = new Workspace();
        await workspace.ConnectAsync(key);
        var accounts = JsonSerializer.SerializeToElement(workspace.Manifest()).GetProperty("accounts").EnumerateArray()
            .Select(a => $"{a.GetProperty("Id")} {a.GetProperty("Name")} {a.GetProperty("Launchable")} {a.GetProperty("BlockedReason")}");
        Assert.Equal(expected, string.Join(",", accounts));
    }

    [Fact]
    public async Task WrongKeyFailsWithTheServersError()
    {
        await using var workspace = new Workspace();
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => workspace.ConnectAsync("tvk_wrong"));
        Assert.Equal((HttpStatusCode.Unauthorized, "API Key 无效或已吊销。"), (error.StatusCode, error.Message));
        Assert.False(workspace.Connected);
    }

    [Fact]
    public async Task RevokedTokenIsAnsweredByOneReauthentication()
    {
        await using var workspace = new Workspace();
        await workspace.ConnectAsync(ApiStandIn.Key);
        var before = await api.TokenRequestsAsync();
        (await api.Admin.PostAsync("revoke-tokens", null)).EnsureSuccessStatusCode();
        await workspace.RefreshAsync();
        Assert.Equal(before + 1, await api.TokenRequestsAsync());
        Assert.Equal(3, workspace.Assignments.Accounts.Count);
    }
}
