/*
 * Downloads one item into a per-download staging file, then moves the finished file into the
 * chosen folder. RunAsync drives the flow: it plans segments from a probe, or reconciles saved
 * segment records after a restart, then checks disk space, runs one worker per unfinished segment,
 * and finalizes. Restart-class failures loop back with progress reset. Each worker retries its own
 * connection with doubling back-off, sending ranged requests guarded by If-Range and checked
 * against the stored ETag, Last-Modified and size. Byte counts reach the Segment records only
 * after a flush to disk, and the item is persisted after committed changes, so a saved record
 * never claims more than the disk holds.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;

namespace SelroRex.Core;

/// <summary>
/// Performs one download: probe → plan segments → write segments in parallel →
/// verify → finalize. Pause, cancel and app shutdown all reach the HTTP request
/// immediately through its <see cref="CancellationToken"/>.
/// </summary>
public sealed class DownloadEngine
{
    /// <summary>
    /// Shared client used for the probe and for every segment request; the workers of one download
    /// send requests on it concurrently.
    /// </summary>
    private readonly HttpClient _client;
    private readonly string _stagingRoot;
    /// <summary>
    /// Applied only to the finished file in Finalize, after the move succeeds, with the last URL
    /// the server actually answered from.
    /// </summary>
    private readonly IMarkOfTheWeb _motw;
    /// <summary>
    /// Saves the item's state; called after each committed change (plan, flush, reset,
    /// confirmation, completion) so a stored record matches what is on disk.
    /// </summary>
    private readonly Action<DownloadItem> _persist;

    /// <summary>
    /// Attempts a single connection may make without advancing before the
    /// download stops asking for Retry.
    /// </summary>
    public int MaxAttemptsWithoutProgress { get; set; } = 6;
    /// <summary>First automatic retry delay; doubles up to <see cref="MaxRetryDelay"/>.</summary>
    public TimeSpan BaseRetryDelay { get; set; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Caps the doubling back-off; with the defaults the waits before successive retries are 1, 2,
    /// 4, 8, 16 and then 30 seconds.
    /// </summary>
    public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>A connection that moves no byte for this long is treated as broken.</summary>
    public TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>Below this size a file isn't worth splitting into separate connections.</summary>
    public long MinSegmentSize { get; set; } = 1 << 20;
    /// <summary>Bytes written between flushes that commit a segment's progress.</summary>
    public long FlushEveryBytes { get; set; } = 4 << 20;
    /// <summary>
    /// How many times a RemoteChanged failure may restart the download from zero; with 2, the third
    /// change becomes Fatal.
    /// </summary>
    public int MaxRestarts { get; set; } = 2;
    /// <summary>
    /// Returns free bytes for a path, or null when unknown; a null result skips that disk-space
    /// check.
    /// </summary>
    public Func<string, long?> FreeSpaceProbe { get; set; } = DiskSpace.FreeBytes;

    public DownloadEngine(HttpClient client, string stagingRoot, IMarkOfTheWeb motw,
        Action<DownloadItem> persist)
    {
        _client = client;
        _stagingRoot = stagingRoot;
        _motw = motw;
        _persist = persist;
    }

    /// <summary>
    /// One directory per download under the staging root, so discarding or resetting one download
    /// never touches another's partial data.
    /// </summary>
    public string StagingDirectory(DownloadItem item) => Path.Combine(_stagingRoot, item.Id.ToString("N"));
    public string StagingFile(DownloadItem item) => Path.Combine(StagingDirectory(item), "data.partial");

    /// <summary>Deletes the partial file for one download. Used by Discard.</summary>
    public void DeleteStaging(DownloadItem item)
    {
        // Failures are logged and swallowed so callers such as ResetProgress and PlanAsync carry
        // on; PlanAsync then opens the file with FileMode.Create, which truncates any leftover.
        try
        {
            if (Directory.Exists(StagingDirectory(item)))
                Directory.Delete(StagingDirectory(item), recursive: true);
        }
        catch (Exception ex)
        {
            Log.Warn($"Couldn't delete staging for {item.Id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs to completion, records a terminal catastrophe by throwing, or returns
    /// with <see cref="DownloadItem.Status"/> set to <see cref="DownloadStatus.Completed"/>
    /// or <see cref="DownloadStatus.NeedsConfirmation"/>.
    /// </summary>
    public async Task RunAsync(DownloadItem item, int connections, CancellationToken ct)
    {
        // An unparseable or rejected URL is Fatal before any network activity.
        if (!UrlPolicy.TryParse(item.Url, out var uri, out var error))
            throw new DownloadException(FailureKind.Fatal, error!);

        // Plain HTTP stops here, before any request is sent, until AllowInsecureHttp is set and
        // RunAsync is called again.
        if (UrlPolicy.IsInsecure(uri) && !item.AllowInsecureHttp)
        {
            RequireConfirmation(item, ConfirmationKind.InsecureHttp,
                "This link uses unencrypted HTTP, so the file could be read or changed in transit. " +
                "Choose \"Allow HTTP\" to download it anyway.");
            return;
        }

        if (item.VideoPage)
        {
            // The extractor only accepts secure web pages. Its output then goes
            // through the same staging, Mark-of-the-Web and atomic-finalize path
            // as an ordinary file.
            if (uri.Scheme != Uri.UriSchemeHttps)
                throw new DownloadException(FailureKind.Fatal, "Use an HTTPS link for a video page.");
            // An existing staged file is reused, so a video that was extracted but not yet moved
            // (for example after an overwrite prompt) isn't fetched again.
            if (!File.Exists(StagingFile(item)))
            {
                item.Status = DownloadStatus.Downloading;
                await VideoDownload.RunAsync(item, uri, StagingFile(item), ct).ConfigureAwait(false);
            }
            // Downloaded == the whole, verified file.
            long size = new FileInfo(StagingFile(item)).Length;
            item.TotalSize = size;
            // A single complete segment lets Finalize run its usual checks: the verified total,
            // TotalSize and the staged file length all agree.
            item.Segments = new List<Segment> { new() { Start = 0, End = size - 1, Downloaded = size } };
            item.Message = null;
            _persist(item);
            Finalize(item);
            return;
        }

        // Each pass plans or reconciles from the current item state; only RemoteChanged and
        // MalformedRange loop, after ResetProgress has cleared the segments so the next pass
        // probes again.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                item.Status = DownloadStatus.Connecting;

                // No segment records means a fresh start or a reset, so the server is probed;
                // otherwise the saved records are checked against the staged file.
                if (item.Segments.Count == 0)
                    await PlanAsync(item, uri, connections, ct).ConfigureAwait(false);
                else
                    Reconcile(item);

                // Checked on every pass after planning, because the total size may only now be
                // known.
                CheckDiskSpace(item);
                item.Status = DownloadStatus.Downloading;
                await DownloadSegmentsAsync(item, uri, ct).ConfigureAwait(false);
                // Finalize can also end in NeedsConfirmation without throwing; the loop then
                // breaks and the staged data stays for the next run.
                Finalize(item);
            }
            catch (DownloadException ex) when (ex.Kind == FailureKind.RemoteChanged)
            {
                Log.Info($"Remote file changed for {UrlPolicy.Redact(item.Url)}: {ex.Message}");
                // With MaxRestarts = 2, a change seen at Restarts 0 or 1 allows one more restart;
                // a change seen at Restarts 2 becomes Fatal.
                if (item.Restarts >= MaxRestarts)
                    throw new DownloadException(FailureKind.Fatal,
                        "The file on the server kept changing during the download, so SelroRex " +
                        "stopped to avoid saving a corrupted file. Try again later.");
                item.Restarts++;
                // Range use stays allowed, since the server answered correctly but with a
                // different version of the file.
                ResetProgress(item, disableRanges: false);
                item.Message = "The file on the server changed while it was downloading. SelroRex " +
                               "discarded the partial data and restarted from the beginning so the " +
                               "saved file isn't a mix of two versions.";
                continue;
            }
            catch (DownloadException ex) when (ex.Kind == FailureKind.MalformedRange)
            {
                Log.Info($"Invalid range response for {UrlPolicy.Redact(item.Url)}: {ex.Message}");
                // A malformed range after ranges were already disabled can't be cured by another
                // restart, so it becomes Fatal.
                if (item.RangesDisabled)
                    throw new DownloadException(FailureKind.Fatal,
                        "The server sent responses SelroRex couldn't validate. " + ex.Message);
                // Setting RangesDisabled makes CanAppend false, so the next pass plans a single
                // whole-file connection.
                ResetProgress(item, disableRanges: true);
                item.Message = "The server's partial-download (range) responses didn't match what was " +
                               "requested, so SelroRex switched to a single connection and restarted " +
                               "the download.";
                continue;
            }
            catch (DownloadException ex) when (ex.Kind == FailureKind.InsecureRedirect)
            {
                // The redirect check's message is shown as an insecure-HTTP prompt; the loop then
                // breaks and RunAsync returns normally.
                RequireConfirmation(item, ConfirmationKind.InsecureHttp, ex.Message);
            }
            break;
        }
    }

    /// <summary>
    /// Puts the item in a waiting state and saves it; callers return right after, leaving any
    /// staged data in place.
    /// </summary>
    private void RequireConfirmation(DownloadItem item, ConfirmationKind kind, string message)
    {
        item.Status = DownloadStatus.NeedsConfirmation;
        item.Confirmation = kind;
        item.Message = message;
        _persist(item);
    }

    /// <summary>
    /// Throws away all staged bytes and everything learned from the server, so the next pass probes
    /// and plans from scratch. RangesDisabled is set here but never cleared.
    /// </summary>
    public void ResetProgress(DownloadItem item, bool disableRanges)
    {
        DeleteStaging(item);
        item.Segments = new List<Segment>();
        item.TotalSize = null;
        item.ETag = null;
        item.LastModified = null;
        item.RangesSupported = false;
        if (disableRanges) item.RangesDisabled = true;
        // LiveBytes counts bytes that were written but not yet committed; with no segments left it
        // must be zero.
        Interlocked.Exchange(ref item.LiveBytes, 0);
        _persist(item);
    }

    /// <summary>
    /// Resuming at an offset is trusted only when ranges are supported and not disabled, a
    /// validator exists for If-Range, and the total size is known to bound the last range.
    /// </summary>
    private static bool CanAppend(DownloadItem item) =>
        item.RangesSupported && !item.RangesDisabled &&
        (item.ETag != null || item.LastModified != null) &&
        item.TotalSize != null;

    // ----- planning ---------------------------------------------------------

    private async Task PlanAsync(DownloadItem item, Uri uri, int connections, CancellationToken ct)
    {
        // The final URL and headers from the probe seed the item before any data is written.
        var probe = await HttpHelpers.ProbeAsync(_client, uri, item.AllowInsecureHttp, item.PageUrl, ct)
            .ConfigureAwait(false);

        item.EffectiveUrl = probe.FinalUri.ToString();
        item.TotalSize = probe.TotalSize;
        item.ETag = probe.ETag;
        item.LastModified = probe.LastModified;
        // A download that has disabled ranges keeps them off even if the server now advertises
        // support.
        item.RangesSupported = probe.RangesSupported && !item.RangesDisabled;
        if (probe.RangeResponseMalformed && !item.RangesDisabled)
        {
            item.RangesDisabled = true;
            item.Message = "The server's partial-download support looked invalid, so SelroRex is using a single connection.";
        }

        // A name the user picked is kept but still sanitized; otherwise the server's suggestion is
        // used, with "download" as the fallback.
        if (!item.FileNameChosenByUser || string.IsNullOrWhiteSpace(item.FileName))
            item.FileName = FileNameSanitizer.Sanitize(probe.SuggestedFileName, "download");
        else
            item.FileName = FileNameSanitizer.Sanitize(item.FileName, "download");

        var segments = new List<Segment>();
        // Splitting needs appendable ranges, a known total of at least twice MinSegmentSize, and
        // more than one requested connection; anything else gets one segment.
        if (CanAppend(item) && item.TotalSize is { } total && total >= 2 * MinSegmentSize && connections > 1)
        {
            // Each segment gets at least MinSegmentSize and the count stays within 1..16. Example:
            // total 10,000,000 with 8 connections and MinSegmentSize 1,048,576 gives total /
            // MinSegmentSize = 9, so count is 8 and part is 1,250,000.
            int count = (int)Math.Clamp(Math.Min(connections, total / MinSegmentSize), 1, 16);
            long part = total / count;
            for (int i = 0; i < count; i++)
            {
                long start = i * part;
                // The last segment absorbs the division remainder; in the example, segment 0
                // covers 0–1,249,999 and segment 7 covers 8,750,000–9,999,999.
                long end = i == count - 1 ? total - 1 : start + part - 1;
                segments.Add(new Segment { Start = start, End = end });
            }
        }
        else
        {
            // With an unknown size the single segment's End stays null; ValidateResponse or
            // TransferOnceAsync fills it in once the length is known.
            segments.Add(new Segment { Start = 0, End = item.TotalSize is { } t ? t - 1 : null });
        }

        // Starts from an empty file so no bytes from an earlier attempt survive.
        DeleteStaging(item);
        Directory.CreateDirectory(StagingDirectory(item));
        // FileShare.ReadWrite lets every worker later open its own write stream on this same file
        // at the same time.
        using (var create = new FileStream(StagingFile(item), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        {
            if (segments.Count > 1 && item.TotalSize is { } size)
                create.SetLength(size); // full length up front; writes can then land in any order
        }

        // Segments are assigned and saved only after the staging file exists, so a saved plan has
        // a file behind it.
        item.Segments = segments;
        _persist(item);
    }

    /// <summary>
    /// Brings staged bytes and segment records into agreement after a crash:
    /// lengths are committed only after a flush, and in-memory counts are lost
    /// on exit. Whatever is provably on disk is kept; everything else is pulled
    /// back to read again.
    /// </summary>
    private void Reconcile(DownloadItem item)
    {
        var file = StagingFile(item);
        // -1 marks a missing file, distinct from an existing empty one.
        long actual = File.Exists(file) ? new FileInfo(file).Length : -1;
        if (actual < 0)
        {
            Directory.CreateDirectory(StagingDirectory(item));
            using (var create = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                // A recreated file is sized as PlanAsync would size it: full length for several
                // segments, empty for one.
                if (item.Segments.Count > 1 && item.TotalSize is { } expected)
                    create.SetLength(expected);
            }
            // None of the recorded bytes survived, whatever length the new file was given, so every
            // count clamps to zero below.
            actual = 0;
        }

        // Works on copies, so the original records stay untouched until the whole clamped set
        // replaces them at once.
        var verified = item.Segments.Select(s => new Segment
        {
            Start = s.Start,
            End = s.End,
            Downloaded = s.Downloaded,
        }).ToList();
        foreach (var s in verified)
            s.Downloaded = Math.Clamp(Math.Min(s.Downloaded, Math.Max(0, actual - s.Start)), 0, s.Length ?? long.MaxValue);

        // Without append support a partly downloaded segment can't be continued, so all counts
        // reset and the file is truncated; complete or untouched segments trigger nothing.
        if (!CanAppend(item) && verified.Any(s => s.Downloaded > 0 && !s.IsComplete))
        {
            // Single connection: anything unverified starts over.
            foreach (var s in verified) s.Downloaded = 0;
            // FileMode.Create truncates the staged file to zero; the using declaration closes it
            // at the end of the method.
            using var create = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            item.Message = "This server doesn't support resuming, so the download restarted from the beginning.";
            // With one segment of unknown end, TotalSize is cleared too, so no length carries over
            // into the fresh attempt.
            if (item.Segments.Count == 1 && verified[0].End is null)
                item.TotalSize = null;
        }

        item.Segments = verified;
        // Uncommitted bytes from before the restart are not on record, so the live counter starts
        // over.
        Interlocked.Exchange(ref item.LiveBytes, 0);
    }

    private void CheckDiskSpace(DownloadItem item)
    {
        // With an unknown size nothing can be checked up front; a full disk then surfaces as an
        // IOException during transfer.
        if (item.TotalSize is not { } total) return;
        var remaining = total - item.DurableBytes();

        // The partial file lives in AppData; the finished file may be on another
        // drive entirely. Both have to fit.
        var stagingFree = FreeSpaceProbe(_stagingRoot);
        // An empty destination is checked against the staging root instead.
        var dest = string.IsNullOrEmpty(item.Directory) ? _stagingRoot : item.Directory;
        var destFree = FreeSpaceProbe(dest);
        bool sameVolume = DiskSpace.SameVolume(_stagingRoot, dest);

        // 16 MiB (16,777,216 bytes) added to each requirement.
        const long headroom = 16L << 20; // let the drive do its own bookkeeping
        // Staging needs only the bytes still to come. Example: a 100 MiB file with 40 MiB already
        // durable needs 60 MiB plus headroom here.
        if (stagingFree is { } sf && sf < remaining + headroom)
            throw new DownloadException(FailureKind.DiskFull,
                $"Not enough disk space. This download needs {Format.Bytes(remaining)} more, but only " +
                $"{Format.Bytes(sf)} is free on the drive SelroRex uses for partial files. Free up " +
                "space and choose Retry.");
        // On another volume the move writes a full copy, so the destination needs the whole file;
        // on the same volume the staging check covers both.
        if (!sameVolume && destFree is { } df && df < total + headroom)
            throw new DownloadException(FailureKind.DiskFull,
                $"Not enough disk space in the destination folder. The file needs {Format.Bytes(total)}, but only " +
                $"{Format.Bytes(df)} is free. Free up space or choose another folder, then Retry.");
    }

    // ----- transfer ---------------------------------------------------------

    private async Task DownloadSegmentsAsync(DownloadItem item, Uri uri, CancellationToken ct)
    {
        // Linked to the caller's token so a failing worker can cancel its siblings without
        // cancelling the caller.
        using var stopWorkers = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var failures = new List<Exception>();

        var workers = new List<Task>();
        for (int i = 0; i < item.Segments.Count; i++)
        {
            var seg = item.Segments[i];
            // Finished segments get no worker; if all are complete, WhenAll completes at once and
            // RunAsync goes straight to Finalize.
            if (seg.IsComplete) continue;
            // CancellationToken.None makes sure every worker starts and runs its own catch, so
            // every failure is recorded.
            workers.Add(Task.Run(async () =>
            {
                try { await RunSegmentAsync(item, uri, seg, stopWorkers.Token).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    lock (failures) failures.Add(ex);
                    stopWorkers.Cancel(); // one broken connection stops its siblings promptly
                }
            }, CancellationToken.None));
        }

        // The lambdas never let an exception escape, so WhenAll returns only after every segment
        // has stopped.
        await Task.WhenAll(workers).ConfigureAwait(false);
        // Saves whatever progress was committed, whether the workers finished or failed.
        _persist(item);

        // A pause or cancel from the caller wins over any recorded failure, including the
        // cancellations the workers collected.
        ct.ThrowIfCancellationRequested();

        if (failures.Count > 0)
        {
            // Remote-change aborts outrank retries: the whole download must start over.
            // Otherwise throw the highest-ranked download exception found.
            if (failures.OfType<DownloadException>().OrderBy(e => e.Kind switch
            {
                FailureKind.RemoteChanged => 0,
                FailureKind.MalformedRange => 1,
                FailureKind.DiskFull => 2,
                FailureKind.InsecureRedirect => 3,
                _ => 4,
            }).FirstOrDefault() is { } first)
                throw first;

            // Siblings stopped by stopWorkers.Cancel record OperationCanceledException; those are
            // skipped so the real cause is reported, wrapped as Fatal.
            if (failures.FirstOrDefault(e => e is not OperationCanceledException) is { } other)
            {
                throw new DownloadException(FailureKind.Fatal, "Unexpected error: " + other.Message, other);
            }

            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Keeps one segment's connection going until it is complete, restarting TransferOnceAsync from
    /// the committed offset after each recoverable failure.
    /// </summary>
    private async Task RunSegmentAsync(DownloadItem item, Uri uri, Segment seg, CancellationToken ct)
    {
        // Counts consecutive attempts that committed no new bytes; any progress resets it.
        int failuresWithoutProgress = 0;

        while (!seg.IsComplete)
        {
            long before = seg.Downloaded;
            Exception last;
            try
            {
                // True means the segment finished; false means the body ended early, which is
                // treated as a retryable drop.
                if (await TransferOnceAsync(item, uri, seg, ct).ConfigureAwait(false))
                    break;
                last = new DownloadException(FailureKind.Retryable,
                    "The connection closed before the download finished.");
            }
            catch (DownloadException ex) when (ex.Kind == FailureKind.Retryable)
            {
                last = ex;
            }
            catch (IOException ex) when (DiskSpace.IsDiskFull(ex))
            {
                // A full disk won't clear by retrying, so it stops the whole download with the
                // partial data kept.
                throw new DownloadException(FailureKind.DiskFull,
                    "The disk is full. Free up space and choose Retry; SelroRex kept the partial download.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new DownloadException(FailureKind.Fatal,
                    "SelroRex couldn't write its partial file: " + ex.Message, ex);
            }
            catch (IOException ex)
            {
                last = ex; // reset, aborted, premature close — all the same to us
            }
            catch (HttpRequestException ex)
            {
                last = ex;
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // A cancel of ct by the caller or by a failing sibling isn't caught here; only the
                // stall timer, which leaves ct untouched, becomes a TimeoutException to retry.
                last = new TimeoutException("No data was received for a while.", ex);
            }

            // Progress is judged by committed bytes, which TransferOnceAsync's finally block adds
            // even when the attempt failed.
            if (seg.Downloaded > before) failuresWithoutProgress = 0;

            // After a reset this makes the count 1 for the attempt that just failed.
            failuresWithoutProgress++;
            // With the default 6, the seventh failure in a row without progress is Fatal and the
            // message reports 6 retries.
            if (failuresWithoutProgress > MaxAttemptsWithoutProgress)
                throw new DownloadException(FailureKind.Fatal,
                    $"The connection kept failing ({failuresWithoutProgress - 1} retries without progress): {last.Message} " +
                    "SelroRex kept the partial data; choose Retry to continue.", last);

            // Partial data that can't be resumed with a range is discarded; the next attempt
            // starts at Start with a plain request and truncates the file.
            if (seg.Downloaded > 0 && !CanAppend(item))
            {
                // Segment owns the whole file and we couldn't resume either.
                seg.Downloaded = 0;
                item.Message = "The connection dropped and this server doesn't support resuming, so the download restarted from the beginning.";
            }

            // Delay is BaseRetryDelay × 2^(n−1), capped at MaxRetryDelay: n = 1 waits 1 s, n = 5
            // waits 16 s, and n = 6 would be 32 s but becomes 30 s.
            var delay = TimeSpan.FromMilliseconds(Math.Min(
                MaxRetryDelay.TotalMilliseconds,
                BaseRetryDelay.TotalMilliseconds * Math.Pow(2, failuresWithoutProgress - 1)));
            Log.Info($"Retrying {UrlPolicy.Redact(item.Url)} in {delay.TotalSeconds:0.#}s: {last.Message}");
            item.Message = $"Connection problem: {last.Message} Retrying (attempt {failuresWithoutProgress} of {MaxAttemptsWithoutProgress})…";
            // Waits on the linked token, so a sibling failure or a pause ends the wait at once
            // with OperationCanceledException.
            await Task.Delay(delay, ct).ConfigureAwait(false);
        }
    }

    /// <returns>True once the segment holds all of its expected bytes.</returns>
    private async Task<bool> TransferOnceAsync(DownloadItem item, Uri uri, Segment seg, CancellationToken ct)
    {
        // Resumes after committed bytes only; bytes that were written but not committed in a
        // failed attempt are fetched again.
        long offset = seg.Start + seg.Downloaded;
        // A fresh single-segment download at offset 0 sends a plain GET even when ranges work, so
        // the whole-file checks apply; every segment of a split download uses a range.
        bool useRange = CanAppend(item) && (item.Segments.Count > 1 || offset > 0);

        // "If-Range" makes the server answer with the new file (200) instead of
        // mixing bytes from two different versions. Without a strong ETag the
        // Last-Modified date serves as the validator.
        var (resp, finalUri, _) = await HttpHelpers.SendFollowingRedirectsAsync(_client, uri, item.AllowInsecureHttp,
            req =>
            {
                if (!useRange) return;
                // seg.End may be null, giving an open-ended range whose reported end
                // ValidateResponse compares with TotalSize − 1.
                req.Headers.Range = new RangeHeaderValue(offset, seg.End);
                if (item.ETag != null)
                    req.Headers.IfRange = new RangeConditionHeaderValue(new EntityTagHeaderValue(item.ETag));
                else if (DateTimeOffset.TryParse(item.LastModified, System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.AssumeUniversal, out var date))
                    req.Headers.IfRange = new RangeConditionHeaderValue(date);
            }, item.PageUrl, ct).ConfigureAwait(false);

        using (resp)
        {
            // Records where the data actually came from, for Mark-of-the-Web in Finalize.
            item.EffectiveUrl = finalUri.ToString();
            // Validation runs before the staged file is opened, so a rejected response writes
            // nothing.
            ValidateResponse(item, seg, resp, useRange, offset);

            var file = StagingFile(item);
            // Each attempt opens its own stream; FileShare.ReadWrite lets the other segments'
            // streams write to the same file at the same time.
            await using var fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, 1 << 16, FileOptions.Asynchronous);
            if (item.Segments.Count == 1) fs.SetLength(offset); // drop any leftover tail; cheap for a fresh file
            fs.Position = offset;

            await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // The rented buffer goes back to the pool in the finally block, whatever ends the
            // loop.
            var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
            long unflushed = 0;
            var sinceFlush = System.Diagnostics.Stopwatch.StartNew();
            // An unknown length reads until the server closes the body.
            long remaining = seg.Length is { } len ? len - seg.Downloaded : long.MaxValue;

            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                while (remaining > 0)
                {
                    // Re-armed before every read, so the timer measures silence between reads, not
                    // total transfer time; when it fires, the read ends with
                    // OperationCanceledException.
                    stall.CancelAfter(StallTimeout);
                    // Never reads past the segment's end, so bytes meant for a neighbouring
                    // segment are never written here.
                    int read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), stall.Token)
                        .ConfigureAwait(false);
                    // A zero read means the server closed the body; with a known length, remaining
                    // stays above zero and the attempt returns false.
                    if (read == 0) break;

                    // Writes use ct rather than stall.Token, so the stall timer never interrupts a
                    // disk write.
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    remaining -= read;
                    unflushed += read;
                    // LiveBytes shows uncommitted bytes for live progress; Commit moves them into
                    // seg.Downloaded.
                    Interlocked.Add(ref item.LiveBytes, read);

                    // Commits after FlushEveryBytes (4 MiB by default) or once more than 2 seconds
                    // have passed, whichever comes first; this bounds both the work lost in a
                    // crash and how stale the saved record gets.
                    if (unflushed >= FlushEveryBytes || sinceFlush.ElapsedMilliseconds > 2000)
                    {
                        Commit(item, seg, fs, ref unflushed);
                        sinceFlush.Restart();
                        _persist(item);
                    }
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
                // A failing final flush must not hide the exception that ended the loop.
                try { Commit(item, seg, fs, ref unflushed); } catch (IOException) { }
            }

            // Reached only with an unknown length and a body that ended normally, so the bytes
            // received define the file.
            if (seg.End is null)
            {
                // Length was unknown (chunked stream): now we know where it ended.
                seg.End = seg.Start + seg.Downloaded - 1;
                // Valid because a segment with unknown End comes only from PlanAsync's
                // single-segment branch, which starts at 0.
                item.TotalSize = seg.Downloaded;
                _persist(item);
                return true;
            }
            // False sends RunSegmentAsync into a retry from the committed offset.
            return seg.IsComplete;
        }
    }

    /// <summary>
    /// Moves flushed bytes into the segment's durable count and out of LiveBytes.
    /// </summary>
    private static void Commit(DownloadItem item, Segment seg, FileStream fs, ref long unflushed)
    {
        if (unflushed == 0) return;
        fs.Flush(flushToDisk: true); // bytes-on-disk <= committed count, so a crash can't over-report
        // Counted only after the flush returns; if the flush throws, the bytes stay uncommitted
        // and are fetched again.
        seg.Downloaded += unflushed;
        Interlocked.Add(ref item.LiveBytes, -unflushed);
        unflushed = 0;
    }

    /// <summary>
    /// Decides whether a response may be written at the current offset, throwing RemoteChanged
    /// (restart from zero), MalformedRange (disable ranges and restart) or another failure; a
    /// whole-file response may also supply a missing size or validators.
    /// </summary>
    private static void ValidateResponse(DownloadItem item, Segment seg, HttpResponseMessage resp,
        bool useRange, long offset)
    {
        // Weak ETags are ignored, so they are never compared or stored.
        var eTag = resp.Headers.ETag is { IsWeak: false } tag ? tag.Tag : null;
        // Last-Modified is kept as an invariant "R" string, and dates are compared as text against
        // the stored value.
        var lastModified = resp.Content.Headers.LastModified is { } d
            ? d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : null;

        // ETags are compared when both sides have one; Last-Modified only when no ETag is stored.
        // A server that stops sending a validator counts as unchanged.
        bool identityChanged =
            (item.ETag is not null && eTag is not null && eTag != item.ETag) ||
            (item.ETag is null && item.LastModified is not null &&
             lastModified is not null && lastModified != item.LastModified);

        if (useRange)
        {
            switch (resp.StatusCode)
            {
                case HttpStatusCode.PartialContent: // 206
                    if (identityChanged)
                        throw new DownloadException(FailureKind.RemoteChanged,
                            "The server's file identity (ETag/Last-Modified) changed.");

                    // Content-Range is read raw so the error message can quote it.
                    var range = HttpHelpers.ParseContentRange(resp.Content.Headers.TryGetValues("Content-Range", out var v)
                        ? v.FirstOrDefault() : null);
                    long? expectedEnd = seg.End ?? (item.TotalSize is { } t ? t - 1 : null);
                    // Everything must match the request exactly. Example: asking for
                    // 1,250,000–2,499,999 of 10,000,000 needs that range with total 10,000,000
                    // and, if present, Content-Length 1,250,000.
                    var fail = range == null || range.Start != offset || range.End != expectedEnd ||
                               range.Total != item.TotalSize ||
                               (resp.Content.Headers.ContentLength is { } len && len != range.End - range.Start + 1);
                    if (fail)
                        throw new DownloadException(FailureKind.MalformedRange,
                            $"Asked for bytes {offset}-{expectedEnd}/{item.TotalSize} but the server answered \"{v?.FirstOrDefault() ?? "no Content-Range"}\".");
                    return;

                case HttpStatusCode.OK: // 200: the validator no longer matched, or no range support
                    // A full body of another size or identity means the file changed; the same
                    // file without a range means the server doesn't honour ranges.
                    if (identityChanged || (resp.Content.Headers.ContentLength is { } l && l != item.TotalSize))
                        throw new DownloadException(FailureKind.RemoteChanged,
                            "The server sent a different version of the file.");
                    throw new DownloadException(FailureKind.MalformedRange,
                        "The server ignored the byte-range request.");

                // 416 means the offset lies beyond the server's current file, which calls for a
                // restart from zero.
                case HttpStatusCode.RequestedRangeNotSatisfiable: // 416
                    throw new DownloadException(FailureKind.RemoteChanged,
                        "The server says the requested range no longer exists (the file probably got smaller).");

                default:
                    throw HttpHelpers.StatusError(resp);
            }
        }

        // Whole-file request.
        if (resp.StatusCode == HttpStatusCode.PartialContent)
            throw new DownloadException(FailureKind.MalformedRange, "The server sent a partial response that wasn't requested.");
        if (resp.StatusCode != HttpStatusCode.OK)
            throw HttpHelpers.StatusError(resp);
        // Stops a link that now answers with a web page from being saved as the file.
        if (HttpHelpers.IsWebPage(resp.Content.Headers.ContentType?.MediaType,
                resp.RequestMessage?.RequestUri ?? new Uri(item.Url)))
            throw new DownloadException(FailureKind.NotAFile,
                "The link now returns a webpage instead of the file. It may have expired.");

        // A size change on a whole-file request is Fatal rather than RemoteChanged, so it doesn't
        // trigger an automatic restart.
        if (item.TotalSize is { } currentTotal && resp.Content.Headers.ContentLength is { } newTotal
            && newTotal != currentTotal)
            throw new DownloadException(FailureKind.Fatal,
                $"The server's file size changed from {currentTotal} to {newTotal} bytes.");
        // A size first learned here bounds the single segment, so the read loop stops at the
        // announced length.
        if (item.TotalSize is not { } && resp.Content.Headers.ContentLength is { } discovered
            && seg.End is not { })
        {
            item.TotalSize = discovered;
            seg.End = discovered - 1;
        }

        // Validators are filled in only when missing and not replaced, so later requests keep
        // comparing against the first version seen.
        if (eTag is not null && item.ETag is null) item.ETag = eTag;
        if (lastModified is not null && item.LastModified is null) item.LastModified = lastModified;
    }

    // ----- finalize ---------------------------------------------------------

    /// <summary>
    /// Moves the staged file into place. The destination is re-checked here,
    /// right before the move, so another application creating the file during
    /// the download can never be overwritten silently.
    /// </summary>
    private void Finalize(DownloadItem item)
    {
        item.Status = DownloadStatus.Finalizing;
        var staged = StagingFile(item);

        // The expected size is the sum of segment lengths, using the downloaded count where a
        // length is null.
        var verifiedTotal = item.Segments.Sum(s => s.Length ?? s.Downloaded);
        if (item.Segments.Any(s => !s.IsComplete) || (item.TotalSize is { } expected && expected != verifiedTotal))
            throw new DownloadException(FailureKind.Fatal,
                "The download ended with missing data, so SelroRex didn't save it.");

        var file = new FileInfo(staged);
        if (!file.Exists)
            throw new DownloadException(FailureKind.Fatal, "The partial file disappeared before it could be saved. Choose Retry.");
        // Bytes past the verified total are cut off; a shorter file means data is missing.
        if (file.Length > verifiedTotal)
            using (var trim = new FileStream(staged, FileMode.Open, FileAccess.Write, FileShare.None))
                trim.SetLength(verifiedTotal); // drop anything past the expected end
        else if (file.Length != verifiedTotal)
            throw new DownloadException(FailureKind.Fatal, "The partial file is shorter than expected. Choose Retry.");

        if (string.IsNullOrWhiteSpace(item.Directory))
            throw new DownloadException(FailureKind.Fatal, "No destination folder was chosen.");
        // Creates the chosen folder if it doesn't exist yet.
        Directory.CreateDirectory(item.Directory);

        var target = FileNameSanitizer.CombineInside(item.Directory, item.FileName ?? "download");
        // A directory with the same name counts too. Without confirmation the run ends here with
        // staging kept; a later RunAsync reconciles the complete segments, starts no workers and
        // comes back here.
        if ((File.Exists(target) || Directory.Exists(target)) && !item.OverwriteConfirmed)
        {
            RequireConfirmation(item, ConfirmationKind.Overwrite,
                $"\"{Path.GetFileName(target)}\" already exists in the destination folder. " +
                "Choose \"Overwrite\" to replace it or \"Keep both\" to save with a new name.");
            return;
        }

        try
        {
            // With OverwriteConfirmed false, Move fails instead of replacing a file created
            // between the check above and this call.
            File.Move(staged, target, overwrite: item.OverwriteConfirmed);
        }
        catch (IOException) when (File.Exists(target) && !item.OverwriteConfirmed)
        {
            RequireConfirmation(item, ConfirmationKind.Overwrite,
                $"\"{Path.GetFileName(target)}\" appeared in the destination folder just now. " +
                "Choose \"Overwrite\" or \"Keep both\".");
            return;
        }
        catch (IOException ex) when (DiskSpace.IsDiskFull(ex))
        {
            throw new DownloadException(FailureKind.DiskFull,
                "The destination drive is full. Free up space and choose Retry; the finished data is kept.", ex);
        }

        // Mark-of-the-Web is applied only once the file has its final name.
        _motw.Apply(target, item.EffectiveUrl ?? item.Url, item.PageUrl);
        // Staging is deleted only after a successful move, so any earlier failure keeps the data
        // for Retry.
        DeleteStaging(item);

        item.FinalPath = target;
        // Clears only messages about transient connection trouble; restart explanations stay
        // visible on the finished item.
        if (item.Message?.StartsWith("Connection problem") == true || item.Message?.StartsWith("Resuming after") == true)
            item.Message = null;
        item.Status = DownloadStatus.Completed;
        item.Confirmation = ConfirmationKind.None;
        item.CompletedAt = DateTimeOffset.Now;
        item.SpeedBytesPerSecond = 0;
        item.Eta = null;
        _persist(item);
        Log.Info($"Completed {UrlPolicy.Redact(item.Url)} ({item.TotalSize} bytes)");
    }
}
