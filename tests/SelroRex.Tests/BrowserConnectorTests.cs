/*
 * The browser integration: the connector program started as the browser starts it, talking over
 * the pipe to the app's real IpcServer and message handler, with the offer window replaced by a
 * function that answers the way the window does. Then the handler's rules: refused callers,
 * settings that keep downloads in the browser, the hand-off check, tokens that are dropped, and
 * media buttons.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SelroRex.App;
using SelroRex.Core;

namespace SelroRex.Tests;

/// <summary>
/// Shares the non-parallel "DataFolder" collection because InitializeAsync sets the process-wide
/// XDG_DATA_HOME and SELROREX_PIPE variables, which another class running at the same time would
/// overwrite.
/// </summary>
[Collection("DataFolder")]
public class BrowserConnectorTests : IAsyncLifetime
{
    /// <summary>
    /// NativeProtocol.IsAllowedOrigin accepts this origin, as ProtocolTests shows. It is passed
    /// both as the connector process's argument and as the caller origin in Handle, while the
    /// refusal test uses a different origin to get errors.
    /// </summary>
    const string Origin = "chrome-extension://EXTENSION_ID_PLACEHOLDER/";
    /// <summary>
    /// The 100,000 bytes served at /files/report.pdf. Every offer reports this length as
    /// totalBytes, so the hand-off check sees matching sizes for that path.
    /// </summary>
    static readonly byte[] Report = TestServer.Data(100_000);
    readonly string _downloads = TestServer.TempFolder();
    /// <summary>
    /// A fresh pipe name per test instance, so connectors started by one test never reach another
    /// test's IpcServer.
    /// </summary>
    readonly string _pipe = "selrorex-test-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Every request that reached StartLikeTheWindow. The settings test asserts it stays empty to
    /// show the window was never consulted, and the media test reads the single request it holds.
    /// </summary>
    readonly List<OfferRequest> _offered = new();
    /// <summary>
    /// These are assigned in InitializeAsync, which xUnit runs before each test and pairs with
    /// DisposeAsync afterwards.
    /// </summary>
    AppServices _services = null!;
    BrowserMessageHandler _handler = null!;
    IpcServer _server = null!;
    TestServer _web = null!;

    public async Task InitializeAsync()
    {
        // Both variables are set before any app object is built, so AppServices starts on an empty
        // data folder and the pipe name belongs to this test alone.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestServer.TempFolder());
        Environment.SetEnvironmentVariable("SELROREX_PIPE", _pipe);
        _services = new AppServices();
        // The handler gets StartLikeTheWindow in place of the window, and the server hands every
        // pipe message to the handler's HandleAsync.
        _handler = new BrowserMessageHandler(_services, StartLikeTheWindow);
        _server = new IpcServer(_handler.HandleAsync);
        // Started before any test launches a Connector, so the host process finds a listener on
        // the pipe.
        _server.Start();
        // Served over HTTPS with a local certificate. /files/report.pdf returns the report with
        // range support. /get/file.zip answers with an HTML page, which makes the hand-off check
        // refuse it.
        _web = await TestServer.StartAsync(app =>
        {
            app.MapGet("/files/report.pdf", () => Results.Bytes(Report, "application/pdf", enableRangeProcessing: true));
            app.MapGet("/get/file.zip", () => Results.Content("<html>Sign in</html>", "text/html"));
        }, TestServer.LocalCertificate());
    }

    public async Task DisposeAsync()
    {
        // Stops taking pipe messages first, then shuts down the download manager, then disposes
        // the web server its downloads read from.
        _server.Stop();
        _services.Manager.Shutdown();
        await _web.DisposeAsync();
    }

    /// <summary>What the offer window does on Start: a browser download must pass the check first.</summary>
    async Task<OfferDecision> StartLikeTheWindow(OfferRequest request, Func<DownloadItem, Task<string?>> check, CancellationToken gone)
    {
        // Records the request, then builds the item the window would start, saving into this
        // test's downloads folder.
        lock (_offered) _offered.Add(request);
        var item = new DownloadItem { Url = request.Url!, PageUrl = request.PageUrl, Directory = _downloads };
        // Only downloads taken over from the browser run the check, and media buttons skip it. A
        // null result accepts the hand-off. A string is the reason returned with keepInBrowser,
        // and no item goes with it.
        if (request.FromBrowserDownload && await check(item) is { } reason)
            return new OfferDecision(OfferChoice.KeepInBrowser, null, reason);
        return new OfferDecision(OfferChoice.Start, item);
    }

    /// <summary>
    /// Builds an offer message for a path on the local server. totalBytes is always Report.Length,
    /// and a null pageUrl is written as a JSON null.
    /// </summary>
    string Offer(string id, string path, string mime, string? pageUrl = null) => new JsonObject
    {
        ["type"] = "offer", ["requestId"] = id, ["url"] = _web.BaseUrl + path, ["mime"] = mime,
        ["totalBytes"] = Report.Length, ["pageUrl"] = pageUrl, ["browser"] = "chrome",
    }.ToJsonString();

    /// <summary>
    /// Builds a commit or abort message that carries the token from an earlier offer reply, or a
    /// JSON null when the reply had none.
    /// </summary>
    static string WithToken(string type, string id, string? token) =>
        new JsonObject { ["type"] = type, ["requestId"] = id, ["token"] = token }.ToJsonString();

    /// <summary>
    /// Calls the handler directly with the allowed origin, leaving out the connector process and
    /// the pipe, for tests about the handler's rules alone.
    /// </summary>
    async Task<IpcResult> Handle(string json) => await _handler.HandleAsync(Origin, JsonNode.Parse(json), CancellationToken.None);

    /// <summary>
    /// Runs SelroRexHost.dll as its own process the way the browser launches it, with the origin as
    /// its argument and native-messaging frames on standard input and output.
    /// </summary>
    sealed class Connector : IDisposable
    {
        readonly Process _process;

        public Connector(string origin, string pipe)
        {
            // DOTNET_HOST_PATH is set by the dotnet CLI for processes it runs. Otherwise "dotnet"
            // is looked up on the PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "SelroRexHost.dll"), origin },
                Environment = { ["SELROREX_PIPE"] = pipe },
            };
            _process = Process.Start(start)!;
        }

        public async Task<JsonNode> SendAsync(string json)
        {
            await NativeProtocol.WriteFrameAsync(_process.StandardInput.BaseStream, json);
            // Each send waits for exactly one reply frame, so requests and replies stay paired in
            // order.
            return JsonNode.Parse((await NativeProtocol.ReadFrameAsync(_process.StandardOutput.BaseStream))!)!;
        }

        public async Task<int> ExitCodeAsync()
        {
            // Closing standard input is the end of the browser session for the host. The 30-second
            // token makes the wait throw instead of hanging if the host never exits. The tests
            // expect exit code 0 after a normal session and 1 for a refused origin.
            _process.StandardInput.Close();
            await _process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // Kills a host that is still running, for example when an assertion fails before
            // ExitCodeAsync.
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }

    [Fact]
    public async Task ConnectorCarriesHelloOfferAndCommitToTheApp()
    {
        using var connector = new Connector(Origin, _pipe);

        var hello = await connector.SendAsync("{\"type\":\"hello\",\"requestId\":\"h1\",\"browser\":\"chrome\",\"extVersion\":\"2.1\"}");
        // Compared as an exact string, so field order matters: the settings come first and
        // requestId is appended last, as NativeProtocol.Reply does.
        Assert.Equal("{\"ok\":true,\"popups\":true,\"mediaButtons\":true,\"excludedSites\":[],\"requestId\":\"h1\"}", hello.ToJsonString());
        // The hello also records the extension version under the browser's name in the saved
        // browser status.
        Assert.Equal("2.1", BrowserStatus.Load()["chrome"].ExtensionVersion);

        var offer = await connector.SendAsync(Offer("o1", "/files/report.pdf", "application/pdf"));
        Assert.Equal("start", (string?)offer["decision"]);
        Assert.Equal("o1", (string?)offer["requestId"]);

        // The token from the offer reply ties this commit to that offer. Only the commit adds the
        // item to the manager, which then downloads report.pdf into the downloads folder.
        var commit = await connector.SendAsync(WithToken("commit", "c1", (string?)offer["token"]));
        Assert.Equal("{\"ok\":true,\"requestId\":\"c1\"}", commit.ToJsonString());
        var item = Assert.Single(_services.Manager.Items);
        await TestServer.WaitFor(() => item.Status == DownloadStatus.Completed, "the committed download");
        Assert.Equal(Report, File.ReadAllBytes(Path.Combine(_downloads, "report.pdf")));
        Assert.Equal(0, await connector.ExitCodeAsync());
    }

    [Fact]
    public async Task RefusedCallersAndMessagesGetErrors()
    {
        // A host started for an unknown origin exits with code 1 before any message. The handler,
        // called directly with that origin, also replies with an error.
        using (var stranger = new Connector("chrome-extension://someone-else/", _pipe))
            Assert.Equal(1, await stranger.ExitCodeAsync());
        Assert.NotNull((await _handler.HandleAsync("chrome-extension://someone-else/",
            JsonNode.Parse("{\"type\":\"hello\",\"requestId\":\"h1\"}"), CancellationToken.None)).Reply["error"]);

        using var connector = new Connector(Origin, _pipe);
        // An unknown message type gets an error that still carries its requestId. The following
        // "[]" still gets a reply, so the host keeps running after an error.
        var malformed = await connector.SendAsync("{\"type\":\"install\",\"requestId\":\"m1\"}");
        Assert.Equal("m1", (string?)malformed["requestId"]);
        Assert.NotNull(malformed["error"]);
        Assert.NotNull((await connector.SendAsync("[]"))["error"]);
    }

    [Fact]
    public async Task AppThatIsNotRunningAndCannotBeStartedGivesAnError()
    {
        // A pipe name with no server: the host answers by itself, keeping the requestId, rather
        // than leaving the browser without a reply.
        using var connector = new Connector(Origin, "selrorex-test-nobody-" + Guid.NewGuid().ToString("N"));

        var reply = await connector.SendAsync("{\"type\":\"hello\",\"requestId\":\"h2\"}");

        Assert.Equal("h2", (string?)reply["requestId"]);
        Assert.Contains("isn't running", (string?)reply["error"]);
    }

    [Fact]
    public async Task SettingsKeepOffersInTheBrowserWithoutAWindow()
    {
        // With popups turned off, the offer is kept in the browser without calling the window.
        _services.SaveSettings(new AppSettings { BrowserPopupsEnabled = false });
        Assert.Equal("keepInBrowser", (string?)(await Handle(Offer("o1", "/files/report.pdf", "application/pdf"))).Reply["decision"]);

        _services.SaveSettings(new AppSettings { ExcludedSites = { "example.com" } });
        var excluded = (await Handle(Offer("o2", "/files/report.pdf", "application/pdf", "https://www.example.com/page"))).Reply;
        Assert.Equal("keepInBrowser", (string?)excluded["decision"]);
        Assert.Contains("this site", (string?)excluded["reason"]);

        Assert.Empty(_offered);
    }

    [Fact]
    public async Task HandoffRefusalKeepsTheDownloadInTheBrowserWithItsReason()
    {
        // The server returns HTML where the offer said application/zip, so the check refuses. The
        // reply carries the reason but no token, because there is nothing to commit.
        var reply = (await Handle(Offer("o1", "/get/file.zip", "application/zip"))).Reply;

        Assert.Equal("keepInBrowser", (string?)reply["decision"]);
        Assert.Contains("returns a webpage instead of the file", (string?)reply["reason"]);
        Assert.Null(reply["token"]);
    }

    [Fact]
    public async Task UndeliveredOrAbortedOffersCannotBeCommitted()
    {
        var undelivered = await Handle(Offer("o1", "/files/report.pdf", "application/pdf"));
        // Reporting the reply as undelivered drops its token, so a later commit with that token
        // answers ok false.
        undelivered.Delivered!(false);
        Assert.Equal(false, (bool?)(await Handle(WithToken("commit", "c1", (string?)undelivered.Reply["token"]))).Reply["ok"]);

        var aborted = (await Handle(Offer("o2", "/files/report.pdf", "application/pdf"))).Reply;
        // Abort succeeds, and then the same token can no longer be committed. Neither offer ever
        // added an item to the manager.
        Assert.Equal(true, (bool?)(await Handle(WithToken("abort", "a1", (string?)aborted["token"]))).Reply["ok"]);
        Assert.Equal(false, (bool?)(await Handle(WithToken("commit", "c2", (string?)aborted["token"]))).Reply["ok"]);
        Assert.Empty(_services.Manager.Items);
    }

    [Fact]
    public async Task VideoPageMediaButtonAddsAVideoPageItem()
    {
        // A media-button message goes to the window as a request that is not a browser download,
        // so no hand-off check runs.
        var reply = (await Handle("{\"type\":\"media\",\"requestId\":\"v1\",\"kind\":\"yt-page\",\"url\":\"https://www.youtube.com/watch?v=abcdefghijk\"}")).Reply;

        Assert.Equal("start", (string?)reply["decision"]);
        Assert.False(Assert.Single(_offered).FromBrowserDownload);
        var item = Assert.Single(_services.Manager.Items);
        Assert.True(item.VideoPage);
        // Paused at once so the video-page item doesn't keep downloading while the test shuts
        // down.
        _services.Manager.Pause(item.Id);
    }
}
