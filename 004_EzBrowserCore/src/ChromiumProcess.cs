using System.Diagnostics;

namespace EzBrowser.Core;

/// <summary>A Chromium child process spoken to over the DevTools pipe.</summary>
public sealed class ChromiumProcess : IAsyncDisposable
{
    private ChromiumProcess(Process process, CdpClient cdp) { Process = process; Cdp = cdp; }

    public Process Process { get; }
    public CdpClient Cdp { get; }
    public bool Killed { get; private set; }

    public static Task<ChromiumProcess> StartAsync(string executable, string profile, string extension, string proxy,
        string language, string timezone, bool darkMode, CancellationToken token, bool ignoreCertificateErrors = false,
        string? startupUrl = null) => throw new NotImplementedException();

    public Task<int> PageCountAsync(CancellationToken token = default) => throw new NotImplementedException();

    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
