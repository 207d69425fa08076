namespace EzBrowser.Core;

public sealed class ChromiumProfileOptions
{
    public required string Directory { get; init; }
    public string AcceptLanguage { get; init; } = "";
    public IReadOnlyList<string> PinnedExtensionIds { get; init; } = [];
}

public static class ChromiumProfile
{
    public static void Prepare(ChromiumProfileOptions options) => throw new NotImplementedException();
}
