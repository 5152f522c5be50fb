/*
 * The browser-facing rules: native-messaging frames and message checks, the pipe's line framing,
 * and the hand-off verdict that decides whether a browser download moves to SelroRex.
 */
using System.Net;
using System.Text;
using SelroRex.Core;

namespace SelroRex.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Builds a native-messaging frame by hand: a 4-byte length in the machine's byte order, then
    /// the body. This lets the declared length disagree with the body.
    /// </summary>
    static MemoryStream Frame(uint size, byte[] body)
    {
        var s = new MemoryStream();
        s.Write(BitConverter.GetBytes(size));
        s.Write(body);
        s.Position = 0;
        return s;
    }

    [Fact]
    public async Task FramesRoundTripAndBadFramesAreRefused()
    {
        var stream = new MemoryStream();
        await NativeProtocol.WriteFrameAsync(stream, "{\"type\":\"hello\"}");
        // The non-ASCII name checks that the length counts UTF-8 bytes, not characters.
        await NativeProtocol.WriteFrameAsync(stream, "{\"é\":1}");
        stream.Position = 0;
        Assert.Equal("{\"type\":\"hello\"}", await NativeProtocol.ReadFrameAsync(stream));
        Assert.Equal("{\"é\":1}", await NativeProtocol.ReadFrameAsync(stream));
        // A clean end of the stream between frames reads as null.
        Assert.Null(await NativeProtocol.ReadFrameAsync(stream));

        // Length 0 and a length of 70,000 are refused as invalid. A body shorter than its length,
        // or a header cut off after 2 bytes, ends the stream early. The byte 0xFF is not valid
        // UTF-8, and the decoder's exception derives from ArgumentException.
        await Assert.ThrowsAsync<InvalidDataException>(() => NativeProtocol.ReadFrameAsync(Frame(0, Array.Empty<byte>())));
        await Assert.ThrowsAsync<InvalidDataException>(() => NativeProtocol.ReadFrameAsync(Frame(70000, new byte[10])));
        await Assert.ThrowsAsync<EndOfStreamException>(() => NativeProtocol.ReadFrameAsync(Frame(10, new byte[3])));
        await Assert.ThrowsAsync<EndOfStreamException>(() => NativeProtocol.ReadFrameAsync(new MemoryStream(new byte[2])));
        await Assert.ThrowsAnyAsync<ArgumentException>(() => NativeProtocol.ReadFrameAsync(Frame(1, new byte[] { 0xFF })));
    }

    /// <summary>
    /// Among the refused cases: a non-object message, a type in the wrong case, a requestId with a
    /// space, an unsupported browser, a non-HTTP URL, a negative size, a relative finalUrl, a short
    /// video id, a kind on an offer or an unknown kind, and a commit without a token.
    /// </summary>
    [Theory]
    [InlineData("[1]")]
    [InlineData("{\"type\":\"Hello\",\"requestId\":\"r1\"}")]
    [InlineData("{\"type\":\"hello\",\"requestId\":\"r 1\"}")]
    [InlineData("{\"type\":\"hello\",\"requestId\":\"r1\",\"browser\":\"firefox\"}")]
    [InlineData("{\"type\":\"offer\",\"requestId\":\"r1\",\"url\":\"ftp://example.com/a\"}")]
    [InlineData("{\"type\":\"offer\",\"requestId\":\"r1\",\"url\":\"https://example.com/a\",\"totalBytes\":-2}")]
    [InlineData("{\"type\":\"offer\",\"requestId\":\"r1\",\"url\":\"https://example.com/a\",\"finalUrl\":\"nope\"}")]
    [InlineData("{\"type\":\"media\",\"requestId\":\"r1\",\"url\":\"https://www.youtube.com/watch?v=short\",\"kind\":\"yt-page\"}")]
    [InlineData("{\"type\":\"offer\",\"requestId\":\"r1\",\"url\":\"https://www.youtube.com/watch?v=abcdefghijk\",\"kind\":\"yt-page\"}")]
    [InlineData("{\"type\":\"media\",\"requestId\":\"r1\",\"url\":\"https://example.com/v\",\"kind\":\"web-page\"}")]
    [InlineData("{\"type\":\"commit\",\"requestId\":\"r1\"}")]
    public void ParseRefusesMalformedMessages(string json) =>
        Assert.Throws<InvalidDataException>(() => NativeProtocol.Parse(json));

    [Fact]
    public void ParseReadsFieldsAndReplyEchoesTheRequest()
    {
        // totalBytes given as 3.0 is read as the whole number 3.
        var m = NativeProtocol.Parse("{\"type\":\"media\",\"requestId\":\"r-1\",\"url\":\"https://www.youtube.com/watch?v=abcdefghijk\"," +
                                     "\"kind\":\"yt-page\",\"filename\":\"a.mp4\",\"totalBytes\":3.0,\"extVersion\":\"1.2\",\"downloadId\":7}");
        Assert.Equal(("media", "r-1", "yt-page", "a.mp4", 3L, "1.2", 7), (m.Type, m.RequestId, m.Kind, m.FileName, m.TotalBytes, m.ExtensionVersion, m.DownloadId));

        // Reply writes the payload's fields first and appends requestId last.
        Assert.Equal("{\"decision\":\"start\",\"requestId\":\"r-1\"}", NativeProtocol.Reply("r-1", new { decision = "start" }));
        Assert.True(NativeProtocol.IsAllowedOrigin("chrome-extension://EXTENSION_ID_PLACEHOLDER/"));
        Assert.False(NativeProtocol.IsAllowedOrigin("chrome-extension://other/"));
    }

    [Fact]
    public async Task IpcLinesAreFramedOneMessageAtATime()
    {
        var stream = new MemoryStream();
        // The newline inside the message stays escaped in the JSON string, so each message remains
        // one line.
        await Ipc.WriteLineAsync(stream, Ipc.Envelope("o", "{\"a\":\"x\\ny\"}"), CancellationToken.None);
        await Ipc.WriteLineAsync(stream, "{}", CancellationToken.None);
        stream.Position = 0;
        Assert.Equal("{\"origin\":\"o\",\"message\":{\"a\":\"x\\ny\"}}", await Ipc.ReadLineAsync(stream, CancellationToken.None));
        Assert.Equal("{}", await Ipc.ReadLineAsync(stream, CancellationToken.None));
        Assert.Null(await Ipc.ReadLineAsync(stream, CancellationToken.None));

        // A raw newline in a message is refused when written. A line with no ending newline ends
        // the stream early. A line longer than MaxLineBytes is refused as invalid.
        await Assert.ThrowsAsync<ArgumentException>(() => Ipc.WriteLineAsync(new MemoryStream(), "{\n}", CancellationToken.None));
        await Assert.ThrowsAsync<EndOfStreamException>(() => Ipc.ReadLineAsync(new MemoryStream(Encoding.UTF8.GetBytes("{")), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => Ipc.ReadLineAsync(new MemoryStream(new byte[Ipc.MaxLineBytes + 1]), CancellationToken.None));
    }

    /// <summary>
    /// Every probe has the same URL and ETag; only the status, size and content type vary.
    /// </summary>
    static ProbeResult Probe(HttpStatusCode status, long? size, string? type) =>
        new(new Uri("https://example.com/f.zip"), status, size, true, false, "\"e\"", null, type, "f.zip", 0);

    [Fact]
    public void HandoffAcceptsOnlyTheSameFile()
    {
        // Matching size and type on a 206 reply are accepted. An unknown size (-1) with HTML on
        // both sides is also accepted, since the browser expected a page.
        Assert.Equal(HandoffVerdict.Accept, HandoffEvaluator.Evaluate(1000, "application/zip", Probe(HttpStatusCode.PartialContent, 1000, "application/zip")).verdict);
        Assert.Equal(HandoffVerdict.Accept, HandoffEvaluator.Evaluate(-1, "text/html", Probe(HttpStatusCode.OK, 5, "text/html")).verdict);
        // A redirect status is kept in the browser, and so is HTML where a zip was expected.
        Assert.Equal(HandoffVerdict.KeepInBrowser, HandoffEvaluator.Evaluate(1000, null, Probe(HttpStatusCode.Found, 1000, null)).verdict);
        Assert.Equal(HandoffVerdict.KeepInBrowser, HandoffEvaluator.Evaluate(1000, "application/zip", Probe(HttpStatusCode.OK, 1000, "text/html")).verdict);
        // 1000 bytes offered against 1200 probed are kept in the browser with a "sizes differ"
        // reason.
        var (verdict, reason) = HandoffEvaluator.Evaluate(1000, null, Probe(HttpStatusCode.OK, 1200, null));
        Assert.Equal(HandoffVerdict.KeepInBrowser, verdict);
        Assert.Contains("sizes differ", reason);

        // A failed probe classed as Expired, such as an HTTP 403, gets the sign-in reason.
        Assert.StartsWith("This download needs your browser's sign-in",
            HandoffEvaluator.ProbeFailureReason(new DownloadException(FailureKind.Expired, "HTTP 403.")));
    }
}
