/*
 * What the windows share, made once at start-up: the user's settings from the data folder, one
 * HTTP client for the Add URL check and the engine, and the download list on an engine that
 * stages in the data folder and marks finished files as downloaded from the web.
 */
namespace SelroRex.Core;

/// <summary>The application's shared services.</summary>
public sealed class AppServices
{
    private readonly string _settingsFile;

    /// <summary>The settings as last loaded or saved, already normalized.</summary>
    public AppSettings Settings { get; private set; }
    /// <summary>The one client for the Add URL check, the browser probe and the engine.</summary>
    public HttpClient Http { get; }
    /// <summary>The download list, read back from the data folder.</summary>
    public DownloadManager Manager { get; }

    public AppServices()
    {
        _settingsFile = AppPaths.SettingsFile;
        Settings = Prepare(JsonFiles.Read<AppSettings>(_settingsFile) ?? new AppSettings());
        Http = HttpHelpers.CreateClient();
        var stagingRoot = AppPaths.StagingRoot;
        Manager = new DownloadManager(persist => new DownloadEngine(Http, stagingRoot, new MarkOfTheWeb(), persist),
            () => Settings, AppPaths.DownloadsFile);
    }

    /// <summary>Normalizes and saves the settings; the queue uses them from now on.</summary>
    public void SaveSettings(AppSettings settings)
    {
        Settings = Prepare(settings);
        JsonFiles.WriteAtomic(_settingsFile, Settings);
        // A higher download limit starts waiting items at once.
        Manager.Pump();
    }

    /// <summary>Pulls values into range; an empty folder becomes the user's Downloads folder, so the
    /// Add URL dialog opens with a usable one.</summary>
    private static AppSettings Prepare(AppSettings settings)
    {
        settings.Normalize();
        if (string.IsNullOrWhiteSpace(settings.DefaultDirectory))
            settings.DefaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        return settings;
    }
}
