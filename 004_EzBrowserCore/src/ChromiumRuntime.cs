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
    public static string? FindExecutable(IEnumerable<string> roots, ChromiumPlatform platform) =>
        throw new NotImplementedException();
}
