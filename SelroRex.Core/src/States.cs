/*
 * The small value sets shared by the engine, the download list and the windows: a download's
 * status, what it waits for the user to confirm, the output of a video page, and the verdict on a
 * browser hand-off. They are saved as camelCase strings, so renaming a value breaks saved lists.
 */
namespace SelroRex.Core;

/// <summary>Where a download stands. The engine never sets Verifying or the two Waiting values:
/// the list shows them for Connecting, Finalizing and NeedsConfirmation.</summary>
public enum DownloadStatus
{
    Queued,
    Connecting,
    Downloading,
    Verifying,
    Finalizing,
    NeedsConfirmation,
    WaitingForHttpConfirmation,
    WaitingForOverwrite,
    Paused,
    Completed,
    Failed,
    Cancelled,
}

/// <summary>What a NeedsConfirmation item waits for.</summary>
public enum ConfirmationKind { None, InsecureHttp, Overwrite }

/// <summary>The output of a video page, in the order of the Add URL dialog's output list, whose
/// selected index is cast to this type.</summary>
public enum MediaOutput { BestMp4, Mp4Upto1080, Mp4Upto720, AudioM4a }

/// <summary>Whether the app takes over a download the browser caught.</summary>
public enum HandoffVerdict { Accept, KeepInBrowser }
