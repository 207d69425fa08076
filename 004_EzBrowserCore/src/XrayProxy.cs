namespace EzBrowser.Proxy.Xray;

/// <summary>An Xray process with a SOCKS inbound on loopback and the outbounds it was given.</summary>
public sealed class XrayProxy : IAsyncDisposable
{
    public int LocalPort { get; private set; }
    public bool IsRunning => throw new NotImplementedException();

    public static Task<XrayProxy> StartAsync(string executable, object[] outbounds, CancellationToken token) =>
        throw new NotImplementedException();

    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
