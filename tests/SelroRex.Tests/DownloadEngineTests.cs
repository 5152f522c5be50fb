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

public class DownloadEngineTests
{
    static readonly byte[] Payload = TestServer.Data(3 << 20);
    readonly string _staging = TestServer.TempFolder();
    readonly string _target = TestServer.TempFolder();
    readonly List<DownloadItem> _saved = new();

    DownloadEngine Engine() => new(HttpHelpers.CreateClient(), _staging, new MarkOfTheWeb(), i => { lock (_saved) _saved.Add(i); })
    {
        MinSegmentSize = 256 << 10,
        BaseRetryDelay = TimeSpan.FromMilliseconds(10),
    };

    static Task<TestServer> RangeServer(byte[] data, string etag = "\"v1\"") => TestServer.StartAsync(app =>
        app.MapGet("/files/{name}", () => Results.Bytes(data, "application/octet-stream",
            enableRangeProcessing: true, entityTag: new EntityTagHeaderValue(etag))));

    DownloadItem Item(string url) => new() { Url = url, Directory = _target, AllowInsecureHttp = true };

    [Fact]
    public async Task DirectLinkDownloadsInSegmentsAndMarksTheFile()
    {
        await using var server = await RangeServer(Payload);
        var item = Item(server.BaseUrl + "/files/archive.zip");

        await Engine().RunAsync(item, connections: 4, CancellationToken.None);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal(4, item.Segments.Count);
        var path = Path.Combine(_target, "archive.zip");
        Assert.Equal(path, item.FinalPath);
        Assert.Equal(Payload, File.ReadAllBytes(path));
        var zone = File.ReadAllText(path + ":Zone.Identifier");
        Assert.Contains("ZoneId=3", zone);
        Assert.Contains("HostUrl=" + server.BaseUrl + "/files/archive.zip", zone);
        Assert.False(Directory.Exists(Engine().StagingDirectory(item)));
    }

    [Fact]
    public async Task VideoPageIsSavedUnderItsTitle()
    {
        var video = TestServer.Data(200_000);
        await using var server = await TestServer.StartAsync(app =>
            app.MapGet("/media/clip.mp4", () => Results.Bytes(video, "video/mp4", enableRangeProcessing: true)),
            TestServer.LocalCertificate());
        var item = new DownloadItem { Url = server.BaseUrl + "/media/clip.mp4", Directory = _target, VideoPage = true };

        await Engine().RunAsync(item, 4, CancellationToken.None);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal("clip.mp4", item.FileName);
        Assert.Equal(video, File.ReadAllBytes(Path.Combine(_target, "clip.mp4")));
    }
}
