/*
 * Pure-logic tests of client-side rules that start no processes and use no network. They cover the
 * Chinese progress text for installer downloads, duration wording, a sliding-window transfer-rate
 * meter, validation of a local SOCKS5 proxy, the outbound list built for a node (vnext plus an
 * optional chained proxySettings), and the Accept-Language choice by region.
 */
using System.Text.Json;
using TelsaVex.Client.Models;
using TelsaVex.Core;

namespace TelsaVex.Tests;

public class ClientRulesTests
{
    /// <summary>
    /// In the first downloading row, 1048576 of 4194304 bytes reads as 1.0 / 4.0 MB and 25%, and
    /// the remaining 3145728 bytes at 1572864 B/s take 2 s. With a total of 0, the size, percent
    /// and remaining time are dropped, and 512000 B/s reads as 500 KB/s. The fixed 2 and 3 are the
    /// retry attempt and limit, and received 0 switches the retry wording from resuming at a size
    /// to downloading again.
    /// </summary>
    [Theory]
    [InlineData(InstallerDownloadPhase.Connecting, 0, 0, null, "正在连接下载服务器（客户端 v1.2.0）…")]
    [InlineData(InstallerDownloadPhase.Downloading, 1048576, 4194304, 1572864.0, "正在下载 客户端 v1.2.0 · 1.0 / 4.0 MB（25%） · 1.5 MB/s · 剩余约 2 秒")]
    [InlineData(InstallerDownloadPhase.Downloading, 1048576, 0, 512000.0, "正在下载 客户端 v1.2.0 · 1.0 MB · 500 KB/s")]
    [InlineData(InstallerDownloadPhase.Retrying, 1572864, 4194304, null, "中断。正在从 1.5 MB 处续传（第 2/3 次重试）…")]
    [InlineData(InstallerDownloadPhase.Retrying, 0, 4194304, null, "中断。正在重新下载（第 2/3 次重试）…")]
    [InlineData(InstallerDownloadPhase.Verifying, 0, 0, null, "正在校验 客户端 v1.2.0 安装包…")]
    public void Describe_words_each_phase(InstallerDownloadPhase phase, long received, long total, double? rate, string expected) =>
        Assert.Equal(expected, new InstallerDownloadProgress(phase, "1.2.0", received, total, rate, 2, 3, "中断。").Describe());

    /// <summary>
    /// 0.2 s reads as 1 秒 and 59.2 s as 1 分 0 秒, so partial seconds round up. 3725 s (1 h 2 min 5
    /// s) reads as hours and minutes only.
    /// </summary>
    [Theory]
    [InlineData(0.2, "1 秒")]
    [InlineData(59.2, "1 分 0 秒")]
    [InlineData(3725, "1 小时 2 分")]
    public void Duration_rounds_up_and_changes_units(double seconds, string expected) =>
        Assert.Equal(expected, InstallerDownloadProgress.Duration(TimeSpan.FromSeconds(seconds)));

    [Fact]
    public void TransferRateMeter_reads_the_window_only()
    {
        // The window is 2 s. At 0.5 s the rate is still null. At 1 s it is (1000-0)/1 = 1000. At 3
        // s the samples before 1 s have aged out, giving (5000-1000)/2 = 2000. At 4 s only the 3 s
        // sample remains, giving (9000-5000)/1 = 4000. A count of 100 after 9000 reads as 0, never
        // as a negative rate.
        var meter = new TransferRateMeter(TimeSpan.FromSeconds(2));
        Assert.Null(meter.Sample(TimeSpan.Zero, 0));
        Assert.Null(meter.Sample(TimeSpan.FromSeconds(0.5), 100));
        Assert.Equal(1000, meter.Sample(TimeSpan.FromSeconds(1), 1000));
        Assert.Equal(2000, meter.Sample(TimeSpan.FromSeconds(3), 5000));
        Assert.Equal(4000, meter.Sample(TimeSpan.FromSeconds(4), 9000));   // samples older than 2 s are gone
        Assert.Equal(0, meter.Sample(TimeSpan.FromSeconds(5), 100));        // a count going backwards reads 0
    }

    /// <summary>
    /// A disabled proxy passes whatever host and port it holds. An enabled proxy fails on a blank
    /// host, on port 0, and on a host containing a space or '!'; each failure must be an
    /// ArgumentException.
    /// </summary>
    [Theory]
    [InlineData(false, "", 0, true)]
    [InlineData(true, "127.0.0.1", 7890, true)]
    [InlineData(true, "proxy.local", 65535, true)]
    [InlineData(true, " ", 7890, false)]
    [InlineData(true, "127.0.0.1", 0, false)]
    [InlineData(true, "bad host!", 7890, false)]
    public void ValidateProxy_checks_an_enabled_proxy_only(bool enabled, string host, int port, bool valid)
    {
        var proxy = new LocalSocks5ProxySettings { Enabled = enabled, Host = host, Port = port };
        var error = Record.Exception(() => Workspace.ValidateProxy(proxy));
        Assert.Equal(valid, error is null);
        if (!valid) Assert.IsType<ArgumentException>(error);
    }

    /// <summary>
    /// Without a front proxy there is one outbound for the node. With one enabled, a second
    /// outbound is added and the node's proxySettings.tag names it, chaining the two. An empty
    /// username leaves the SOCKS users as null instead of an array.
    /// </summary>
    [Theory]
    [InlineData(false, "", 1)]
    [InlineData(true, "", 2)]
    [InlineData(true, "user", 2)]
    public void BuildOutbounds_chains_the_node_through_an_enabled_front_proxy(bool enabled, string user, int count)
    {
        var node = new ProxyConfiguration { Address = "10.9.8.7", Port = 10086, Uuid = "u-1" };
        var local = new LocalSocks5ProxySettings { Enabled = enabled, Username = user, Password = "p" };
        var outbounds = JsonSerializer.SerializeToElement(ProxyProcess.BuildOutbounds(node, local));
        Assert.Equal(count, outbounds.GetArrayLength());
        var vnext = outbounds[0].GetProperty("settings").GetProperty("vnext")[0];
        Assert.Equal("u-1", vnext.GetProperty("users")[0].GetProperty("id").GetString());
        Assert.Equal(enabled, outbounds[0].TryGetProperty("proxySettings", out var chain));
        if (!enabled) return;
        Assert.Equal(outbounds[1].GetProperty("tag").GetString(), chain.GetProperty("tag").GetString());
        var users = outbounds[1].GetProperty("settings").GetProperty("servers")[0].GetProperty("users");
        Assert.Equal(user == "" ? JsonValueKind.Null : JsonValueKind.Array, users.ValueKind);
    }

    /// <summary>
    /// The region is trimmed and case-folded, so " br " gives pt-BR. An unknown region falls back
    /// to en-US. A non-blank configured list wins after trimming, while a whitespace-only one
    /// counts as unset. The primary language is the first entry of the chosen list.
    /// </summary>
    [Theory]
    [InlineData(" br ", null, "pt-BR,pt,en", "pt-BR")]
    [InlineData("ZZ", null, "en-US,en", "en-US")]
    [InlineData("BR", "  fr-FR,fr ", "fr-FR,fr", "fr-FR")]
    [InlineData("BR", " ", "pt-BR,pt,en", "pt-BR")]
    public void LanguagePolicy_prefers_configured_then_region_then_default(string region, string? configured, string accept, string primary)
    {
        Assert.Equal(accept, LanguagePolicy.AcceptLanguage(region, configured));
        Assert.Equal(primary, LanguagePolicy.PrimaryLanguage(region, configured));
    }
}
