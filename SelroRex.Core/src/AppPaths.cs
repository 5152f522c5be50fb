/*
 * Where SelroRex keeps its own files. Every path is computed on each read, so a test can point
 * the data folder elsewhere through the environment (LOCALAPPDATA on Windows, XDG_DATA_HOME here).
 */
namespace SelroRex.Core;

/// <summary>The data folder and the files in it.</summary>
public static class AppPaths
{
    /// <summary>LocalApplicationData/SelroRex, read from the environment each time.</summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelroRex");

    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public static string DownloadsFile => Path.Combine(DataDirectory, "downloads.json");
    public static string BrowserStatusFile => Path.Combine(DataDirectory, "browser-status.json");
    public static string LogFile => Path.Combine(DataDirectory, "selrorex.log");
    /// <summary>Partial downloads, one folder each, until they are moved into place.</summary>
    public static string StagingRoot => Path.Combine(DataDirectory, "Staging");
}
