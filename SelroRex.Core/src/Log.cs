/*
 * Appends timestamped lines to the log file in the data folder. Logging must never break what it
 * reports on, so every failure to write is swallowed.
 */
namespace SelroRex.Core;

/// <summary>The application log.</summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Records something that went as expected.</summary>
    public static void Info(string message) => Write("INFO", message);
    /// <summary>Records a problem SelroRex worked around or reported to the user.</summary>
    public static void Warn(string message) => Write("WARN", message);
    /// <summary>Records a failure that ended what was being done.</summary>
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        try
        {
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {message}{Environment.NewLine}";
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.AppendAllText(AppPaths.LogFile, line);
            }
        }
        catch
        {
            // Nowhere left to report it.
        }
    }
}
