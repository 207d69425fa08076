namespace EzBrowser.Core;

public enum ChromiumPlatform
{
    Linux,
    MacOS,
    Windows
}

public static class ChromiumRuntime
{
    /// <summary>The newest Playwright-installed Chromium under the first root that has one; null when none.</summary>
    public static string? FindExecutable(IEnumerable<string> roots, ChromiumPlatform platform)
    {
        // Playwright installs into chromium-<revision>, its folder inside named by CPU (x64 and arm64).
        string[] layouts = platform switch
        {
            ChromiumPlatform.Linux => ["chrome-linux64/chrome", "chrome-linux-arm64/chrome"],
            ChromiumPlatform.MacOS =>
            [
                "chrome-mac-arm64/Google Chrome for Testing.app/Contents/MacOS/Google Chrome for Testing",
                "chrome-mac-x64/Google Chrome for Testing.app/Contents/MacOS/Google Chrome for Testing"
            ],
            _ => ["chrome-win64/chrome.exe"]
        };
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            // Revisions compare as numbers, so chromium-1255 comes before chromium-999.
            IEnumerable<string> revisions = Directory.GetDirectories(root, "chromium-*")
                .Where(folder => int.TryParse(Path.GetFileName(folder)["chromium-".Length..], out _))
                .OrderByDescending(folder => int.Parse(Path.GetFileName(folder)["chromium-".Length..]));
            foreach (string revision in revisions)
                foreach (string layout in layouts)
                {
                    string executable = Path.Combine(revision, layout);
                    if (File.Exists(executable)) return executable;
                }
        }
        return null;
    }
}
