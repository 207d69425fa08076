namespace TelsaVex.Client.Services;

public static class StoreDownloadPolicy
{
    /// <summary>
    /// "正在下载 {label} · 12.5 / 80.0 MB（15%）", or only the received size while the total is
    /// unknown.
    /// </summary>
    public static string ProgressLabel(string label, long received, long total) => total > 0
        ? $"正在下载 {label} · {Megabytes(received)} / {Megabytes(total)} MB（{(int)Math.Clamp(received * 100.0 / total, 0, 100)}%）"
        : $"正在下载 {label} · {Megabytes(received)} MB";

    private static string Megabytes(long bytes) => $"{bytes / 1024.0 / 1024.0:0.0}";
}
