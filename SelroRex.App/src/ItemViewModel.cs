/*
 * One row of the main window's download grid. Update copies what the grid and the details panel
 * show from a DownloadItem and raises a change for each value that moved. State is the status as
 * the window's buttons understand it: a waiting item shows what it waits for, and connecting or
 * finalizing shows as Verifying. Free of WPF types, so it is tested without a window.
 */
using System.ComponentModel;
using SelroRex.Core;

namespace SelroRex.App;

/// <summary>What the main window's grid shows of one download.</summary>
public sealed class ItemViewModel : INotifyPropertyChanged
{
    public ItemViewModel(Guid id) => Id = id;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; }
    public string Name { get; private set; } = "";
    /// <summary>The status as the window's buttons understand it.</summary>
    public DownloadStatus State { get; private set; }
    public string? FinalPath { get; private set; }

    /// <summary>Copies the item's values, raising a change for each one that moved.</summary>
    public void Update(DownloadItem item)
    {
        Set(Name, item.DisplayName, v => Name = v, nameof(Name));
        Set(State, StateOf(item), v => State = v, nameof(State));
        Set(FinalPath, item.FinalPath, v => FinalPath = v, nameof(FinalPath));
    }

    private static DownloadStatus StateOf(DownloadItem item) => item.Status switch
    {
        DownloadStatus.NeedsConfirmation => item.Confirmation == ConfirmationKind.Overwrite
            ? DownloadStatus.WaitingForOverwrite : DownloadStatus.WaitingForHttpConfirmation,
        DownloadStatus.Connecting or DownloadStatus.Finalizing => DownloadStatus.Verifying,
        var status => status,
    };

    private void Set<T>(T current, T value, Action<T> assign, string name)
    {
        if (EqualityComparer<T>.Default.Equals(current, value)) return;
        assign(value);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
