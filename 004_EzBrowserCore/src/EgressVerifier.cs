namespace EzBrowser.Core;

public sealed record EgressProof(string ExpectedIpSha256, string ObservedIpSha256, DateTimeOffset CheckedAt,
    DateTimeOffset ExpiresAt, string Probe);

/// <summary>Proves that traffic through the local SOCKS port leaves at the node's address.</summary>
public sealed class EgressVerifier(int localPort, string expectedAddress) : IDisposable
{
    public string ExpectedHash => throw new NotImplementedException();
    public Task<EgressProof> VerifyAsync(CancellationToken token = default) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
