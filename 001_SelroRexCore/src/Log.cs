/*
 * Appends timestamped lines to the log file in the data folder. Logging must never break what it
 * reports on, so every failure to write is swallowed.
 */
namespace SelroRex.Core;

/// <summary>The application log.</summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    static void Write(string level, string message)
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
