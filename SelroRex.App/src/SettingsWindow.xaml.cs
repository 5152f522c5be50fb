/*
 * Edits the user's settings. The boxes are filled from AppServices.Settings when the window
 * opens; Save builds new settings from them and hands them to SaveSettings, which pulls the
 * numbers into range, and Cancel closes without changing anything.
 */
using System.Windows;
using SelroRex.Core;

namespace SelroRex.App;

/// <summary>Edits the user's settings.</summary>
public partial class SettingsWindow : Window
{
    private readonly AppServices _services;

    public SettingsWindow(AppServices services)
    {
        InitializeComponent();
        _services = services;
        var s = services.Settings;
        FolderBox.Text = s.DefaultDirectory;
        ConcurrentBox.Text = s.MaxConcurrentDownloads.ToString();
        ConnectionsBox.Text = s.ConnectionsPerDownload.ToString();
        PopupsCheck.IsChecked = s.BrowserPopupsEnabled;
        MediaCheck.IsChecked = s.MediaButtonsEnabled;
        ExcludedBox.Text = string.Join(Environment.NewLine, s.ExcludedSites);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the default folder" };
        if (Directory.Exists(FolderBox.Text)) dialog.InitialDirectory = FolderBox.Text;
        if (dialog.ShowDialog(this) == true) FolderBox.Text = dialog.FolderName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var current = _services.Settings;
        // A number that doesn't parse keeps its current value.
        _services.SaveSettings(new AppSettings
        {
            DefaultDirectory = FolderBox.Text.Trim(),
            MaxConcurrentDownloads = int.TryParse(ConcurrentBox.Text, out var concurrent) ? concurrent : current.MaxConcurrentDownloads,
            ConnectionsPerDownload = int.TryParse(ConnectionsBox.Text, out var connections) ? connections : current.ConnectionsPerDownload,
            BrowserPopupsEnabled = PopupsCheck.IsChecked == true,
            MediaButtonsEnabled = MediaCheck.IsChecked == true,
            SetupPromptShown = current.SetupPromptShown,
            ExcludedSites = ExcludedBox.Text.Split('\n').ToList(),
        });
        DialogResult = true;
    }
}
