/*
 * Info and Error both go through Write, which builds one line of local time with UTC offset,
 * level, area and message, and appends it to the log file. A single lock covers both creating the
 * folder and appending, so concurrent callers in the process write whole lines one at a time.
 */
using TelsaVex.Core;

namespace TelsaVex.Client.Services;

/// <summary>Timestamped lines appended to LocalState.Root/logs/client.log; logging never throws.</summary>
public static class ClientLog
{
    private static readonly object Gate = new();
    public static string Path => System.IO.Path.Combine(LocalState.Root, "logs", "client.log");

    public static void Info(string area, string message) => Write("INFO", area, message);

    /// <summary>
    /// Only the exception's type name and message are written; its stack trace and inner exceptions
    /// are left out.
    /// </summary>
    public static void Error(string area, Exception error) =>
        Write("ERROR", area, error.GetType().Name + ": " + error.Message);

    private static void Write(string level, string area, string message)
    {
        try
        {
            lock (Gate)
            {
                LocalState.PrivateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} [{area}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { }
    }
}
