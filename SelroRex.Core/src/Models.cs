/*
 * Holds the state that is saved as JSON: a download entry with its byte-range segments, and the
 * user's preferences. Properties marked JsonIgnore are computed or used only while running and are
 * not saved. A Segment's Downloaded count, summed across an item's Segments, gives the bytes saved
 * so far, and AppSettings.Normalize pulls stored preferences back into range.
 */
using System.Text.Json.Serialization;

namespace SelroRex.Core;

/// <summary>
/// A byte range of the file. For example, Start 0 and End 99 give a Length of 100, and the segment
/// is complete once Downloaded reaches 100. A segment with no End has no Length and never counts as
/// complete.
/// </summary>
public sealed class Segment
{
    public long Start { get; set; }
    /// <summary>Inclusive end offset; null for a to-EOF segment of unknown total size.</summary>
    public long? End { get; set; }
    /// <summary>Bytes downloaded in this segment, counted from Start.</summary>
    public long Downloaded { get; set; }

    [JsonIgnore] public long? Length => End is { } e ? e - Start + 1 : null;
    [JsonIgnore] public bool IsComplete => Length is { } len && Downloaded >= len;
}

/// <summary>One entry in the download manager.</summary>
public sealed class DownloadItem
{
    /// <summary>
    /// A new Guid is made for each new object; when loading, the stored value replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Url { get; set; } = "";
    public bool VideoPage { get; set; }
    public MediaOutput MediaOutput { get; set; }
    /// <summary>The URL that actually yielded the bytes (post-redirect).</summary>
    public string? EffectiveUrl { get; set; }
    public string? PageUrl { get; set; }
    public string? FileName { get; set; }
    /// <summary>True only when the user supplied the current final file name by dialog/action.</summary>
    public bool FileNameChosenByUser { get; set; }
    public string Directory { get; set; } = "";
    public long? TotalSize { get; set; }
    public string? ETag { get; set; }
    public string? LastModified { get; set; }
    public bool RangesSupported { get; set; }
    public bool RangesDisabled { get; set; }
    public DownloadStatus Status { get; set; }
    public ConfirmationKind Confirmation { get; set; }
    public string? Message { get; set; }
    public List<Segment> Segments { get; set; } = new();
    /// <summary>Per-download consent to download over plain http.</summary>
    public bool AllowInsecureHttp { get; set; }
    /// <summary>Explicit per-download consent to replace an existing destination file.</summary>
    public bool OverwriteConfirmed { get; set; }
    public int Restarts { get; set; }
    /// <summary>
    /// Local time with its offset, set when the object is created.
    /// </summary>
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? CompletedAt { get; set; }
    public string? FinalPath { get; set; }
    public string? Source { get; set; }

    // Live-only display fields; not persisted.
    [JsonIgnore] public long LiveBytes;
    [JsonIgnore] public double SpeedBytesPerSecond { get; set; }
    [JsonIgnore] public TimeSpan? Eta { get; set; }

    /// <summary>
    /// Locks the Segments list instance, so code that changes segments has to lock the same list
    /// for the sum to be consistent.
    /// </summary>
    public long DurableBytes() { lock (Segments) return Segments.Sum(s => s.Downloaded); }
    /// <summary>
    /// Falls back to the redacted URL when there is no file name.
    /// </summary>
    [JsonIgnore] public string DisplayName => !string.IsNullOrEmpty(FileName) ? FileName! : UrlPolicy.Redact(Url);
    /// <summary>
    /// Only these three statuses count as active; queued, finished or failed items do not.
    /// </summary>
    [JsonIgnore] public bool IsActive => Status is DownloadStatus.Connecting or DownloadStatus.Downloading
        or DownloadStatus.Finalizing;
}

/// <summary>User preferences.</summary>
public sealed class AppSettings
{
    public string DefaultDirectory { get; set; } = "";
    public int MaxConcurrentDownloads { get; set; } = 3;
    public int ConnectionsPerDownload { get; set; } = 4;
    public bool BrowserPopupsEnabled { get; set; } = true;
    public bool MediaButtonsEnabled { get; set; } = true;
    public bool SetupPromptShown { get; set; }
    public List<string> ExcludedSites { get; set; } = new();

    /// <summary>
    /// Values out of range are pulled in instead of rejected: 0 connections becomes 1 and 20
    /// becomes 16. Sites are trimmed and lowercased before duplicates are removed, so " Example.COM
    /// " and "example.com" become one entry; blank or overlong entries are dropped and at most 500
    /// are kept.
    /// </summary>
    public void Normalize()
    {
        MaxConcurrentDownloads = Math.Clamp(MaxConcurrentDownloads, 1, 10);
        ConnectionsPerDownload = Math.Clamp(ConnectionsPerDownload, 1, 16);
        ExcludedSites = ExcludedSites.Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length is > 0 and < 256).Distinct().Take(500).ToList();
    }
}
