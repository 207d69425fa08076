/*
 * Keeps per-user state under a TelsaVex folder in local application data. Files are written by
 * atomic replace, with owner-only permissions on non-Windows systems. The class also issues a
 * persistent device ID, a random bridge token and a single-instance lock, whose returned stream
 * must stay open for the lock to hold.
 */
using System.IO;
using System.Text.Json;

namespace TelsaVex.Core;

public static class LocalState
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TelsaVex");

    public static string PrivateDirectory(string path)
    {
        Directory.CreateDirectory(path);
        // On Unix the mode is applied even when the directory already existed, resetting it to
        // owner-only read/write/execute.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    public static void WritePrivate(string path, string text)
    {
        PrivateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a unique sibling file and then moving it over the target means readers see
        // either the old content or the complete new text. CreateNew fails rather than reuse an
        // existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temporary, options))
            using (var writer = new StreamWriter(stream)) writer.Write(text);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static string DeviceId()
    {
        // The device ID lives under the user profile in .telsavex, outside Root.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".telsavex", "device-id");
        if (File.Exists(path) && !string.IsNullOrWhiteSpace(File.ReadAllText(path)))
            return File.ReadAllText(path).Trim();
        // A missing or whitespace-only file triggers a new ID. The prefix is "mac-" on macOS and
        // "linux-" on every other system.
        var value = (OperatingSystem.IsMacOS() ? "mac-" : "linux-") + Guid.NewGuid().ToString("N");
        WritePrivate(path, value);
        return value;
    }
    public static string BridgePath => Path.Combine(Root, "agent-bridge.json");

    public static string NewBridgeToken() =>
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static FileStream AcquireInstance()
    {
        PrivateDirectory(Root);
        // FileShare.None makes a second process's open fail with IOException, which becomes the
        // "already running" message. The lock lasts while the caller holds the stream.
        try { return new FileStream(Path.Combine(Root, "workspace.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new InvalidOperationException("TelsaVex 已在运行。请使用已打开的工作舱，或先退出本机 Bridge。"); }
    }

    /// <summary>
    /// Records port, token and a UTC timestamp at BridgePath.
    /// </summary>
    public static void SaveBridge(int port, string token) =>
        WritePrivate(BridgePath, JsonSerializer.Serialize(new { port, token, updatedAt = DateTimeOffset.UtcNow }));
}
