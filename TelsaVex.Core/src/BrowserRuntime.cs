/*
 * Locates, installs and launches the Chromium browser the program drives. Configure points
 * Playwright's environment variables at a bundled runtime when one exists. EnsureInstalledAsync
 * runs the Playwright installer only when FindChromiumExecutable finds nothing.
 * ChromiumExecutableAsync returns the found path or throws. StartVerifiedAsync starts a browser
 * and checks its extension runtime, reloading and relaunching once before giving up.
 */
namespace TelsaVex.Core
{
    using EzBrowser.Core;

    public static class BrowserRuntime
    {
        public static async Task<ChromiumProcess> StartVerifiedAsync(string executable, string profile, string extension, string proxy, string language, string timezone, bool darkMode, CancellationToken token, bool ignoreCertificateErrors = false, string startupUrl = null)
        {
            ProfilePreparer.VerifyExtension(extension);
            ChromiumProcess browser = null;
            try
            {
                // At most two launches. If the first reports a stale extension runtime, the
                // extension is reloaded and the browser closed before the second launch is
                // checked.
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    browser = await ChromiumProcess.StartAsync(executable, profile, extension, proxy, language, timezone, darkMode, token, ignoreCertificateErrors, startupUrl);
                    if (await ExtensionSession.IsCurrentRuntimeAsync(browser.Cdp, token))
                    {
                        return browser;
                    }
                    // A first mismatch falls through to the reload and restart below; a mismatch
                    // on the second attempt throws here instead.
                    if (attempt != 0)
                    {
                        throw new InvalidOperationException("扩展升级校验失败，请重新安装工作舱后重试。");
                    }
                    await new ChromiumExtension(browser.Cdp, ProfilePreparer.ExtensionId, "worker.js").ReloadForRestartAsync(token);
                    await browser.DisposeAsync();
                    // Clearing the reference stops the catch block from disposing a browser that
                    // was already disposed.
                    browser = null;
                }
                // Reached only if the loop ends without returning or throwing, which the attempt
                // check above prevents.
                throw new InvalidOperationException("extension_runtime_mismatch");
            }
            catch
            {
                // Any failure, cancellation included, closes the browser still held before the
                // exception is rethrown.
                if (browser != null)
                {
                    await browser.DisposeAsync();
                }
                throw;
            }
        }

        public static string BundledRoot
        {
            get
            {
                // For a base directory X/MacOS/ this resolves to X/Resources, the sibling folder
                // of a macOS app bundle.
                var resources = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources"));
                // Only macOS with a runtime subfolder under Resources uses it; every other case
                // falls back to the base directory.
                if (!OperatingSystem.IsMacOS() || !Directory.Exists(Path.Combine(resources, "runtime")))
                {
                    return AppContext.BaseDirectory;
                }
                return resources;
            }
        }

        public static string ExtensionDirectory
        {
            get
            {
                // A folder beside the executable wins. The bundled one is used only if it exists;
                // otherwise the local path is returned even though it is missing.
                var local = Path.Combine(AppContext.BaseDirectory, "extension");
                if (Directory.Exists(local))
                {
                    return local;
                }
                var bundled = Path.Combine(BundledRoot, "extension");
                return Directory.Exists(bundled) ? bundled : local;
            }
        }

        public static void Configure()
        {
            // The variable is set only when the bundled folder exists. Otherwise any existing
            // value, or Playwright's default location, stays in effect.
            var browsers = Path.Combine(BundledRoot, "runtime", "browsers");
            if (Directory.Exists(browsers))
            {
                Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", browsers);
            }
            // The driver search is redirected only on macOS, and only when the bundle root holds a
            // .playwright folder.
            if (OperatingSystem.IsMacOS() && Directory.Exists(Path.Combine(BundledRoot, ".playwright")))
            {
                Environment.SetEnvironmentVariable("PLAYWRIGHT_DRIVER_SEARCH_PATH", BundledRoot);
            }
        }

        public static async Task EnsureInstalledAsync(IProgress<string> progress, CancellationToken token)
        {
            // Gate serializes installs so concurrent callers never run the installer together. A
            // waiting caller then finds the executable and returns early.
            await Gate.WaitAsync(token);
            try
            {
                // Configure runs first so the search, and the installer, use the bundled browsers
                // path when there is one.
                Configure();
                if (FindChromiumExecutable() != null)
                {
                    return;
                }
                progress?.Report("首次运行：正在安装 Chromium 浏览器…");
                // The token is not passed to the installer, so cancellation is noticed only after
                // it finishes.
                var status = await Task.Run(() => Microsoft.Playwright.Program.Main(new[] { "install", "chromium", "--no-shell" }));
                token.ThrowIfCancellationRequested();
                if (status != 0)
                {
                    throw new InvalidOperationException("浏览器安装失败，请检查网络或重新安装客户端。");
                }
            }
            finally
            {
                Gate.Release();
            }
        }

        public static Task<string> ChromiumExecutableAsync(CancellationToken token = default)
        {
            Configure();
            token.ThrowIfCancellationRequested();
            // The lookup is synchronous; the task is already completed when returned.
            return Task.FromResult(FindChromiumExecutable() ?? throw new InvalidOperationException("未找到已安装的 Chromium。"));
        }

        private static string FindChromiumExecutable()
        {
            // Search order is the environment variable, then the bundled browsers folder, then the
            // per-user Playwright cache. After Configure, the first two can name the same folder.
            var roots = new List<string>();
            var configured = Environment.GetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH");
            if (!string.IsNullOrWhiteSpace(configured))
            {
                roots.Add(configured);
            }
            roots.Add(Path.Combine(BundledRoot, "runtime", "browsers"));
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            roots.Add(OperatingSystem.IsMacOS()
                ? Path.Combine(home, "Library", "Caches", "ms-playwright")
                : Path.Combine(home, ".cache", "ms-playwright"));
            // The program runs on macOS and Linux only (XrayProvisioner.Rid), so every other host is Linux.
            return ChromiumRuntime.FindExecutable(roots, OperatingSystem.IsMacOS() ? ChromiumPlatform.MacOS : ChromiumPlatform.Linux);
        }

        /// <summary>
        /// A single-slot semaphore shared by every EnsureInstalledAsync call.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new(1);
    }
}
