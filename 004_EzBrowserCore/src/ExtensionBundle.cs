namespace EzBrowser.Core;

public static class ExtensionBundle
{
    /// <summary>Each listed file matches its SHA-256 and manifest.json carries the public key.</summary>
    public static void Verify(string path, IReadOnlyDictionary<string, string> hashes, string publicKey) =>
        throw new NotImplementedException();
}
