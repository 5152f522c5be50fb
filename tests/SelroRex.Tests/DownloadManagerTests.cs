/*
 * The download list as the main window drives it, through AppServices on a data folder of each
 * test's own: the queue's concurrency limit, pause and resume, cancel and retry, remove and move,
 * a restart that picks the list up again, the two confirmations, and saved settings.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using SelroRex.Core;

namespace SelroRex.Tests;

/// <summary>Tests that point the data folder somewhere through the environment, one at a time.</summary>
[CollectionDefinition("DataFolder", DisableParallelization = true)]
public class DataFolderCollection { }

/// <summary>
/// The constructor sets the process-wide XDG_DATA_HOME, so these tests run one at a time in the
/// DataFolder collection.
/// </summary>
[Collection("DataFolder")]
public class DownloadManagerTests : IDisposable
{
    /// <summary>
    /// 1 &lt;&lt; 20 = 1,048,576 bytes.
    /// </summary>
    static readonly byte[] Payload = TestServer.Data(1 << 20);
    readonly string _downloads = TestServer.TempFolder();
    /// <summary>
    /// Every AppServices a test builds, so Dispose can shut down each manager and no download
    /// outlives its test.
    /// </summary>
    readonly List<AppServices> _started = new();

    /// <summary>
    /// A fresh data folder for every test, set before any AppServices is built, so settings, the
    /// saved list and AppPaths.StagingRoot all start empty.
    /// </summary>
    public DownloadManagerTests() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestServer.TempFolder());

    public void Dispose()
    {
        foreach (var services in _started) services.Manager.Shutdown();
    }

    AppServices Services()
    {
        var services = new AppServices();
        _started.Add(services);
        return services;
    }

    DownloadItem Item(string url) => new() { Url = url, Directory = _downloads, AllowInsecureHttp = true };

    /// <summary>
    /// Looks the item up by Id in the manager's list. After a restart that list holds items loaded
    /// from disk, not the test's own objects.
    /// </summary>
    static DownloadItem Find(AppServices services, DownloadItem item) => services.Manager.Items.Single(i => i.Id == item.Id);

    /// <summary>
    /// Waits until the item reaches the given status, Completed by default. The message names the
    /// URL and the status if the wait gives up.
    /// </summary>
    static Task Finished(AppServices services, DownloadItem item, DownloadStatus status = DownloadStatus.Completed) =>
        TestServer.WaitFor(() => Find(services, item).Status == status, $"{item.Url} to be {status}");

    [Fact]
    public async Task QueueRunsItemsOneAfterTheOtherWithALimitOfOne()
    {
        var order = new List<string>();
        await using var server = await TestServer.StartAsync(app => app.MapGet("/{name}", (string name) =>
        {
            lock (order) order.Add(name);
            return Results.Bytes(Payload, "application/octet-stream");
        }));
        var services = Services();
        services.SaveSettings(new AppSettings { MaxConcurrentDownloads = 1 });
        var first = Item(server.BaseUrl + "/a.bin");
        var second = Item(server.BaseUrl + "/b.bin");

        // The limit is saved before either item is added, so the second item queues behind the
        // first.
        services.Manager.Add(first, startNow: true);
        services.Manager.Add(second, startNow: true);
        await Finished(services, second);

        Assert.Equal(DownloadStatus.Completed, Find(services, first).Status);
        // Each file is requested twice, a probe and then the body. Both of a.bin's requests come
        // before b.bin's, so with a limit of one the second download didn't start until the first
        // had finished.
        Assert.Equal(new[] { "a.bin", "a.bin", "b.bin", "b.bin" }, order);
        Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(_downloads, "a.bin")));
        Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(_downloads, "b.bin")));
    }

    [Fact]
    public async Task PausedDownloadResumesFromItsKeptData()
    {
        var starts = new List<long>();
        // MapSlowFile records the start offset of each request in starts, and the 50 ms pace keeps
        // the download running long enough to pause.
        await using var server = await TestServer.StartAsync(app =>
            TestServer.MapSlowFile(app, "/slow.bin", Payload, starts, TimeSpan.FromMilliseconds(50)));
        var services = Services();
        var item = Item(server.BaseUrl + "/slow.bin");
        services.Manager.Add(item, startNow: true);
        // Waits for committed bytes so the pause has kept data to resume from.
        await TestServer.WaitFor(() => item.DurableBytes() > 0, "committed bytes");

        services.Manager.Pause(item.Id);
        await Finished(services, item, DownloadStatus.Paused);
        var kept = item.DurableBytes();
        services.Manager.Resume(item.Id);
        await Finished(services, item);

        // The request after resuming starts exactly at the bytes the pause kept.
        Assert.Equal(kept, starts.Last());
        Assert.Equal(Payload, File.ReadAllBytes(item.FinalPath!));
    }

    [Fact]
    public async Task CancelDeletesTheStagedDataAndRetryStartsAgain()
    {
        var starts = new List<long>();
        await using var server = await TestServer.StartAsync(app =>
            TestServer.MapSlowFile(app, "/slow.bin", Payload, starts, TimeSpan.FromMilliseconds(5)));
        var services = Services();
        var item = Item(server.BaseUrl + "/slow.bin");
        // The staging folder is the item's Id in "N" format under the staging root.
        var staging = Path.Combine(AppPaths.StagingRoot, item.Id.ToString("N"));
        services.Manager.Add(item, startNow: true);
        await TestServer.WaitFor(() => item.Status == DownloadStatus.Downloading, "the download to run");

        // Cancel deletes the staged data and clears the segments. Retry then starts from the
        // beginning and still completes.
        services.Manager.Cancel(item.Id);
        await Finished(services, item, DownloadStatus.Cancelled);
        Assert.False(Directory.Exists(staging));
        Assert.Empty(item.Segments);

        services.Manager.Retry(item.Id);
        await Finished(services, item);
        Assert.Equal(Payload, File.ReadAllBytes(item.FinalPath!));
    }

    [Fact]
    public async Task FailedDownloadKeepsItsMessageAndRetryCompletesIt()
    {
        var available = false;
        var version = 0;
        // Large enough to be split, so each segment's range request checks the version.
        var large = TestServer.Data(2 << 20);
        await using var server = await TestServer.StartAsync(app =>
        {
            // Until available is set, /late.bin answers 404 and /changing.bin sends a new ETag on
            // every request.
            app.MapGet("/late.bin", () =>
                available ? Results.Bytes(Payload, "application/octet-stream") : Results.NotFound());
            // Another version on every request until the server is available, then one version.
            app.MapGet("/changing.bin", () => Results.Bytes(large, "application/octet-stream", enableRangeProcessing: true,
                entityTag: new EntityTagHeaderValue(available ? "\"stable\"" : $"\"v{Interlocked.Increment(ref version)}\"")));
        });
        var services = Services();
        var item = Item(server.BaseUrl + "/late.bin");
        var changing = Item(server.BaseUrl + "/changing.bin");
        services.Manager.Add(item, startNow: true);
        services.Manager.Add(changing, startNow: true);
        await Finished(services, item, DownloadStatus.Failed);
        await Finished(services, changing, DownloadStatus.Failed);
        Assert.Contains("HTTP 404", item.Message);
        // Every request seeing a different version makes the engine give up with a "kept changing"
        // message.
        Assert.Contains("kept changing", changing.Message);

        // After this the ETag stays "stable", so retrying both items completes them.
        available = true;
        services.Manager.Retry(item.Id);
        services.Manager.Retry(changing.Id);
        await Finished(services, item);
        await Finished(services, changing);
        Assert.Equal(Payload, File.ReadAllBytes(item.FinalPath!));
        Assert.Equal(large, File.ReadAllBytes(changing.FinalPath!));
    }

    [Fact]
    public void RemoveAndMoveKeepTheListInBounds()
    {
        var services = Services();
        // These example.com URLs are never fetched, because the items are added with startNow
        // false.
        var items = Enumerable.Range(0, 3).Select(i => Item($"https://example.com/{i}.bin")).ToList();
        foreach (var item in items) services.Manager.Add(item, startNow: false);
        Guid[] Order() => services.Manager.Items.Select(i => i.Id).ToArray();

        // Moving the first item up or the last item down leaves the order unchanged.
        services.Manager.Move(items[0].Id, -1);
        services.Manager.Move(items[2].Id, 1);
        Assert.Equal(items.Select(i => i.Id), Order());
        // Moving the first item down one place swaps it with the second.
        services.Manager.Move(items[0].Id, 1);
        Assert.Equal(new[] { items[1].Id, items[0].Id, items[2].Id }, Order());

        var staging = Path.Combine(AppPaths.StagingRoot, items[1].Id.ToString("N"));
        Directory.CreateDirectory(staging);
        // Removing an item also deletes its staging folder.
        services.Manager.Remove(items[1].Id);
        Assert.Equal(new[] { items[0].Id, items[2].Id }, Order());
        Assert.False(Directory.Exists(staging));
    }

    [Fact]
    public async Task RestartPicksUpTheSavedListAndQueuesTheRunningItem()
    {
        var starts = new List<long>();
        await using var server = await TestServer.StartAsync(app =>
            TestServer.MapSlowFile(app, "/slow.bin", Payload, starts, TimeSpan.FromMilliseconds(50)));
        var before = Services();
        var running = Item(server.BaseUrl + "/slow.bin");
        var paused = Item("https://example.com/later.bin");
        before.Manager.Add(running, startNow: true);
        before.Manager.Add(paused, startNow: false);
        await TestServer.WaitFor(() => running.DurableBytes() > 0, "committed bytes");

        // Shuts the first manager down mid-download, and then a new AppServices reads the saved
        // list from the same data folder.
        before.Manager.Shutdown();
        // Taken out of _started so Dispose doesn't shut this manager down a second time.
        _started.Remove(before);
        var after = Services();

        // The saved order is kept, and the paused item stays paused, while the running one is
        // queued and resumes.
        Assert.Equal(new[] { running.Id, paused.Id }, after.Manager.Items.Select(i => i.Id));
        Assert.Equal(DownloadStatus.Paused, Find(after, paused).Status);
        await Finished(after, running);
        // The resumed request starts after zero, so the bytes committed before the restart were
        // kept.
        Assert.True(starts.Last() > 0);
        Assert.Equal(Payload, File.ReadAllBytes(Find(after, running).FinalPath!));
    }

    [Fact]
    public async Task AllowHttpAndKeepBothFinishTheDownload()
    {
        await using var server = await TestServer.StartAsync(app =>
            app.MapGet("/f.bin", () => Results.Bytes(Payload, "application/octet-stream")));
        var services = Services();
        var plain = Item(server.BaseUrl + "/f.bin");
        plain.AllowInsecureHttp = false;
        services.Manager.Add(plain, startNow: true);
        await Finished(services, plain, DownloadStatus.NeedsConfirmation);
        Assert.Equal(ConfirmationKind.InsecureHttp, plain.Confirmation);
        // "Keep both" is for an existing file, not for this wait.
        services.Manager.ResolveOverwrite(plain.Id, overwrite: false);
        // Keep both does nothing while the item waits for HTTP consent: the status is unchanged
        // and no file name has been chosen yet.
        Assert.Equal((DownloadStatus.NeedsConfirmation, (string?)null), (plain.Status, plain.FileName));
        services.Manager.ConfirmInsecureHttp(plain.Id);
        await Finished(services, plain);

        // f.bin now exists, so the same URL stops for an overwrite confirmation. Keep both then
        // saves it as "f (1).bin".
        var again = Item(server.BaseUrl + "/f.bin");
        services.Manager.Add(again, startNow: true);
        await Finished(services, again, DownloadStatus.NeedsConfirmation);
        Assert.Equal(ConfirmationKind.Overwrite, again.Confirmation);
        services.Manager.ResolveOverwrite(again.Id, overwrite: false);
        await Finished(services, again);

        Assert.Equal(Path.Combine(_downloads, "f (1).bin"), again.FinalPath);
        Assert.Equal(Payload, File.ReadAllBytes(again.FinalPath!));
    }

    [Fact]
    public void SavedSettingsAreReadBackNormalized()
    {
        // Written by one AppServices and read back by a second one from the same data folder.
        Services().SaveSettings(new AppSettings { ConnectionsPerDownload = 50, DefaultDirectory = "", ExcludedSites = { " A.com" } });

        var settings = Services().Settings;

        // 50 connections are capped at 16, " A.com" is trimmed and lowercased, and an empty folder
        // becomes one named Downloads.
        Assert.Equal(16, settings.ConnectionsPerDownload);
        Assert.Equal(new[] { "a.com" }, settings.ExcludedSites);
        Assert.Equal("Downloads", Path.GetFileName(settings.DefaultDirectory));
    }
}
