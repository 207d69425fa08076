using System.Security.Cryptography;
using System.Text.Json;

namespace EzBrowser.Core;

public static class ExtensionBundle
{
    /// <summary>Each listed file matches its SHA-256 and manifest.json carries the public key.</summary>
    public static void Verify(string path, IReadOnlyDictionary<string, string> hashes, string publicKey)
    {
        foreach ((string file, string hash) in hashes)
        {
            string full = Path.Combine(path, file);
            if (!File.Exists(full) ||
                !string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(full))), hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"扩展文件校验失败（{file}），请重新安装工作舱后重试。");
        }
        // The key fixes the extension id, so a bundle signed with another key would run under another id.
        string manifest = Path.Combine(path, "manifest.json");
        if (!File.Exists(manifest)) throw new InvalidOperationException("扩展缺少 manifest.json，请重新安装工作舱后重试。");
        using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(manifest));
        if (!document.RootElement.TryGetProperty("key", out JsonElement key) || key.ValueKind != JsonValueKind.String ||
            key.GetString() != publicKey)
            throw new InvalidOperationException("扩展公钥校验失败，请重新安装工作舱后重试。");
    }
}
