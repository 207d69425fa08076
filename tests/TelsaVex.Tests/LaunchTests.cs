/*
 * End-to-end launch checks against ApiStandIn through Workspace. A launched session must be active
 * on the store URL with one tab and a process whose command line carries the session id. It must
 * then apply a policy published on the admin API, and after close no process may remain and the
 * server must record client_closed. Blocked and unassigned accounts must be refused with their
 * messages.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using TelsaVex.Core;

namespace TelsaVex.Tests;

[Collection("workspace")]
public sealed class LaunchTests(ApiStandIn api) : IClassFixture<ApiStandIn>
{
    [Fact]
    public async Task LaunchShowsTheStoreAppliesAPublishedPolicyLiveAndCloseEndsEverything()
    {
        await using var workspace = new Workspace();
        await workspace.ConnectAsync(ApiStandIn.Key);
        var session = await workspace.LaunchAsync(101);
        var state = JsonSerializer.SerializeToElement(await session.StateAsync());
        Assert.Equal("active", state.GetProperty("status").GetString());
        Assert.Equal("https://seller.shop-a.test/", state.GetProperty("url").GetString());
        Assert.Equal(1, state.GetProperty("tab_count").GetInt32());
        Assert.True(Xray(session.SessionId));

        (await api.Admin.PostAsync($"sessions/{session.SessionId}/publish", null)).EnsureSuccessStatusCode();
        // The loop waits on new events for up to 40 s until a policy_applied event appears, and
        // the token makes a timeout throw. The server must then report the second snapshot as the
        // applied one.
        using (var wait = new CancellationTokenSource(TimeSpan.FromSeconds(40)))
            while (!session.EventsSince(0).Any(e => e.Type == "policy_applied")) await session.WaitEventsAsync(0, wait.Token);
        var server = await api.Admin.GetFromJsonAsync<JsonElement>($"sessions/{session.SessionId}");
        Assert.Equal(server.GetProperty("snapshots")[1].GetProperty("id").GetString(), server.GetProperty("applied").GetString());

        await session.CloseAsync();
        Assert.False(Xray(session.SessionId));
        var closed = await api.Admin.GetAsync($"sessions/{session.SessionId}");
        Assert.Contains("client_closed", await closed.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData(103u, "账号已被管理员停用")]
    [InlineData(201u, "此账号已不在授权清单中")]
    public async Task LaunchRefusesBlockedAndUnassignedAccounts(uint account, string message)
    {
        await using var workspace = new Workspace();
        await workspace.ConnectAsync(ApiStandIn.Key);
        Assert.Contains(message, (await Assert.ThrowsAnyAsync<Exception>(() => workspace.LaunchAsync(account))).Message);
    }

    /// <summary>
    /// Scans the /proc cmdline of every process for the session id. A process that has exited or
    /// can't be read counts as no match. This relies on Linux /proc.
    /// </summary>
    private static bool Xray(string session) =>
        Process.GetProcesses().Any(p => { try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(session); } catch { return false; } });
}
