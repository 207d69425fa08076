/*
 * Stores SavedSettings as one JSON entry in the operating system's secret store. On macOS it calls
 * the Security framework keychain through P/Invoke, and these blocking calls are moved off the
 * caller's thread with Task.Run. Elsewhere it runs the secret-tool command line. Load, Save and
 * Delete all address the same service/account pair. Load returns null when no entry exists or its
 * text is blank.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelsaVex.Client.Models;

namespace TelsaVex.Core;

public sealed class SavedSettings
{
    public string ApiKey { get; set; } = "";
    public LocalSocks5ProxySettings Proxy { get; set; } = new();
}

public static class SecureSettings
{
    /// <summary>
    /// The service/account pair is the only key for the entry on both backends. Changing either one
    /// orphans settings that are already saved.
    /// </summary>
    private const string Service = "com.telsavex.workspace", Account = "connection", Security = "/System/Library/Frameworks/Security.framework/Security";

    [DllImport(Security, EntryPoint = "SecKeychainFindGenericPassword")]
    private static extern int SecKeychainFindGenericPassword(nint keychain, uint serviceLength, string service, uint accountLength, string account, out uint passwordLength, out nint passwordData, out nint item);
    [DllImport(Security, EntryPoint = "SecKeychainAddGenericPassword")]
    private static extern int SecKeychainAddGenericPassword(nint keychain, uint serviceLength, string service, uint accountLength, string account, uint passwordLength, byte[] passwordData, out nint item);
    [DllImport(Security, EntryPoint = "SecKeychainItemModifyAttributesAndData")]
    private static extern int SecKeychainItemModifyAttributesAndData(nint item, nint attributes, uint length, byte[] data);
    [DllImport(Security, EntryPoint = "SecKeychainItemDelete")]
    private static extern int SecKeychainItemDelete(nint item);
    [DllImport(Security, EntryPoint = "SecKeychainItemFreeContent")]
    private static extern int SecKeychainItemFreeContent(nint attributes, nint data);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint item);

    public static async Task<SavedSettings?> LoadAsync()
    {
        var text = OperatingSystem.IsMacOS()
            ? await Task.Run(ReadKeychain)
            : await SecretToolAsync(["lookup", "service", Service, "account", Account], null, allowMissing: true);
        // A present but malformed value is not caught here, so the deserializer's JsonException
        // reaches the caller.
        return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<SavedSettings>(text);
    }

    public static async Task SaveAsync(SavedSettings settings)
    {
        var value = JsonSerializer.Serialize(settings);
        if (OperatingSystem.IsMacOS()) { await Task.Run(() => WriteKeychain(value)); return; }
        // The JSON goes to secret-tool on standard input, not as an argument. The label is given
        // only on store.
        await SecretToolAsync(["store", "--label=TelsaVex 店铺工作舱", "service", Service, "account", Account], value);
    }

    public static async Task DeleteAsync()
    {
        // Passing null makes WriteKeychain delete the item, or do nothing if none exists.
        if (OperatingSystem.IsMacOS()) { await Task.Run(() => WriteKeychain(null)); return; }
        await SecretToolAsync(["clear", "service", Service, "account", Account], null, allowMissing: true);
    }

    /// <summary>
    /// Runs secret-tool with arguments passed individually, with no shell quoting. Output is
    /// returned with trailing newlines trimmed. When allowMissing is set, exit code 1 with empty
    /// stderr counts as "no entry" and gives null. Any other failure, or hitting the 30-second
    /// limit, throws InvalidOperationException.
    /// </summary>
    private static async Task<string?> SecretToolAsync(string[] args, string? input, bool allowMissing = false)
    {
        var start = new ProcessStartInfo("secret-tool") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        Process process;
        // A Win32Exception here means the executable could not be launched, so it becomes a
        // user-facing error about the missing keyring tool.
        try { process = Process.Start(start) ?? throw new InvalidOperationException(); }
        catch (System.ComponentModel.Win32Exception) { throw new InvalidOperationException("系统密钥环不可用，请安装 libsecret-tools 并解锁密钥环。连接仍可在本次运行中使用。"); }
        using (process)
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
        {
            // Both output streams start draining before stdin is written, so a full pipe cannot
            // stall the child while this method waits on it.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token); var error = process.StandardError.ReadToEndAsync(timeout.Token);
            // Closing stdin signals end of input so store can finish. For example, a lookup of an
            // absent entry exits with 1 and empty stderr: with allowMissing that returns null,
            // otherwise it throws.
            try { if (input is not null) await process.StandardInput.WriteAsync(input.AsMemory(), timeout.Token); process.StandardInput.Close(); await process.WaitForExitAsync(timeout.Token); var result = await output; _ = await error; if (process.ExitCode == 0) return result.TrimEnd('\n'); if (allowMissing && process.ExitCode == 1 && string.IsNullOrWhiteSpace(await error)) return null; throw new InvalidOperationException("无法访问系统密钥环，请先解锁后重试。密钥未保存到磁盘。"); }
            catch (OperationCanceledException) { try { process.Kill(true); } catch { } throw new InvalidOperationException("等待系统密钥环超时。请解锁后重试。"); }
        }
    }



    private static string? ReadKeychain()
    {
        var result = SecKeychainFindGenericPassword(0, (uint)Service.Length, Service, (uint)Account.Length, Account, out var length, out var data, out var item);
        // -25300 is treated as "entry absent", so Load sees null instead of an error.
        if (result == -25300) return null;
        if (result != 0) throw new InvalidOperationException($"无法读取 macOS 钥匙串（{result}）。");
        // The length the call reports is copied out of the unmanaged buffer and decoded as UTF-8.
        // The finally block frees that buffer and releases the item reference on every path.
        try { var bytes = new byte[(int)length]; Marshal.Copy(data, bytes, 0, (int)length); return Encoding.UTF8.GetString(bytes); }
        finally { SecKeychainItemFreeContent(0, data); if (item != 0) CFRelease(item); }
    }

    /// <summary>
    /// The lookup first decides between modify, add or delete. Its password buffer is freed at once
    /// because only the item handle is needed. Add fills item through its out parameter, so the
    /// outer finally releases whichever handle exists.
    /// </summary>
    private static void WriteKeychain(string? value)
    {
        var find = SecKeychainFindGenericPassword(0, (uint)Service.Length, Service, (uint)Account.Length, Account, out _, out var data, out var item);
        if (find != -25300 && find != 0) throw new InvalidOperationException($"无法访问 macOS 钥匙串（{find}）。");
        if (find == 0) SecKeychainItemFreeContent(0, data);
        try
        {
            int result;
            // Deleting when nothing was found returns without error; the finally still runs with a
            // zero item.
            if (value is null) { if (find != 0) return; result = SecKeychainItemDelete(item); }
            else
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                try
                {
                    result = item != 0
                        ? SecKeychainItemModifyAttributesAndData(item, 0, (uint)bytes.Length, bytes)
                        : SecKeychainAddGenericPassword(0, (uint)Service.Length, Service, (uint)Account.Length, Account, (uint)bytes.Length, bytes, out item);
                }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            if (result != 0) throw new InvalidOperationException($"无法保存 macOS 钥匙串（{result}）。");
        }
        finally { if (item != 0) CFRelease(item); }
    }
}
