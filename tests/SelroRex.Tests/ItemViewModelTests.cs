/*
 * The main window enables its buttons by ItemViewModel.State, so the states it shows for waiting,
 * connecting and finalizing items must be the ones those buttons expect.
 */
using SelroRex.App;
using SelroRex.Core;

namespace SelroRex.Tests;

public class ItemViewModelTests
{
    [Theory]
    [InlineData(DownloadStatus.NeedsConfirmation, ConfirmationKind.InsecureHttp, DownloadStatus.WaitingForHttpConfirmation)]
    [InlineData(DownloadStatus.NeedsConfirmation, ConfirmationKind.Overwrite, DownloadStatus.WaitingForOverwrite)]
    [InlineData(DownloadStatus.Connecting, ConfirmationKind.None, DownloadStatus.Verifying)]
    [InlineData(DownloadStatus.Finalizing, ConfirmationKind.None, DownloadStatus.Verifying)]
    [InlineData(DownloadStatus.Paused, ConfirmationKind.None, DownloadStatus.Paused)]
    public void StateIsWhatTheButtonsExpect(DownloadStatus status, ConfirmationKind confirmation, DownloadStatus shown)
    {
        var item = new DownloadItem { Url = "https://example.com/a.zip?key=1", Status = status, Confirmation = confirmation };
        var row = new ItemViewModel(item.Id);
        var changed = new List<string?>();
        row.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        row.Update(item);

        Assert.Equal(shown, row.State);
        Assert.Equal("https://example.com/a.zip", row.Name);
        Assert.Contains(nameof(ItemViewModel.Name), changed);
    }
}
