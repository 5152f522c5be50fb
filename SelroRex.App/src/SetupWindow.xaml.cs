/*
 * Shows whether the native messaging host is set up for each browser, and lets the user register
 * it, find the extension folder and open each browser's extensions page.
 * NativeHostRegistration.Check supplies one status per browser, and each status becomes a Row that
 * the XAML item template binds to. The status list is rebuilt when the window opens, every three
 * seconds while it stays open, after each registration attempt and on request. Opening a browser
 * first copies its extensions URL to the clipboard, so the user can paste it if the launch fails.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace SelroRex.App;

/// <summary>Browser-integration window: shows whether each browser is set up and registers the
/// native messaging host with one click.</summary>
public partial class SetupWindow : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    public SetupWindow()
    {
        InitializeComponent();
        ExtIdText.Text = "Extension ID (must match): " + string.Join(", ", Core.NativeProtocol.AllowedExtensionIds);
        try
        {
            // If the folder lookup throws, the box shows the error message instead, and Open
            // folder then acts only if that text names an existing directory.
            ExtPathBox.Text = NativeHostRegistration.ExtensionDirectory();
        }
        catch (Exception ex)
        {
            ExtPathBox.Text = ex.Message;
        }
        RefreshStatus();
        // The extension may connect a moment after registration — poll briefly.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += (_, _) => RefreshStatus();
        _timer.Start();
        // Stopping on close keeps the timer from refreshing a window that is gone.
        Closed += (_, _) => _timer.Stop();
    }

    private void RefreshStatus()
    {
        // FindResource throws if a key is missing, and the cast requires each resource to be a
        // Brush.
        var ok = (System.Windows.Media.Brush)FindResource("Ok");
        var warn = (System.Windows.Media.Brush)FindResource("Warn");
        var muted = (System.Windows.Media.Brush)FindResource("Muted");
        StatusList.ItemsSource = NativeHostRegistration.Check().Select(s => new Row(
            s.Label,
            (s.Registered ? "✓ " : "✗ ") + s.Detail,
            s.Registered ? ok : warn,
            s.LastSeen is { } t ? $"✓ Extension connected (last contact {t.LocalDateTime:g})"
                                : "Extension hasn't connected yet. Load it in this browser, then click Refresh status.",
            s.LastSeen is not null ? ok : muted)).ToList();
    }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            NativeHostRegistration.Register();
            MessageBox.Show(this, "The NDM connector is registered for Chrome and Edge.\n\n" +
                                  "If the extension is already loaded, reload it (or restart the browser) so it reconnects.",
                "Browser setup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Registration failed: " + ex.Message, "Browser setup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Runs after success or failure, so the list shows whatever state registration left
        // behind.
        RefreshStatus();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshStatus();

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        // A clipboard failure is ignored, so copying may silently do nothing.
        try { Clipboard.SetText(ExtPathBox.Text); } catch { }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Directory.Exists(ExtPathBox.Text))
        {
            // ArgumentList passes the path as one argument, so spaces in it cannot split it.
            // Dispose frees only the process handle.
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            psi.ArgumentList.Add(ExtPathBox.Text);
            Process.Start(psi)?.Dispose();
        }
    }

    private void OpenChrome_Click(object sender, RoutedEventArgs e) => OpenBrowser("chrome", "chrome://extensions");
    private void OpenEdge_Click(object sender, RoutedEventArgs e) => OpenBrowser("edge", "edge://extensions");

    private void OpenBrowser(string browser, string url)
    {
        var exe = NativeHostRegistration.FindBrowserExe(browser);
        // The URL is copied before launching, so both fallback messages can say it is on the
        // clipboard.
        try { Clipboard.SetText(url); } catch { }
        if (exe is null)
        {
            MessageBox.Show(this, $"{(browser == "edge" ? "Edge" : "Chrome")} wasn't found. If it's installed, open it and paste {url} into the address bar (it's on your clipboard).",
                "Browser setup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
            psi.ArgumentList.Add(url);
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Couldn't open the browser ({ex.Message}). Paste {url} into its address bar; it's on your clipboard.", "Browser setup");
        }
    }

    /// <summary>
    /// One status entry, whose properties the item template binds to by name.
    /// </summary>
    public sealed record Row(string Label, string Line1, System.Windows.Media.Brush Brush1,
                             string Line2, System.Windows.Media.Brush Brush2);
}
