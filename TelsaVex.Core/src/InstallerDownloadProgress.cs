namespace TelsaVex.Core;

/// <summary>
/// Describe treats any phase without its own case as Verifying, so a new phase here needs its own
/// branch there.
/// </summary>
public enum InstallerDownloadPhase
{
    Connecting,
    Downloading,
    Retrying,
    Verifying
}

/// <summary>One observable state of the workspace-runtime download. Plain data,
/// so the phase → wording mapping is testable without a UI. Panel
/// progress uses <see cref="Percent"/>; an unknown total keeps the bar
/// indeterminate so a missing Content-Length can never read as 0 % or 100 %.</summary>
public sealed record InstallerDownloadProgress(
    InstallerDownloadPhase Phase,
    string Version,
    long Received,
    long Total,
    double? BytesPerSecond = null,
    int Retry = 0,
    int MaxRetries = 0,
    string? Reason = null)
{
    public string Label => "客户端 v" + Version;

    /// <summary>0–100, clamped; null when the total is unknown.</summary>
    public int? Percent => Total <= 0
        ? null
        : (int)Math.Clamp(Received * 100.0 / Total, 0, 100);

    /// <summary>ETA from smoothed speed; null before any rate is known.</summary>
    public TimeSpan? Remaining => BytesPerSecond is > 0 && Total > Received
        ? TimeSpan.FromSeconds((Total - Received) / BytesPerSecond.Value)
        : null;

    /// <summary>One line for the panel. Connecting / verifying are distinct
    /// states, so connection failures and bad packages stay distinguishable.</summary>
    public string Describe() => Phase switch
    {
        InstallerDownloadPhase.Connecting => "正在连接下载服务器（" + Label + "）…",
        InstallerDownloadPhase.Downloading =>
            TelsaVex.Client.Services.StoreDownloadPolicy.ProgressLabel(Label, Received, Total) + RateSuffix(),
        InstallerDownloadPhase.Retrying =>
            Received > 0
                ? $"{Reason}正在从 {Megabytes(Received)} 处续传（第 {Retry}/{MaxRetries} 次重试）…"
                : $"{Reason}正在重新下载（第 {Retry}/{MaxRetries} 次重试）…",
        _ => "正在校验 " + Label + " 安装包…"
    };

    private string RateSuffix()
    {
        if (BytesPerSecond is not > 0) return "";
        // Switches to MB at 1,048,576 B/s. For example, 1,572,864 B/s reads "1.5 MB/s" and 512,000
        // B/s reads "500 KB/s".
        var rate = BytesPerSecond.Value >= 1024 * 1024
            ? $"{BytesPerSecond.Value / 1024 / 1024:0.0} MB/s"
            : $"{BytesPerSecond.Value / 1024:0} KB/s";
        // The time left is appended only when Remaining is known, meaning the rate is positive and
        // Total exceeds Received.
        return Remaining is { } eta ? " · " + rate + " · 剩余约 " + Duration(eta) : " · " + rate;
    }

    /// <summary>Compact remaining-time label: seconds, minutes, then hours.</summary>
    public static string Duration(TimeSpan span)
    {
        // Rounds up and never shows 0. For example, 59.2 s becomes "1 分 0 秒", and 3725 s becomes
        // "1 小时 2 分" with the seconds dropped.
        var total = (long)Math.Ceiling(span.TotalSeconds);
        if (total < 60) return $"{Math.Max(total, 1)} 秒";
        if (total < 60 * 60) return $"{total / 60} 分 {total % 60} 秒";
        return $"{total / (60 * 60)} 小时 {(total % (60 * 60)) / 60} 分";
    }

    private static string Megabytes(long bytes) => $"{bytes / 1024.0 / 1024.0:0.0} MB";
}

/// <summary>Windowed transfer rate. Keeps only samples inside the window so the
/// reading tracks the current link instead of the whole-download average. The
/// caller owns the clock — pure state, no I/O.</summary>
public sealed class TransferRateMeter
{
    private readonly TimeSpan _window;
    private readonly Queue<(TimeSpan At, long Bytes)> _samples = new();

    public TransferRateMeter(TimeSpan window) { _window = window; }

    public void Reset() => _samples.Clear();

    /// <summary>Bytes/second across the window, or null until roughly a second
    /// of data has arrived (early readings would be pure noise).</summary>
    public double? Sample(TimeSpan at, long bytes)
    {
        // At least two samples always stay, so after a stall longer than the window the rate still
        // spans the last two readings.
        _samples.Enqueue((at, bytes));
        while (_samples.Count > 2 && at - _samples.Peek().At > _window) _samples.Dequeue();
        var (oldestAt, oldestBytes) = _samples.Peek();
        var seconds = (at - oldestAt).TotalSeconds;
        // Bytes are cumulative counts. For example, 5 MB at 2 s and 9 MB at 4 s give 2 MB/s. A
        // count that goes backwards reads 0 until Reset, and a span under 1 s gives null.
        return seconds < 1 ? null : Math.Max(0, bytes - oldestBytes) / seconds;
    }
}
