/*
 * Keeps a grid of ItemViewModel rows in step with _services.Manager.Items, polling every 500 ms
 * through a dispatcher timer that calls Refresh. Each toolbar or details-panel handler passes the
 * selected row's Id to the manager and then calls Refresh at once, so the list and buttons change
 * without waiting for the next tick. Refresh matches rows to items by Id, updates the summary,
 * reloads browser status every tenth call and sets which buttons are enabled from the selected
 * row's State. Actions that delete data or accept risk first ask a Yes/No question that defaults
 * to No.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using SelroRex.Core;

namespace SelroRex.App
{
    public partial class MainWindow : Window
    {
        private readonly AppServices _services;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Counts every Refresh call, whether from the timer or from a button, so browser status
        /// reloads on calls 0, 10, 20 and so on, about every 5 s when only the timer drives it.
        /// </summary>
        private int _statusTick;
        /// <summary>
        /// Rows are kept and moved across refreshes rather than rebuilt, so the grid's selection
        /// survives each tick.
        /// </summary>
        private readonly ObservableCollection<ItemViewModel> _rows = new();

        public MainWindow(AppServices services)
        {
            InitializeComponent();
            _services = services;
            DownloadsGrid.ItemsSource = _rows;

            // DispatcherTimer ticks on the UI thread, so Refresh can touch controls directly.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (_, _) => Refresh();
            _timer.Start();

            // Fills the grid right away instead of leaving it empty for the first half second.
            Refresh();

            Closing += OnClosing;

            Loaded += (_, _) =>
            {
                // The first-run prompt appears only if it was never shown and no browser has
                // reported in yet.
                if (!_services.Settings.SetupPromptShown && BrowserStatus.Load().Count == 0)
                {
                    // The flag is saved before the dialog opens, so closing or crashing inside it
                    // never brings the prompt back.
                    _services.Settings.SetupPromptShown = true;
                    _services.SaveSettings(_services.Settings);
                    // Background priority lets the main window finish showing before the modal
                    // dialog opens over it.
                    Dispatcher.InvokeAsync(() =>
                    {
                        new SetupWindow { Owner = this }.ShowDialog();
                    }, DispatcherPriority.Background);
                }
            };
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // Stopping the timer here keeps Refresh from running against a closing window.
            _timer.Stop();
            App.Current.OnMainClosed();
        }

        // ---------------- List ----------------

        private void Refresh()
        {
            var items = _services.Manager.Items;

            var ids = items.Select(i => i.Id).ToList();
            // Walks backwards so that RemoveAt never shifts an index that is still to be checked.
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                if (!ids.Contains(_rows[i].Id))
                    _rows.RemoveAt(i);
            }

            // Puts rows into the manager's order. Example: items [A,B,C] and rows [C,A]. At i=0, A
            // moves from 1 to 0, giving [A,C]. At i=1, B is inserted, giving [A,B,C]. At i=2, C is
            // already in place.
            for (int i = 0; i < items.Count; i++)
            {
                var row = _rows.FirstOrDefault(r => r.Id == items[i].Id);
                if (row == null)
                {
                    row = new ItemViewModel(items[i].Id);
                    _rows.Insert(Math.Min(i, _rows.Count), row);
                }
                else
                {
                    // Move keeps the same row object, whereas remove-and-insert would drop the
                    // selection.
                    int old = _rows.IndexOf(row);
                    if (old != i)
                        _rows.Move(old, Math.Min(i, _rows.Count - 1));
                }
                row.Update(items[i]);
            }

            // The empty-state overlay with its own Add URL button shows only when no rows remain.
            EmptyState.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            int downloading = items.Count(i => i.IsActive);
            int queued = items.Count(i => i.Status == DownloadStatus.Queued);
            // Only active items add to the speed, and the speed part of the summary is left out
            // when it is zero.
            double speed = items.Where(i => i.IsActive).Sum(i => i.SpeedBytesPerSecond);
            SummaryText.Text = $"{downloading} downloading · {queued} queued · {items.Count(i => i.Status == DownloadStatus.Completed)} completed"
                + (speed > 0 ? $" · {Format.Speed(speed)}" : "");

            // Post-increment makes the very first Refresh load browser status.
            if (_statusTick++ % 10 == 0)
                UpdateBrowserStatus();

            UpdateButtons();
        }

        private void UpdateBrowserStatus()
        {
            var status = BrowserStatus.Load();
            static string Ago(DateTimeOffset t)
            {
                // Whole units are floored. For example, 90 minutes gives "90 min ago" and 47 hours
                // gives "47 h ago". Below 2 minutes the text is "just now".
                var d = DateTimeOffset.Now - t;
                if (d.TotalMinutes < 2) return "just now";
                if (d.TotalHours < 2) return $"{(int)d.TotalMinutes} min ago";
                if (d.TotalDays < 2) return $"{(int)d.TotalHours} h ago";
                return $"{(int)d.TotalDays} days ago";
            }
            string Part(string key, string label)
            {
                // A browser key missing from the loaded map counts as not connected.
                if (!status.TryGetValue(key, out var e)) return $"{label}: not connected";
                return $"{label}: connected {Ago(e.LastSeen)}";
            }
            BrowserStatusText.Text = $"{Part("chrome", "Chrome")}   {Part("edge", "Edge")}";
        }

        private ItemViewModel? Selected => DownloadsGrid.SelectedItem as ItemViewModel;

        private void UpdateButtons()
        {
            var vm = Selected;
            // Binds the details panel to the selection, so the HTTP and overwrite buttons act on
            // this row.
            DetailsPanel.DataContext = vm;
            DetailsPanel.Visibility = vm == null ? Visibility.Collapsed : Visibility.Visible;

            var s = vm?.State;
            // Enablement follows State alone. Remove stays off while an item is running, queued or
            // paused, and Cancel stays on for Failed.
            PauseBtn.IsEnabled  = s is DownloadStatus.Downloading or DownloadStatus.Queued or DownloadStatus.Verifying;
            ResumeBtn.IsEnabled = s == DownloadStatus.Paused;
            CancelBtn.IsEnabled = s is DownloadStatus.Downloading or DownloadStatus.Queued or DownloadStatus.Verifying
                                       or DownloadStatus.WaitingForHttpConfirmation or DownloadStatus.WaitingForOverwrite
                                       or DownloadStatus.Failed;
            RetryBtn.IsEnabled  = s is DownloadStatus.Failed or DownloadStatus.Cancelled;
            RemoveBtn.IsEnabled = s is DownloadStatus.WaitingForHttpConfirmation or DownloadStatus.WaitingForOverwrite
                                       or DownloadStatus.Completed or DownloadStatus.Failed or DownloadStatus.Cancelled;
            // Up and Down are not bounds-checked here. They only need a selection.
            UpBtn.IsEnabled = DownBtn.IsEnabled = vm != null;
            // The file's existence is checked on every tick, so the button turns off if the file
            // is deleted.
            FolderBtn.IsEnabled = vm?.FinalPath != null && File.Exists(vm.FinalPath);
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Selected?.FinalPath != null && File.Exists(Selected.FinalPath))
                Folder_Click(sender, e);
        }

        // ---------------- Toolbar ----------------

        public void OpenAddUrl()
        {
            var win = new AddUrlWindow(_services) { Owner = this };
            // Refresh runs even when the dialog is dismissed, which is harmless.
            if (win.ShowDialog() == true && win.Result is { } r)
            {
                _services.Manager.Add(r, win.StartNow);
            }
            Refresh();
        }

        private void AddUrl_Click(object sender, RoutedEventArgs e) => OpenAddUrl();

        private void Info_Click(object sender, RoutedEventArgs e)
        {
            var w = new InfoWindow { Owner = this };
            // Routes the info window's link through the same opener as the toolbar link.
            w.WebsiteLink.RequestNavigate += CreatorLink_RequestNavigate;
            w.ShowDialog();
        }

        private void CreatorLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Marking the event handled stops it from routing further.
            e.Handled = true;
            try
            {
                // Shell execution opens the URI in the default handler, and the returned Process
                // is disposed only to free its handle.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            }
            catch (Win32Exception)
            {
                MessageBox.Show(this, "Open https://www.vendor.example/ in your browser.",
                    "OBROVIK", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Each of these one-line handlers does nothing without a selection, but still refreshes.
        /// </summary>
        private void Resume_Click(object sender, RoutedEventArgs e) { if (Selected is { } v) _services.Manager.Resume(v.Id); Refresh(); }
        private void Pause_Click(object sender, RoutedEventArgs e)  { if (Selected is { } v) _services.Manager.Pause(v.Id);  Refresh(); }
        private void Retry_Click(object sender, RoutedEventArgs e)  { if (Selected is { } v) _services.Manager.Retry(v.Id);  Refresh(); }
        private void Up_Click(object sender, RoutedEventArgs e)     { if (Selected is { } v) _services.Manager.Move(v.Id, -1); Refresh(); }
        private void Down_Click(object sender, RoutedEventArgs e)   { if (Selected is { } v) _services.Manager.Move(v.Id, 1);  Refresh(); }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { } v) return;
            if (MessageBox.Show(this,
                    $"Cancel \"{v.Name}\"?\n\nThe partially downloaded data will be deleted. You can start it again later with Retry.",
                    "Cancel download", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                _services.Manager.Cancel(v.Id);
            Refresh();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { } v) return;
            // Only a Completed item keeps its file, so the warning is worded by state.
            string msg = v.State == DownloadStatus.Completed
                ? $"Remove \"{v.Name}\" from the list?\n\nThe downloaded file stays on your computer."
                : $"Remove \"{v.Name}\" from the list?\n\nAny partial data will be deleted.";
            if (MessageBox.Show(this, msg, "Remove from list",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                _services.Manager.Remove(v.Id);
            Refresh();
        }

        private void Folder_Click(object sender, RoutedEventArgs e)
        {
            string? path = Selected?.FinalPath;
            if (path == null || !File.Exists(path)) return;
            // /select highlights the file.
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false, ArgumentList = { "/select," + path } };
            Process.Start(psi)?.Dispose();
        }

        private void AllowHttp_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { } v) return;
            if (MessageBox.Show(this,
                    "This download uses unencrypted HTTP, so it could be read or changed in transit.\n\nDownload it anyway?",
                    "Unencrypted download", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                _services.Manager.ConfirmInsecureHttp(v.Id);
            Refresh();
        }

        private void Overwrite_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { } v) return;
            if (MessageBox.Show(this, "Replace the existing file with this download?", "Overwrite file",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                _services.Manager.ResolveOverwrite(v.Id, overwrite: true);
            Refresh();
        }

        private void KeepBoth_Click(object sender, RoutedEventArgs e)
        {
            // Asks no confirmation, since overwrite: false means nothing is replaced.
            if (Selected is { } v) _services.Manager.ResolveOverwrite(v.Id, overwrite: false);
            Refresh();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // No Refresh follows, so any changed setting shows up on the next timer tick.
            new SettingsWindow(_services) { Owner = this }.ShowDialog();
        }

        private void Setup_Click(object sender, RoutedEventArgs e)
        {
            new SetupWindow { Owner = this }.ShowDialog();
        }
    }
}
