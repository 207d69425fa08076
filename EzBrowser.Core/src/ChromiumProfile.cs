using System.Text.Json.Nodes;

namespace EzBrowser.Core;

public sealed class ChromiumProfileOptions
{
    public required string Directory { get; init; }
    public string AcceptLanguage { get; init; } = "";
    public IReadOnlyList<string> PinnedExtensionIds { get; init; } = [];
}

public static class ChromiumProfile
{
    /// <summary>
    /// Writes Default/Preferences under the profile directory, creating the folder first. The
    /// pinned list is always rewritten, so an empty PinnedExtensionIds clears any saved pins.
    /// </summary>
    public static void Prepare(ChromiumProfileOptions options)
    {
        string preferences = Path.Combine(options.Directory, "Default", "Preferences");
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(preferences)!);
        // Only the keys set here change; everything else Chromium or the user saved stays.
        JsonObject root = File.Exists(preferences) ? JsonNode.Parse(File.ReadAllText(preferences))!.AsObject() : [];
        // An empty AcceptLanguage leaves any saved value in place.
        if (options.AcceptLanguage.Length > 0) Section(root, "intl")["accept_languages"] = options.AcceptLanguage;
        Section(root, "extensions")["pinned_extensions"] = new JsonArray([.. options.PinnedExtensionIds.Select(id => JsonValue.Create(id))]);
        File.WriteAllText(preferences, root.ToJsonString());
    }

    private static JsonObject Section(JsonObject root, string name)
    {
        // A key holding a non-object value is replaced by an empty object.
        if (root[name] is JsonObject section) return section;
        return (JsonObject)(root[name] = new JsonObject());
    }
}
