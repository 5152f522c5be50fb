/*
 * Asks whether SelroRex should take a download the browser caught, or one a media button on a page
 * offered: it shows the name, size, site and the redacted link, takes the folder and file name as
 * the Add URL dialog does, and the output for a video page. Start on a browser download first runs
 * the hand-off check it was given; a refusal is shown and the download stays in the browser.
 * Decision holds the answer when the window closes; closing it any other way is Cancel.
 */
using System.Windows;
using SelroRex.Core;

namespace SelroRex.App;

/// <summary>Offers a download from the browser to SelroRex.</summary>
public partial class OfferWindow : Window
{
    private readonly AppServices _services;
    private readonly OfferRequest _request;
    private readonly Func<DownloadItem, Task<string?>> _check;
    private readonly bool _videoPage;

    /// <summary>The user's answer; Cancel until they give another.</summary>
    public OfferDecision Decision { get; private set; } = new(OfferChoice.Cancel);

    public OfferWindow(AppServices services, OfferRequest request, Func<DownloadItem, Task<string?>> check)
    {
        InitializeComponent();
        _services = services;
        _request = request;
        _check = check;
        _videoPage = request.Kind is "yt-page" or "web-page";

        var url = request.Url ?? "";
        OfferName.Text = request.SuggestedName ?? UrlPolicy.Redact(url);
        var size = request.TotalBytes is > 0 and var bytes ? Format.Bytes(bytes) : "unknown size";
        var site = Uri.TryCreate(request.PageUrl ?? url, UriKind.Absolute, out var page) ? page.Host : "";
        OfferDetails.Text = $"{size} · {site}";
        OfferLink.Text = UrlPolicy.Redact(url);
        FolderBox.Text = services.Settings.DefaultDirectory;
        NameBox.Text = _videoPage || request.SuggestedName is null ? "" : FileNameSanitizer.Sanitize(request.SuggestedName);
        OutputBox.Visibility = _videoPage ? Visibility.Visible : Visibility.Collapsed;
        KeepButton.Visibility = request.FromBrowserDownload ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Status(string text, bool warn = false)
    {
        StatusText.Text = text;
        StatusBox.Background = (System.Windows.Media.Brush)FindResource(warn ? "WarnTint" : "AccentTint");
        StatusBox.Visibility = Visibility.Visible;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose where to save" };
        if (Directory.Exists(FolderBox.Text)) dialog.InitialDirectory = FolderBox.Text;
        if (dialog.ShowDialog(this) == true) FolderBox.Text = dialog.FolderName;
    }

    private void Keep_Click(object sender, RoutedEventArgs e)
    {
        Decision = new OfferDecision(OfferChoice.KeepInBrowser);
        Close();
    }

    /// <summary>IsCancel closes only a modal window; this one is shown with Show, so Cancel (or
    /// Close after a refused check) closes it here and keeps the decision already made.</summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        var folder = FolderBox.Text.Trim();
        if (!Path.IsPathFullyQualified(folder))
        {
            Status("Choose a full folder path to save to (for example C:\\Users\\you\\Downloads).", warn: true);
            return;
        }
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex) { Status("NDM can't use that folder: " + ex.Message, warn: true); return; }

        var output = (MediaOutput)OutputBox.SelectedIndex;
        var name = NameBox.Text.Trim();
        var extension = output == MediaOutput.AudioM4a ? ".m4a" : ".mp4";
        // As in the Add URL dialog: a blank video name becomes the title, a blank file name the link's.
        var fileName = _videoPage
            ? (name.Length == 0 ? null : FileNameSanitizer.Sanitize(name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? name : name + extension))
            : (name.Length == 0 ? null : FileNameSanitizer.Sanitize(name));
        if (!AddUrlWindow.ConfirmExisting(this, folder, ref fileName, out var overwrite)) return;

        var item = new DownloadItem
        {
            Url = _request.Url ?? "",
            PageUrl = _request.PageUrl,
            VideoPage = _videoPage,
            MediaOutput = output,
            Directory = folder,
            FileName = fileName,
            FileNameChosenByUser = fileName is not null,
            OverwriteConfirmed = overwrite,
            Source = _request.FromBrowserDownload ? "Browser download" : "Browser media button",
        };

        if (_request.FromBrowserDownload)
        {
            StartButton.IsEnabled = KeepButton.IsEnabled = false;
            Status("Checking that SelroRex gets the same file without your browser's session…");
            var reason = await _check(item);
            if (reason is not null)
            {
                Decision = new OfferDecision(OfferChoice.KeepInBrowser, null, reason);
                Status(reason + " The download stays in your browser.", warn: true);
                CancelButton.Content = "Close";
                return;
            }
        }
        Decision = new OfferDecision(OfferChoice.Start, item);
        Close();
    }
}
