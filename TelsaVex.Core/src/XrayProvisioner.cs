/*
 * Finds or installs the xray executable for the current platform. A static semaphore lets only one
 * caller run this at a time. The version, plus an asset name and SHA-256 for each runtime id, come
 * from an embedded lock manifest. A bundled copy is used first, then one installed earlier in a
 * private directory keyed by version and runtime id. Otherwise the release archive is downloaded,
 * its hash is checked, the xray entry is extracted to a temporary file and made user-executable,
 * and the file is moved into place. The archive is deleted whether installation succeeds or fails.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using EzBrowser.Core;

namespace TelsaVex.Core;

public static class XrayProvisioner
{
    /// <summary>
    /// Only osx-arm64, linux-x64 and linux-arm64 are recognized; any other platform throws,
    /// including Intel macOS and Windows.
    /// </summary>
    public static string Rid => OperatingSystem.IsMacOS()
        ? (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : throw new PlatformNotSupportedException("支持 Apple Silicon macOS 与 x64/ARM64 Linux。"))
        : RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 when OperatingSystem.IsLinux() => "linux-x64",
            Architecture.Arm64 when OperatingSystem.IsLinux() => "linux-arm64",
            _ => throw new PlatformNotSupportedException("支持 Apple Silicon macOS 与 x64/ARM64 Linux。")
        };
    /// <summary>
    /// Serializes installs so concurrent callers never write the same archive or executable path at
    /// once.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);
    public static async Task<string> EnsureInstalledAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            await using var resource = typeof(XrayProvisioner).Assembly
                .GetManifestResourceStream("TelsaVex.Core.runtime-lock.json")!;
            using var manifest = await JsonDocument.ParseAsync(resource, cancellationToken: cancellationToken);
            var version = manifest.RootElement.GetProperty("version").GetString()!;
            // Rid is read here, before the bundled-copy check, so an unsupported platform throws
            // even when a bundled executable exists.
            var platform = manifest.RootElement.GetProperty("platforms").GetProperty(Rid);

            var bundled = Path.Combine(BrowserRuntime.BundledRoot, "runtime", "xray", "xray");
            if (File.Exists(bundled)) return bundled;

            // The version and runtime id are in the path, so a new manifest version installs next
            // to older copies and does not replace them.
            var root = LocalState.PrivateDirectory(Path.Combine(LocalState.Root, "runtime", "xray", version, Rid));
            var executable = Path.Combine(root, "xray");
            // Only the file's presence is checked for an existing install.
            if (File.Exists(executable)) return executable;
            progress?.Report("正在安装代理运行时…");
            var archivePath = Path.Combine(root, "download.zip");
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                using var response = await http.GetAsync(
                    "https://github.com/XTLS/Xray-core/releases/download/" + version + "/" + platform.GetProperty("asset").GetString(),
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                await using (var output = File.Create(archivePath))
                    await response.Content.CopyToAsync(output, cancellationToken);
                await using (var input = File.OpenRead(archivePath))
                {
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken));
                    if (!hash.Equals(platform.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("代理组件校验失败。");
                }
                using var archive = ZipFile.OpenRead(archivePath);
                var entry = archive.GetEntry("xray") ?? throw new InvalidOperationException("代理组件不完整。");
                // Extracting to a .tmp file and then moving it means the check for an existing
                // install never sees a half-written executable.
                entry.ExtractToFile(executable + ".tmp", overwrite: true);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(
                        executable + ".tmp",
                        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                File.Move(executable + ".tmp", executable, overwrite: true);
                return executable;
            }
            finally
            {
                File.Delete(archivePath);
            }
        }
        finally
        {
            Gate.Release();
        }
    }
}
