using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using TelsaVex.Core;

namespace TelsaVex.Tests;

[Collection("workspace")]
public sealed class UpdateDownloadTests(ApiStandIn api) : IClassFixture<ApiStandIn>
{
    /// <summary>
    /// Progress may arrive from other threads, so Report adds to the list under a lock on it.
    /// </summary>
    sealed class Reports : IProgress<InstallerDownloadProgress>
    {
        public readonly List<InstallerDownloadProgress> Items = [];
        public void Report(InstallerDownloadProgress value) { lock (Items) Items.Add(value); }
    }

    async Task<(string Path, Reports Reports, string Sha256)> DownloadAsync(string faults)
    {
        (await api.Admin.PostAsync("update-faults?" + faults, null)).EnsureSuccessStatusCode();
        await using var workspace = new Workspace();
        await workspace.ConnectAsync(ApiStandIn.Key);
        var update = await workspace.CheckUpdateAsync(CancellationToken.None);
        Assert.True(Version.Parse(update.LatestVersion) > Version.Parse(WorkspaceApi.Version));
        var reports = new Reports();
        return (await workspace.DownloadUpdateAsync(update, reports, CancellationToken.None), reports, update.Sha256);
    }

    static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public async Task DownloadsAndVerifiesTheInstaller()
    {
        var (path, reports, sha) = await DownloadAsync("");
        Assert.Equal(sha, Sha256(path));
        // Distinct keeps first-appearance order, so the phases must come in exactly this order
        // with no Retrying.
        var phases = reports.Items.Select(r => r.Phase).Distinct().ToArray();
        Assert.Equal([InstallerDownloadPhase.Connecting, InstallerDownloadPhase.Downloading, InstallerDownloadPhase.Verifying], phases);
        File.Delete(path);
    }

    [Fact]
    public async Task ADroppedDownloadResumesFromTheReceivedBytes()
    {
        // The range-request count is read first so the test can demand exactly one more after the
        // drop.
        var ranges = (await api.Admin.GetFromJsonAsync<JsonElement>("stats")).GetProperty("range_requests").GetInt32();
        var (path, reports, sha) = await DownloadAsync("drop_once=true");
        var retry = Assert.Single(reports.Items, r => r.Phase == InstallerDownloadPhase.Retrying);
        // A retry that starts after some bytes arrived, plus one extra range request, shows the
        // download resumed instead of restarting.
        Assert.True(retry.Received > 0);
        Assert.Equal(ranges + 1, (await api.Admin.GetFromJsonAsync<JsonElement>("stats")).GetProperty("range_requests").GetInt32());
        Assert.Equal(sha, Sha256(path));
        File.Delete(path);
    }

    [Fact]
    public async Task AWrongDigestLeavesNoFile()
    {
        // A WorkspaceApi is built only to read where downloads are saved.
        var folder = new WorkspaceApi("k", "d").DownloadFolder;
        var before = Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0;
        await Assert.ThrowsAsync<InstallerVerificationException>(() => DownloadAsync("wrong_digest=true"));
        // The failed verification must leave the folder's file count unchanged.
        Assert.Equal(before, Directory.GetFiles(folder).Length);
    }
}
