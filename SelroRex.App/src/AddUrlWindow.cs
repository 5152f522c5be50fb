/*
 * Collects a link, a destination folder and a file name, and turns them into a DownloadItem
 * exposed through Result, with StartNow telling the caller whether to begin at once. Setting
 * DialogResult closes the window. Direct links go through CheckAsync, which probes the server and
 * records _probe and _probedUrl; any edit to the link clears both, so SubmitAsync checks again
 * whenever the text no longer matches. Video pages skip the probe and carry an output format
 * instead. Magnet links, HTTPS .torrent links and torrent files picked from disk are handed to a
 * separate aria2c process and produce no Result, while _nameEditedByUser and _settingName keep
 * automatic fills from overwriting a name the user typed.
 */
using System.Windows;
using SelroRex.Core;

namespace SelroRex.App;

public partial class AddUrlWindow : Window
{
    private readonly AppServices _services;
    /// <summary>
    /// Holds the probe from the last successful check and the trimmed link it was made for; it
    /// stays null after a tolerated failure, so the next submit checks again.
    /// </summary>
    private ProbeResult? _probe;
    private string? _probedUrl;
    /// <summary>
    /// True once the user has typed a non-blank name; clearing the box makes it false again, so
    /// automatic fills resume.
    /// </summary>
    private bool _nameEditedByUser;
    /// <summary>
    /// Raised only while SetName writes NameBox, so NameBox_TextChanged can tell program writes
    /// from typing.
    /// </summary>
    private bool _settingName;
    /// <summary>
    /// Kept only if the clipboard held a single line that UrlPolicy accepts.
    /// </summary>
    private string? _clipboardUrl;
    /// <summary>
    /// Replaced for each check, given a 30 second timeout, and cancelled when the window closes.
    /// </summary>
    private CancellationTokenSource? _cts;

    public DownloadItem? Result { get; private set; }
    /// <summary>
    /// Defaults to true; SubmitAsync sets it from the button that was pressed.
    /// </summary>
    public bool StartNow { get; private set; } = true;

    public AddUrlWindow(AppServices services)
    {
        InitializeComponent();
        _services = services;
        VideoCheck.Checked += VideoMode_Changed;
        VideoCheck.Unchecked += VideoMode_Changed;
        FolderBox.Text = services.Settings.DefaultDirectory;
        // The clipboard is read once, when the window is shown, and focus goes to the link box so
        // typing can start at once.
        Loaded += (_, _) => { OfferClipboard(); UrlBox.Focus(); };
        Closed += (_, _) => _cts?.Cancel();
    }

    private void OfferClipboard()
    {
        try
        {
            if (!Clipboard.ContainsText()) return;
            var text = Clipboard.GetText().Trim();
            // Multi-line text is never offered; the banner and tooltip show a redacted form while
            // the full text is kept for use.
            if (text.Contains('\n') || !UrlPolicy.TryParse(text, out _, out _)) return;
            _clipboardUrl = text;
            ClipboardText.Text = UrlPolicy.Redact(text);
            ClipboardText.ToolTip = UrlPolicy.Redact(text);
            ClipboardBanner.Visibility = Visibility.Visible;
        }
        catch
        {
            // The clipboard may be unavailable or owned by another process.
        }
    }

    private void UseClipboard_Click(object sender, RoutedEventArgs e)
    {
        if (_clipboardUrl is null) return;
        // Assigning the text raises UrlBox_TextChanged first, which sets the video tick from the
        // site before the test below.
        UrlBox.Text = _clipboardUrl;
        ClipboardBanner.Visibility = Visibility.Collapsed;
        if (VideoCheck.IsChecked != true)
            _ = CheckAsync();
    }

    private void UrlBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Any edit invalidates the earlier probe; the video tick is then reset from the link,
        // which overrides a manual choice and may clear the name through VideoMode_Changed.
        _probe = null;
        _probedUrl = null;
        var ok = UrlPolicy.TryParse(UrlBox.Text, out var uri, out _);
        // The HTTP box appears only for insecure links; SubmitAsync honours its tick only while it
        // is visible.
        HttpCheck.Visibility = ok && UrlPolicy.IsInsecure(uri!) ? Visibility.Visible : Visibility.Collapsed;
        VideoCheck.IsChecked = ok && UrlPolicy.IsKnownVideoSite(uri!);
        StatusBox.Visibility = Visibility.Collapsed;
    }

    private void VideoMode_Changed(object sender, RoutedEventArgs e)
    {
        // The name depended on the old mode — reset it unless the user typed one.
        if (!_nameEditedByUser) SetName("");
        var video = VideoCheck.IsChecked == true;
        OutputBox.Visibility = video ? Visibility.Visible : Visibility.Collapsed;
        // Check is disabled in video mode because video pages are never probed.
        CheckButton.IsEnabled = !video;
        NameHint.Text = video ? "Leave blank to use the video's title." : "Filled in after the link is checked. You can change it.";
        StatusBox.Visibility = Visibility.Collapsed;
    }

    private void NameBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Blank or whitespace text counts as not edited, so the next automatic fill can replace
        // it.
        if (!_settingName) _nameEditedByUser = !string.IsNullOrWhiteSpace(NameBox.Text);
    }

    private void SetName(string name)
    {
        // The flag is set before the assignment because TextChanged fires synchronously while Text
        // is being set.
        _settingName = true;
        NameBox.Text = name;
        _settingName = false;
    }

    private void Status(string text, bool warn = false)
    {
        StatusText.Text = text;
        StatusBox.Background = (System.Windows.Media.Brush)FindResource(warn ? "WarnTint" : "AccentTint");
        StatusBox.Visibility = Visibility.Visible;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose where to save",
            InitialDirectory = Directory.Exists(FolderBox.Text) ? FolderBox.Text : _services.Settings.DefaultDirectory
        };
        if (dialog.ShowDialog(this) == true) FolderBox.Text = dialog.FolderName;
    }

    private void Check_Click(object sender, RoutedEventArgs e) => _ = CheckAsync();

    /// <summary>
    /// Returns true when the download may be added: on success, on a retryable failure and on a
    /// timeout; false for an invalid link, unapproved HTTP, an insecure redirect or any other
    /// DownloadException.
    /// </summary>
    private async Task<bool> CheckAsync()
    {
        if (!UrlPolicy.TryParse(UrlBox.Text, out var uri, out var error))
        {
            Status(error!, warn: true);
            return false;
        }
        if (UrlPolicy.IsInsecure(uri!) && HttpCheck.IsChecked != true)
        {
            Status("This link uses unencrypted HTTP. Tick the box above to allow it before NDM contacts the server.", warn: true);
            return false;
        }
        // A new token replaces any earlier one; its 30 second timeout surfaces as
        // OperationCanceledException below.
        _cts?.Cancel();
        _cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Inputs are locked so neither the link nor a submit can change things during the probe;
        // the finally block restores them.
        CheckButton.IsEnabled = StartButton.IsEnabled = AddPausedButton.IsEnabled = UrlBox.IsEnabled = VideoCheck.IsEnabled = false;
        Status("Checking the link…");
        try
        {
            var probe = await HttpHelpers.ProbeAsync(_services.Http, uri!, HttpCheck.IsChecked == true, null, _cts.Token);
            _probe = probe;
            // Stored trimmed, the same form SubmitAsync compares against.
            _probedUrl = UrlBox.Text.Trim();
            if (!_nameEditedByUser) SetName(FileNameSanitizer.Sanitize(probe.SuggestedFileName));

            var size = probe.TotalSize is { } bytes ? Format.Bytes(bytes) : "unknown size";
            // Multi-connection download and resume need both range support and a stable identity
            // from the server.
            var resume = probe.RangesSupported && probe.HasStableIdentity
                ? "Supports fast multi-connection download and resume."
                : "Single connection; resume isn't supported by this server.";
            Status($"Found a file ({size}{(probe.ContentType is null ? "" : ", " + probe.ContentType)}). {resume}" +
                   (probe.Redirects > 0 ? $" The link redirected {probe.Redirects} time(s)." : ""));
            return true;
        }
        catch (DownloadException ex) when (ex.Kind == FailureKind.InsecureRedirect)
        {
            // The box is revealed even for an HTTPS link, because the redirect led to HTTP.
            HttpCheck.Visibility = Visibility.Visible;
            Status(ex.Message + " Tick the HTTP box above to allow it.", warn: true);
            return false;
        }
        catch (DownloadException ex) when (ex.Kind == FailureKind.Retryable)
        {
            Status(ex.Message + " You can still add it; NDM will retry.", warn: true);
            // Adding is still allowed; _probe stays null, so a later submit checks again.
            return true;
        }
        catch (DownloadException ex)
        {
            Status(ex.Message, warn: true);
            return false;
        }
        catch (OperationCanceledException)
        {
            Status("Checking the link took too long. You can still add it; NDM will retry.", warn: true);
            return true;
        }
        finally
        {
            // Check stays disabled in video mode; the other controls are always re-enabled.
            CheckButton.IsEnabled = VideoCheck.IsChecked != true;
            StartButton.IsEnabled = AddPausedButton.IsEnabled = UrlBox.IsEnabled = VideoCheck.IsEnabled = true;
        }
    }

    private void Start_Click(object sender, RoutedEventArgs e) => _ = SubmitAsync(start: true);

    private void AddPaused_Click(object sender, RoutedEventArgs e) => _ = SubmitAsync(start: false);

    private void Torrent_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "BitTorrent files (*.torrent)|*.torrent"
        };
        if (dialog.ShowDialog(this) == true) StartTorrent(dialog.FileName);
    }

    private void StartTorrent(string source)
    {
        // Torrent/magnet jobs cannot use NDM's HTTP queue; they are handed
        // to the aria2 engine instead.
        try
        {
            var directory = FolderBox.Text.Trim();
            // Relative paths are rejected so aria2c receives a full --dir.
            if (!Path.IsPathFullyQualified(directory)) { Status("Choose a full destination folder.", true); return; }
            Directory.CreateDirectory(directory);
            // aria2c.exe is expected beside the application; its process handle is disposed at
            // once, so this window does not follow the transfer.
            var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "aria2c.exe"))
            {
                UseShellExecute = true,
                WorkingDirectory = directory
            };
            // --no-conf ignores aria2 configuration files, --seed-time=0 stops seeding after the
            // download, and -- ends option parsing so a source that starts with a dash is not read
            // as an option.
            foreach (var argument in new[] { "--no-conf", "--seed-time=0", "--dir", directory, "--", source })
                psi.ArgumentList.Add(argument);
            System.Diagnostics.Process.Start(psi)?.Dispose();
            // Closes with Result still null, so the caller gets true without a DownloadItem.
            DialogResult = true;
        }
        catch (Exception ex) { Status("Could not start the torrent transfer. " + ex.Message, true); }
    }

    /// <summary>
    /// Asks what to do when fileName already exists in folder: replace it (overwrite), keep both
    /// (fileName becomes a free name) or go back (false). The offer window asks the same way.
    /// </summary>
    internal static bool ConfirmExisting(Window owner, string folder, ref string? fileName, out bool overwrite)
    {
        overwrite = false;
        // A null name skips the check.
        if (fileName is not null && File.Exists(FileNameSanitizer.CombineInside(folder, fileName)))
        {
            var replace = MessageBox.Show(owner, $"\"{fileName}\" already exists in this folder.\n\n" +
                "Yes — replace the existing file\nNo — keep both (save as a new name)\nCancel — go back",
                "File already exists", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
            // No is the default and keeps both files: UniquePath picks a free path and only its
            // file-name part is kept.
            if (replace == MessageBoxResult.Cancel) return false;
            if (replace == MessageBoxResult.Yes) overwrite = true;
            else fileName = Path.GetFileName(FileNameSanitizer.UniquePath(folder, fileName));
        }
        return true;
    }

    private async Task SubmitAsync(bool start)
    {
        var rawUri = UrlBox.Text.Trim();
        // Magnet links by prefix, and HTTPS links whose path ends in .torrent, go to aria2c; an
        // HTTP .torrent link takes the normal path.
        if (rawUri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)
            || (UrlPolicy.TryParse(rawUri, out var candidateUri, out _) && candidateUri!.Scheme == "https" &&
                candidateUri.AbsolutePath.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase)))
        {
            // Start exactly one BitTorrent transfer. Keeping this window open
            // while starting a second process was easy to mistake for a retry.
            if (!start) { Status("Choose Start download to open the torrent transfer window.", true); return; }
            StartTorrent(rawUri);
            return;
        }
        if (!UrlPolicy.TryParse(UrlBox.Text, out var uri, out var error))
        {
            Status(error!, warn: true);
            return;
        }
        var folder = FolderBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder))
        {
            Status("Choose a full folder path to save to (for example C:\\Users\\you\\Downloads).", warn: true);
            return;
        }
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex) { Status("NDM can't use that folder: " + ex.Message, warn: true); return; }

        var video = VideoCheck.IsChecked == true;
        // Video pages have no HTTP allowance.
        if (video && uri!.Scheme != Uri.UriSchemeHttps)
        {
            Status("Use an HTTPS link for a video page.", warn: true);
            return;
        }
        // A direct link must be verified before it enters the shared queue.
        if (!video && (_probe is null || _probedUrl != UrlBox.Text.Trim()))
            if (!await CheckAsync()) return;

        var name = NameBox.Text.Trim();
        // The cast relies on the MediaOutput values matching the ComboBox item positions.
        var output = (MediaOutput)OutputBox.SelectedIndex;
        var extension = output == MediaOutput.AudioM4a ? ".m4a" : ".mp4";
        // For a video named "Talk" with audio output the name becomes "Talk.m4a", while "Talk.MP4"
        // with an MP4 output is kept as typed; a blank video name gives null. A blank direct name
        // falls back to the probe's suggestion, then to the link's own file name.
        var fileName = video
            ? (name.Length == 0 ? null : FileNameSanitizer.Sanitize(name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? name : name + extension))
            : FileNameSanitizer.Sanitize(name.Length == 0 ? _probe?.SuggestedFileName ?? HttpHelpers.FileNameFromUri(uri!) : name);

        if (!ConfirmExisting(this, folder, ref fileName, out var overwrite)) return;

        Result = new DownloadItem
        {
            Url = UrlBox.Text.Trim(),
            VideoPage = video,
            MediaOutput = output,
            Directory = folder,
            FileName = fileName,
            FileNameChosenByUser = fileName is not null,
            AllowInsecureHttp = HttpCheck.Visibility == Visibility.Visible && HttpCheck.IsChecked == true,
            OverwriteConfirmed = overwrite,
            Source = "Added manually"
        };
        StartNow = start;
        DialogResult = true;
    }
}
