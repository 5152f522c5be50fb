/*
 * Names the ways a download can fail and carries that kind with the message the user sees.
 * The engine decides from the kind whether to retry, restart from zero, ask the user or stop.
 */
namespace SelroRex.Core;

/// <summary>Why a download or probe failed, which decides what happens next.</summary>
public enum FailureKind
{
    /// <summary>A passing problem (timeout, dropped connection, busy server); retrying may help.</summary>
    Retryable,
    /// <summary>Retrying won't help; the user has to act.</summary>
    Fatal,
    /// <summary>The link needs a sign-in or session, or no longer exists.</summary>
    Expired,
    /// <summary>The link answers with a webpage instead of a file.</summary>
    NotAFile,
    /// <summary>Plain HTTP was reached without the user's consent.</summary>
    InsecureRedirect,
    /// <summary>The file on the server changed, so the download restarts from zero.</summary>
    RemoteChanged,
    /// <summary>The server's range answers can't be trusted, so ranges are turned off.</summary>
    MalformedRange,
    /// <summary>Not enough room on a drive.</summary>
    DiskFull,
}

/// <summary>A download failure with a message written for the user.</summary>
public sealed class DownloadException : Exception
{
    /// <summary>What kind of failure it is, which decides whether the engine retries or restarts.</summary>
    public FailureKind Kind { get; }

    public DownloadException(FailureKind kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }
}
