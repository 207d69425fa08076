using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace EzBrowser.Core;

public sealed record EgressProof(string ExpectedIpSha256, string ObservedIpSha256, DateTimeOffset CheckedAt,
    DateTimeOffset ExpiresAt, string Probe);

/// <summary>Proves that traffic through the local SOCKS port leaves at the node's address.</summary>
public sealed class EgressVerifier(int localPort, string expectedAddress) : IDisposable
{
    // TELSAVEX_EGRESS_PROBE_URL points the check at another IP echo (the stand-in's https://ip.echo.test/);
    // the default is a public one that answers the caller's address as plain text.
    private static string Probe =>
        Environment.GetEnvironmentVariable("TELSAVEX_EGRESS_PROBE_URL") is { Length: > 0 } url ? url : "https://api.ipify.org/";

    // socks5 hands the probe's host name to the proxy, so the node resolves it, not this machine.
    private readonly HttpClient http = new(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{localPort}") })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    // A host-name node is held to the resolved address that matched, once one has.
    private string expected = expectedAddress;

    public string ExpectedHash => Hash(expected);

    public async Task<EgressProof> VerifyAsync(CancellationToken token = default)
    {
        var text = (await http.GetStringAsync(Probe, token)).Trim();
        if (!IPAddress.TryParse(text, out var observed)) throw new InvalidOperationException("出口检测未返回有效的 IP 地址。");
        var candidates = IPAddress.TryParse(expectedAddress, out var ip) ? [ip] : await Dns.GetHostAddressesAsync(expectedAddress, token);
        if (!candidates.Contains(observed)) throw new InvalidOperationException("代理出口地址与节点地址不一致，已阻止打开店铺。");
        expected = observed.ToString();
        var checkedAt = DateTimeOffset.UtcNow;
        // A proof stands for ten minutes; a caller wanting a newer one verifies again.
        return new EgressProof(ExpectedHash, Hash(observed.ToString()), checkedAt, checkedAt.AddMinutes(10), Probe);
    }

    private static string Hash(string address) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(address)));

    public void Dispose() => http.Dispose();
}
