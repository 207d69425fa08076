/*
 * Exercises the Chromium runtime helpers against files written under a per-test temporary
 * directory: executable discovery across several install roots, hash-and-key verification of an
 * extension bundle, and a real Chromium launch over its pipe. xUnit creates a new class instance
 * for each test, so each test gets its own _root. Dispose deletes that whole tree afterwards.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using EzBrowser.Core;
using Xunit;

namespace TelsaVex.Tests;

public sealed class ChromiumRuntimeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("wt4-chromium-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates the parent directories first, so one call can lay out nested paths such as
    /// chromium-1255/chrome-linux-arm64/chrome. Returns the full path so tests can compare against
    /// it.
    /// </summary>
    private string Write(string relative, string text)
    {
        string path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void FindExecutableTakesTheFirstRootWithALinuxChromiumNewestRevisionFirst()
    {
        // Root a holds Linux revisions 999 and 1255 and a Windows-only 2000; the expected pick is
        // 1255, so the newer Windows build is ignored. Root b's 3000 is never reached because a
        // already has a match. The missing root is listed first to show that an absent directory
        // is passed over.
        Write("a/chromium-999/chrome-linux64/chrome", "");
        string newest = Write("a/chromium-1255/chrome-linux-arm64/chrome", "");
        Write("a/chromium-2000/chrome-win64/chrome.exe", "");
        Write("b/chromium-3000/chrome-linux64/chrome", "");
        string[] roots = [Path.Combine(_root, "missing"), Path.Combine(_root, "a"), Path.Combine(_root, "b")];

        Assert.Equal(newest, ChromiumRuntime.FindExecutable(roots, ChromiumPlatform.Linux));
        // Root a has no macOS build, so the lookup yields null instead of returning a build for
        // another platform.
        Assert.Null(ChromiumRuntime.FindExecutable([Path.Combine(_root, "a")], ChromiumPlatform.MacOS));
    }

    private const string Key = "MIIBIjANBgkq";

    [Theory]
    [InlineData(null, Key)]
    [InlineData("worker.js", Key)]
    [InlineData(null, "OTHERKEY")]
    public void VerifyPassesOnlyAnIntactBundleWithThePinnedKey(string? changed, string key)
    {
        // The hashes are taken from the untouched files. When a case then rewrites worker.js, its
        // recorded hash no longer matches.
        Write("ext/manifest.json", $$"""{"manifest_version":3,"key":"{{Key}}"}""");
        Write("ext/worker.js", "self.ok = 1;");
        Dictionary<string, string> hashes = new()
        {
            ["manifest.json"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(_root, "ext/manifest.json")))),
            ["worker.js"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(_root, "ext/worker.js"))))
        };
        if (changed is not null) Write("ext/" + changed, "self.ok = 2;");
        string extension = Path.Combine(_root, "ext");

        // Intact files with the manifest's own key must pass. A changed file, or a key other than
        // the manifest's, must throw with the reinstall message.
        if (changed is null && key == Key) ExtensionBundle.Verify(extension, hashes, key);
        else Assert.Contains("请重新安装工作舱后重试", Assert.Throws<InvalidOperationException>(() => ExtensionBundle.Verify(extension, hashes, key)).Message);
    }

    [Fact]
    public async Task ChromiumStartsOverThePipeWithOnePageAndDisposeEndsIt()
    {
        // The manifest declares a service worker, so starting the browser also loads a background
        // script from the extension directory.
        Write("ext/manifest.json", """{"manifest_version":3,"name":"t","version":"1","background":{"service_worker":"worker.js"}}""");
        Write("ext/worker.js", "self.ok = 1;");
        string profile = Path.Combine(_root, "profile");
        ChromiumProfile.Prepare(new ChromiumProfileOptions { Directory = profile, AcceptLanguage = "en-US,en" });

        ChromiumProcess browser = await ChromiumProcess.StartAsync("chromium", profile, Path.Combine(_root, "ext"), "", "en-US",
            "UTC", false, CancellationToken.None, startupUrl: "about:blank");
        Process process = browser.Process;
        // The pid is captured before disposal so it can be checked afterwards. GetProcessById
        // throws ArgumentException for a pid with no running process.
        int pid = process.Id;
        try
        {
            Assert.Equal(1, await browser.PageCountAsync());
        }
        finally
        {
            await browser.DisposeAsync();
        }
        // Disposal must end Chromium without Killed being set, and the pid must be gone
        // afterwards.
        Assert.False(browser.Killed);
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
    }
}
