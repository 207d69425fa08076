/*
 * Provides a shared fixture that runs the API and node processes and points HOME at a prepared
 * browser profile, plus tests of account listing, key errors and token renewal against it. The
 * constructor starts each process, reads its output until marker lines give the API URL, the CA
 * file path and the node's start, and then drains the rest in the background. It builds an NSS
 * database trusting that CA and a browser launcher script inside a temporary home, then sets HOME
 * and TELSAVEX_API_URL for the whole process. Dispose puts both variables back, kills both process
 * trees and deletes the temporary home.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TelsaVex.Core;
using Xunit;

namespace TelsaVex.Tests;

/// <summary>
/// Starts the built API stand-in (stubs/telsavex-api: API on a free port, store sites on 443) and the VMess node
/// stand-in (stubs/vmess-node), points WorkspaceApi at them, and gives the browser a HOME whose NSS database trusts
/// the stand-in's CA and whose Playwright cache holds Debian's Chromium, so a launch runs as for a user.
/// </summary>
public sealed class ApiStandIn : IDisposable
{
    /// <summary>
    /// The API key whose accounts are 101 to 103; the other test classes connect with it.
    /// </summary>
    public const string Key = "tvk_demo_3f9a2c7e41b84d0f";
    private readonly Process _process, _node;
    /// <summary>
    /// HOME as it was before the fixture changed it, restored in Dispose; it may be null.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string _browserHome = Directory.CreateTempSubdirectory("telsavex-home-").FullName;
    public HttpClient Admin { get; }

    public ApiStandIn()
    {
        // The stand-in is built by the same configuration as this assembly: <root>/tests/TelsaVex.Tests/bin/<config>/net10.0/.
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        // Five parents up from bin/<config>/net10.0 reach the repository root: net10.0, the
        // configuration, bin, TelsaVex.Tests and tests.
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        // bin.Parent.Name and bin.Name are the configuration and target folder names, so the API
        // dll is taken from the build output that matches this assembly's.
        var dll = Path.Combine(root, "stubs", "telsavex-api", "bin", bin.Parent.Name, bin.Name, "TelsaVex.StandIn.Api.dll");
        // Port 0 in the URL lets the API bind any free port, which is then learned from its
        // output.
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", "http://127.0.0.1:0", "--store-port", "443"]) { RedirectStandardOutput = true })!;
        // Output is read until a line contains "API "; the rest of that line is the base URL, and
        // null means the process ended first.
        var url = Line(_process, "API ") ?? throw new InvalidOperationException("API stand-in did not start: " + dll);
        // The CA line is searched for after the API line, because Line reads forward and never
        // goes back.
        var ca = Line(_process, " CA ")!;
        // The rest of the output is copied away so the process never stalls on a full output pipe.
        _ = _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        _node = Process.Start(new ProcessStartInfo("v2ray", ["-c", Path.Combine(root, "stubs", "vmess-node", "config.json")]) { RedirectStandardOutput = true })!;
        if (Line(_node, " started") is null) throw new InvalidOperationException("v2ray did not start");
        _ = _node.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        // The sql: prefix selects NSS's SQLite database format; nss[4..] cuts those four
        // characters to get the folder to create.
        var nss = "sql:" + Path.Combine(_browserHome, ".pki", "nssdb");
        Directory.CreateDirectory(nss[4..]);
        // A new database with an empty password must exist before the CA is added; trust flags C,,
        // mark it as trusted to issue server certificates.
        Run("certutil", "-d", nss, "-N", "--empty-password");
        Run("certutil", "-d", nss, "-A", "-t", "C,,", "-n", "TelsaVex Stand-in CA", "-i", ca);
        // A shell script placed at the path checked for the browser forwards all its arguments to
        // the system chromium command.
        var chrome = Path.Combine(_browserHome, ".cache", "ms-playwright", "chromium-1255", "chrome-linux64", "chrome");
        Directory.CreateDirectory(Path.GetDirectoryName(chrome)!);
        File.WriteAllText(chrome, "#!/bin/sh\nexec chromium \"$@\"\n");
        // Owner read, write and execute are set so the script can be run.
        File.SetUnixFileMode(chrome, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // HOME is switched only after the database and the script exist, so any browser launched
        // from now on finds this prepared home.
        Environment.SetEnvironmentVariable("HOME", _browserHome);
        Environment.SetEnvironmentVariable("TELSAVEX_API_URL", url);
        Admin = new HttpClient { BaseAddress = new Uri(url + "admin/") };
    }

    /// <summary>The rest of the first output line that holds the marker, or null when the process ends first.</summary>
    private static string? Line(Process process, string marker)
    {
        string? line;
        // Lines without the marker are skipped; the loop stops at the first line holding it or at
        // the end of output.
        while ((line = process.StandardOutput.ReadLine()) is not null && !line.Contains(marker)) { }
        return line?[(line.IndexOf(marker) + marker.Length)..];
    }

    private static void Run(string file, params string[] args)
    {
        using var process = Process.Start(file, args);
        process.WaitForExit();
        // A non-zero exit throws, so the fixture fails instead of going on with a half-built
        // profile.
        if (process.ExitCode != 0) throw new InvalidOperationException(file + " failed");
    }

    /// <summary>
    /// Reads the count of token requests from the admin stats, so a test can measure renewals as a
    /// difference.
    /// </summary>
    public async Task<int> TokenRequestsAsync() =>
        (await Admin.GetFromJsonAsync<JsonElement>("stats")).GetProperty("token_requests").GetInt32();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TELSAVEX_API_URL", null);
        Environment.SetEnvironmentVariable("HOME", _home);
        Admin.Dispose();
        foreach (var process in new[] { _process, _node })
        {
            // Kill(true) ends the whole process tree, and WaitForExit waits for it before the
            // handle is disposed.
            process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
        Directory.Delete(_browserHome, recursive: true);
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
        // The manifest is serialised with its own property names, so Id, Name, Launchable and
        // BlockedReason are read exactly as written.
        var accounts = JsonSerializer.SerializeToElement(workspace.Manifest()).GetProperty("accounts").EnumerateArray()
            .Select(a => $"{a.GetProperty("Id")} {a.GetProperty("Name")} {a.GetProperty("Launchable")} {a.GetProperty("BlockedReason")}");
        Assert.Equal(expected, string.Join(",", accounts));
    }

    [Fact]
    public async Task WrongKeyFailsWithTheServersError()
    {
        await using var workspace = new Workspace();
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => workspace.ConnectAsync("tvk_wrong"));
        // The exception carries the server's own error text as its message and the 401 status.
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
        // Exactly one new token request shows the refresh authenticated once more, and the three
        // accounts read next show the refresh then succeeded.
        Assert.Equal(before + 1, await api.TokenRequestsAsync());
        Assert.Equal(3, workspace.Assignments.Accounts.Count);
    }
}
