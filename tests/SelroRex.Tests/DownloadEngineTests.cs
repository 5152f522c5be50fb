/*
 * Runs real downloads through DownloadEngine against a local server: the direct-link job split into
 * ranged segments, the video-page job through yt-dlp, and the rules the engine rests on (consent to
 * HTTP, an existing file, resume after a restart, a server without ranges, a file that changes, a
 * missing file, a full disk).
 */
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SelroRex.Core;

namespace SelroRex.Tests;

/// <summary>
/// The engine is given its staging folder directly, so unlike the manager tests this class needs no
/// environment variable and no serial collection.
/// </summary>
public class DownloadEngineTests
{
    /// <summary>
    /// 3 &lt;&lt; 20 = 3,145,728 bytes. With a 256 KiB minimum segment and four connections this
    /// splits into the four segments the first test asserts.
    /// </summary>
    static readonly byte[] Payload = TestServer.Data(3 << 20);
    readonly string _staging = TestServer.TempFolder();
    readonly string _target = TestServer.TempFolder();
    readonly List<DownloadItem> _saved = new();

    /// <summary>
    /// Each call builds a new engine over the same staging folder and saved-item list. A later
    /// engine therefore finds what an earlier one staged, which the overwrite and resume tests rely
    /// on. The small segment size lets a few megabytes split, and the 10 ms base retry delay keeps
    /// failing runs short.
    /// </summary>
    DownloadEngine Engine() => new(HttpHelpers.CreateClient(), _staging, new MarkOfTheWeb(), i => { lock (_saved) _saved.Add(i); })
    {
        MinSegmentSize = 256 << 10,
        BaseRetryDelay = TimeSpan.FromMilliseconds(10),
    };

    /// <summary>
    /// Serves any name under /files/ with range support and a fixed ETag, so every request looks
    /// like the same version of the file.
    /// </summary>
    static Task<TestServer> RangeServer(byte[] data, string etag = "\"v1\"") => TestServer.StartAsync(app =>
        app.MapGet("/files/{name}", () => Results.Bytes(data, "application/octet-stream",
            enableRangeProcessing: true, entityTag: new EntityTagHeaderValue(etag))));

    /// <summary>
    /// Servers started without a certificate are plain HTTP, and the consent test shows the engine
    /// stops for those. These items therefore allow HTTP up front.
    /// </summary>
    DownloadItem Item(string url) => new() { Url = url, Directory = _target, AllowInsecureHttp = true };

    [Fact]
    public async Task DirectLinkDownloadsInSegmentsAndMarksTheFile()
    {
        await using var server = await RangeServer(Payload);
        var item = Item(server.BaseUrl + "/files/archive.zip");

        // Four connections over 3 MiB gives four segments of 786,432 bytes each, all above the 256
        // KiB minimum.
        await Engine().RunAsync(item, connections: 4, CancellationToken.None);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal(4, item.Segments.Count);
        var path = Path.Combine(_target, "archive.zip");
        Assert.Equal(path, item.FinalPath);
        Assert.Equal(Payload, File.ReadAllBytes(path));
        // The Mark of the Web is written to the Zone.Identifier stream of the final file: zone 3,
        // the Internet zone, with the URL the file came from.
        var zone = File.ReadAllText(path + ":Zone.Identifier");
        Assert.Contains("ZoneId=3", zone);
        Assert.Contains("HostUrl=" + server.BaseUrl + "/files/archive.zip", zone);
        // The item's staging directory is deleted once the file is in place.
        Assert.False(Directory.Exists(Engine().StagingDirectory(item)));
    }

    [Fact]
    public async Task VideoPageIsSavedUnderItsTitle()
    {
        // 200,000 bytes served under both the video path and the audio path, over HTTPS.
        var video = TestServer.Data(200_000);
        await using var server = await TestServer.StartAsync(app =>
        {
            app.MapGet("/media/clip.mp4", () => Results.Bytes(video, "video/mp4", enableRangeProcessing: true));
            app.MapGet("/media/song.m4a", () => Results.Bytes(video, "audio/mp4", enableRangeProcessing: true));
        }, TestServer.LocalCertificate());
        var item = new DownloadItem { Url = server.BaseUrl + "/media/clip.mp4", Directory = _target, VideoPage = true };

        await Engine().RunAsync(item, 4, CancellationToken.None);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        // The name comes from the page's title, which for a direct media URL is the file name,
        // clip.mp4.
        Assert.Equal("clip.mp4", item.FileName);
        Assert.Equal(video, File.ReadAllBytes(Path.Combine(_target, "clip.mp4")));

        // Asking for AudioM4a output saves the same bytes as song.m4a.
        var audio = new DownloadItem { Url = server.BaseUrl + "/media/song.m4a", Directory = _target, VideoPage = true, MediaOutput = MediaOutput.AudioM4a };
        await Engine().RunAsync(audio, 4, CancellationToken.None);
        Assert.Equal(video, File.ReadAllBytes(Path.Combine(_target, "song.m4a")));

        var missing = new DownloadItem { Url = server.BaseUrl + "/media/gone.mp4", Directory = _target, VideoPage = true };
        // A page that isn't there fails with a DownloadException whose message starts with the
        // downloader's "ERROR:" line.
        var failure = await Assert.ThrowsAsync<DownloadException>(() => Engine().RunAsync(missing, 4, CancellationToken.None));
        Assert.StartsWith("ERROR:", failure.Message);
    }

    [Fact]
    public async Task PlainHttpWaitsForConsentThenDownloads()
    {
        var requests = 0;
        await using var server = await TestServer.StartAsync(app => app.MapGet("/f.bin", () =>
        {
            // Interlocked, because the server handles requests on its own threads.
            Interlocked.Increment(ref requests);
            return Results.Bytes(Payload, "application/octet-stream");
        }));
        var item = Item(server.BaseUrl + "/f.bin");
        item.AllowInsecureHttp = false;

        // Without consent, RunAsync returns normally with a confirmation status instead of
        // throwing, and it makes no request at all: the counter stays at 0.
        await Engine().RunAsync(item, 4, CancellationToken.None);
        Assert.Equal((DownloadStatus.NeedsConfirmation, ConfirmationKind.InsecureHttp, 0), (item.Status, item.Confirmation, requests));

        item.AllowInsecureHttp = true;
        // The same item is run again after consent and downloads in full from a server that offers
        // no ranges.
        await Engine().RunAsync(item, 4, CancellationToken.None);
        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal(Payload, File.ReadAllBytes(item.FinalPath!));
    }

    [Fact]
    public async Task ExistingFileWaitsForOverwriteThenReplacesIt()
    {
        await using var server = await RangeServer(Payload);
        var path = Path.Combine(_target, "f.bin");
        File.WriteAllText(path, "older");
        var item = Item(server.BaseUrl + "/files/f.bin");

        // The file is downloaded to staging first, then the engine stops before replacing "older",
        // keeping the staged file for the confirmed run.
        await Engine().RunAsync(item, 4, CancellationToken.None);
        Assert.Equal((DownloadStatus.NeedsConfirmation, ConfirmationKind.Overwrite), (item.Status, item.Confirmation));
        Assert.Equal("older", File.ReadAllText(path));
        Assert.True(File.Exists(Engine().StagingFile(item)));

        item.OverwriteConfirmed = true;
        await Engine().RunAsync(item, 4, CancellationToken.None);
        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal(Payload, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task SavedPartialRecordResumesFromItsCommittedBytes()
    {
        var ranges = new List<string>();
        await using var server = await TestServer.StartAsync(app => app.MapGet("/f.bin", (HttpRequest request) =>
        {
            lock (ranges) ranges.Add(request.Headers.Range.ToString());
            return Results.Bytes(Payload, "application/octet-stream", enableRangeProcessing: true,
                entityTag: new EntityTagHeaderValue("\"v1\""));
        }));
        // What a saved record looks like after the app closed mid-download.
        var item = Item(server.BaseUrl + "/f.bin");
        item.FileName = "f.bin";
        item.TotalSize = Payload.Length;
        item.ETag = "\"v1\"";
        item.RangesSupported = true;
        item.Segments = new() { new Segment { Start = 0, End = Payload.Length - 1, Downloaded = 1000 } };
        var engine = Engine();
        Directory.CreateDirectory(engine.StagingDirectory(item));
        File.WriteAllBytes(engine.StagingFile(item), Payload[..1500]);

        // The saved size, ETag and range support leave no need to probe. The only request asks for
        // bytes=1000-3145727.
        await engine.RunAsync(item, 4, CancellationToken.None);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal(new[] { $"bytes=1000-{Payload.Length - 1}" }, ranges);
        Assert.Equal(Payload, File.ReadAllBytes(item.FinalPath!));

        // A record of two segments whose staged file was deleted: nothing of it is on disk, so both
        // segments are read again from their starts.
        ranges.Clear();
        var lost = Item(server.BaseUrl + "/f.bin");
        lost.FileName = "lost.bin";
        lost.TotalSize = Payload.Length;
        lost.ETag = "\"v1\"";
        lost.RangesSupported = true;
        // half = 1,572,864, so the segments are 0–1,572,863 and 1,572,864–3,145,727.
        int half = Payload.Length / 2;
        lost.Segments = new()
        {
            new Segment { Start = 0, End = half - 1, Downloaded = 1000 },
            new Segment { Start = half, End = Payload.Length - 1, Downloaded = 2000 },
        };

        await engine.RunAsync(lost, 4, CancellationToken.None);

        Assert.Equal(DownloadStatus.Completed, lost.Status);
        // Sorted because the two segments are requested concurrently and their order is not fixed.
        Assert.Equal(new[] { $"bytes=0-{half - 1}", $"bytes={half}-{Payload.Length - 1}" }, ranges.Order());
        Assert.Equal(Payload, File.ReadAllBytes(lost.FinalPath!));
    }

    [Fact]
    public async Task ServerIgnoringRangesFallsBackToOneConnection()
    {
        // Answers the one-byte probe as a range, then ignores every later range.
        await using var server = await TestServer.StartAsync(app => app.MapGet("/f.bin", (HttpRequest request) =>
            request.Headers.Range.ToString() == "bytes=0-0"
                ? Results.Bytes(Payload, "application/octet-stream", enableRangeProcessing: true, entityTag: new EntityTagHeaderValue("\"v1\""))
                : Results.Bytes(Payload, "application/octet-stream", entityTag: new EntityTagHeaderValue("\"v1\""))));
        var item = Item(server.BaseUrl + "/f.bin");

        await Engine().RunAsync(item, 4, CancellationToken.None);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        // After the probe, every range request gets the whole file with status 200. The engine
        // then turns ranges off for the item and downloads everything as one segment.
        Assert.True(item.RangesDisabled);
        Assert.Single(item.Segments);
        Assert.Equal(Payload, File.ReadAllBytes(item.FinalPath!));
    }

    [Fact]
    public async Task FileChangingMidDownloadRestartsWithTheNewVersion()
    {
        // Every byte is inverted, so any mix of the two versions would fail the final comparison.
        var newer = Payload.Select(b => (byte)~b).ToArray();
        var version = 1;
        await using var server = await TestServer.StartAsync(app => app.MapGet("/f.bin", () =>
        {
            // The first probe sees version 1; everything after it, version 2.
            var current = Interlocked.Exchange(ref version, 2);
            return Results.Bytes(current == 1 ? Payload : newer, "application/octet-stream",
                enableRangeProcessing: true, entityTag: new EntityTagHeaderValue($"\"v{current}\""));
        }));
        var item = Item(server.BaseUrl + "/f.bin");

        await Engine().RunAsync(item, 4, CancellationToken.None);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        // The ETag changing from "v1" to "v2" makes the engine restart once and save the newer
        // version.
        Assert.Equal(1, item.Restarts);
        Assert.Equal(newer, File.ReadAllBytes(item.FinalPath!));
    }

    [Fact]
    public async Task MissingFileAndFullDiskStopTheDownload()
    {
        await using var server = await RangeServer(Payload);

        var missing = await Assert.ThrowsAsync<DownloadException>(() =>
            Engine().RunAsync(Item(server.BaseUrl + "/nothing-here"), 4, CancellationToken.None));
        // An unmapped path answers 404, which the engine reports as Expired.
        Assert.Equal(FailureKind.Expired, missing.Kind);

        var engine = Engine();
        // Reports 1000 free bytes, far less than the 3 MiB file, so the run fails as DiskFull.
        // Unlike the confirmations, this failure is thrown rather than returned as a status.
        engine.FreeSpaceProbe = _ => 1000;
        var full = await Assert.ThrowsAsync<DownloadException>(() =>
            engine.RunAsync(Item(server.BaseUrl + "/files/f.bin"), 4, CancellationToken.None));
        Assert.Equal(FailureKind.DiskFull, full.Kind);
    }
}
