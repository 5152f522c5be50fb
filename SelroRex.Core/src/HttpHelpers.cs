/*
 * Probes and fetches download links over HTTP, following redirects by hand so every hop is
 * checked. CreateClient builds the shared client with automatic redirects, cookies, credentials
 * and decompression turned off. SendFollowingRedirectsAsync walks up to MaxRedirects hops: it
 * checks each URL against UrlPolicy, sets a Referer per hop and bounds only the wait for headers.
 * ProbeAsync sends a one-byte range GET through it, and Describe turns the reply into a
 * ProbeResult with size, range support, validators and a suggested file name. StatusError maps
 * failed status codes to DownloadException kinds and user messages.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;

namespace SelroRex.Core;

/// <summary>Result of probing a URL.</summary>
public sealed record ProbeResult(
    Uri FinalUri,
    HttpStatusCode Status,
    long? TotalSize,
    bool RangesSupported,
    bool RangeResponseMalformed,
    string? ETag,
    string? LastModified,
    string? ContentType,
    string? SuggestedFileName,
    int Redirects)
{
    /// <summary>
    /// Either validator counts, but Describe keeps the ETag only when it is strong, so a weak tag
    /// alone leaves this false.
    /// </summary>
    public bool HasStableIdentity => ETag is not null || LastModified is not null;
}

/// <summary>A parsed Content-Range value. Total is null for "bytes a-b/*".</summary>
public sealed record ContentRange(long Start, long End, long? Total);

/// <summary>Shared HTTP client setup used by both the downloader and probing.</summary>
public static partial class HttpHelpers
{
    public const string UserAgent = "SelroRex/1.0 (+Windows download manager)";

    /// <summary>Send the request without a total cap (downloads may be huge). Redirects are followed
    /// by SendFollowingRedirectsAsync per hop so they always pass URL policy.</summary>
    public static HttpClient CreateClient()
    {
        // Redirects are off so SendFollowingRedirectsAsync sees each 3xx and can check it;
        // cookies, credentials and pre-authentication are off so no stored login is sent to any
        // server.
        var client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            Credentials = null,
            PreAuthenticate = false,
            // Identity encoding means Content-Length and Content-Range are what's on disk.
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(15),
            KeepAlivePingDelay = TimeSpan.FromSeconds(15),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
            MaxConnectionsPerServer = 32,
        })
        {
            // There is no overall timeout because a body read lasts as long as the file takes; the
            // header wait is bounded per hop by HeaderTimeout instead.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        client.DefaultRequestHeaders.Accept.ParseAdd("*/*");
        // This matches the handler's disabled decompression by asking the server not to compress
        // at all.
        client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");
        return client;
    }

    /// <summary>
    /// At hop h a redirect throws when h + 1 exceeds this, so a chain of 10 redirects is followed
    /// and an 11th Location fails.
    /// </summary>
    public const int MaxRedirects = 10;

    /// <summary>Send a GET with per-hop handling of redirects: each hop goes through URL
    /// policy (so a plain-HTTP Location can't sneak through an https gate), and the Referer is
    /// never sent from an HTTPS page to an HTTP destination.</summary>
    public static async Task<(HttpResponseMessage Response, Uri FinalUri, int Redirects)>
        SendFollowingRedirectsAsync(HttpClient client, Uri uri, bool allowInsecure,
            Action<HttpRequestMessage>? configure, string? referrer, CancellationToken ct)
    {
        // Replaced by each redirect target and returned as the final URI.
        var current = uri;
        for (var hop = 0; ; hop++)
        {
            // Runs at the top of every hop, including hop 0, so the starting URL and every
            // Location pass the same scheme and HTTP checks.
            if (!UrlPolicy.IsAllowedScheme(current))
                throw new DownloadException(FailureKind.Fatal,
                    $"The server redirected to an unsupported link type (\"{current.Scheme}:\"). Only http and https are allowed.");
            // With allowInsecure false an http URL fails with InsecureRedirect; hop 0 means the
            // link itself was plain HTTP, a later hop means a redirect moved it to HTTP.
            if (UrlPolicy.IsInsecure(current) && !allowInsecure)
                throw new DownloadException(FailureKind.InsecureRedirect,
                    hop == 0
                        ? "This link uses unencrypted HTTP. Confirm to download it anyway."
                        : $"The server redirected to an unencrypted HTTP link ({current.Host}). Confirm to continue over HTTP.");

            var req = new HttpRequestMessage(HttpMethod.Get, current);
            // The Referer is recomputed for each hop against the current target: it must parse as
            // an absolute URL with an allowed scheme, and the value sent is first passed through
            // UrlPolicy.StripForZone.
            if (referrer is not null && Uri.TryCreate(referrer, UriKind.Absolute, out var refUri)
                && UrlPolicy.IsAllowedScheme(refUri) && !(refUri.Scheme == Uri.UriSchemeHttps && current.Scheme == Uri.UriSchemeHttp))
                req.Headers.Referrer = new Uri(UrlPolicy.StripForZone(referrer)); // never HTTPS→HTTP
            // Runs on every hop after the Referer is set, so a Range header added by ProbeAsync is
            // repeated on each redirected request.
            configure?.Invoke(req);

            // Bound only the wait for response headers, never the body. CancelAfter keeps the
            // SendAsync budget at exactly HeaderTimeout per hop.
            using var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            headerTimeout.CancelAfter(HeaderTimeout);
            HttpResponseMessage resp;
            try
            {
                // ResponseHeadersRead returns once headers arrive and leaves the body unread for
                // the caller; the linked token also ends the wait when ct fires.
                resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, headerTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // Reached only when the timer, not the caller's token, caused the cancellation, so
                // a user cancel still surfaces as OperationCanceledException.
                throw new DownloadException(FailureKind.Retryable, $"{current.Host} didn't respond within {HeaderTimeout.TotalSeconds:0} seconds.", ex);
            }
            catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException)
            {
                // Matched before the general HttpRequestException handler, so a failed TLS
                // authentication is Fatal while other connection errors stay Retryable.
                throw new DownloadException(FailureKind.Fatal,
                    $"The secure connection to {current.Host} failed certificate validation, so SelroRex stopped.", ex);
            }
            catch (HttpRequestException ex)
            {
                throw new DownloadException(FailureKind.Retryable, $"Couldn't reach {current.Host}: {ex.Message}", ex);
            }

            var code = (int)resp.StatusCode;
            // Only these five codes are followed; 300 and 304 fall through and are returned like
            // any other response.
            if (code is 301 or 302 or 303 or 307 or 308)
            {
                var next = resp.Headers.Location;
                // Each redirect response is disposed here; only the last response reaches the
                // caller, who must dispose it.
                resp.Dispose();
                if (next is null)
                    throw new DownloadException(FailureKind.Fatal, "The server sent a redirect without a destination.");
                if (hop + 1 > MaxRedirects)
                    throw new DownloadException(FailureKind.Fatal, "The link redirected too many times.");
                current = next.IsAbsoluteUri ? next : new Uri(current, next);
                continue;
            }

            // hop equals the number of redirects followed, 0 when the first response was not a
            // redirect.
            return (resp, current, hop);
        }
    }

    /// <summary>
    /// Expired covers sign-in, refusal, not-found and gone; Retryable covers 408, 425, 429 and
    /// every code from 500 up; everything else, including 400 and any unlisted code, is Fatal.
    /// </summary>
    public static DownloadException StatusError(HttpResponseMessage resp)
    {
        var code = (int)resp.StatusCode;
        return code switch
        {
            401 or 407 => new DownloadException(FailureKind.Expired,
                $"The server requires sign-in (HTTP {code}). SelroRex doesn't use your browser's sign-in, so download this file in the browser."),
            403 => new DownloadException(FailureKind.Expired,
                "The server refused access (HTTP 403). The link may have expired or may need your browser session. Get a fresh link and choose Retry."),
            404 => new DownloadException(FailureKind.Expired,
                "The file wasn't found (HTTP 404). The link may be wrong or expired."),
            410 => new DownloadException(FailureKind.Expired,
                "The link has expired (HTTP 410). Get a fresh link from the website."),
            402 or 405 or 406 or 409 => new DownloadException(FailureKind.Fatal,
                $"The server answered with HTTP {code} {resp.ReasonPhrase}."),
            408 or 425 or 429 => new DownloadException(FailureKind.Retryable,
                $"The server is busy or failed (HTTP {code})."),
            >= 500 => new DownloadException(FailureKind.Retryable,
                $"The server is busy or failed (HTTP {code})."),
            _ => new DownloadException(FailureKind.Fatal,
                $"The server answered with HTTP {code} {resp.ReasonPhrase}."),
        };
    }

    /// <summary>Probe the URL by GETting the first byte. Never downloads the whole file.</summary>
    public static async Task<ProbeResult> ProbeAsync(HttpClient client, Uri uri, bool allowInsecure, string? referrer, CancellationToken ct)
    {
        // GET with Range bytes=0-0. Servers that ignore Range send the whole file back as 200, so we
        // only ever read headers, then dispose. Maximum one byte is needed to identify Content-Range.
        var (resp, finalUri, redirects) = await SendFollowingRedirectsAsync(client, uri, allowInsecure,
            req => req.Headers.Range = new RangeHeaderValue(0, 0), referrer, ct).ConfigureAwait(false);
        // The using ensures the first response is released even when Describe throws.
        using (resp)
        {
            // 416 means the server refused bytes=0-0; the original uri is requested again without
            // configure, so no Range header is sent and Describe is told no range was asked for.
            if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // The server rejected the range; retry with a plain GET.
                resp.Dispose();
                var (resp2, finalUri2, redirects2) = await SendFollowingRedirectsAsync(client, uri, allowInsecure, null, referrer, ct).ConfigureAwait(false);
                using (resp2)
                    return Describe(resp2, finalUri2, redirects2, rangeRequested: false);
            }
            // rangeRequested true lets Describe accept a 206 only as the answer to this one-byte
            // range.
            return Describe(resp, finalUri, redirects, rangeRequested: true);
        }
    }

    /// <summary>
    /// Non-2xx codes throw StatusError first; then validators, type and name are read, and size and
    /// range support are chosen by status. Any 2xx other than 200 or a requested 206 is Fatal, and
    /// the webpage check runs only after these status checks pass.
    /// </summary>
    private static ProbeResult Describe(HttpResponseMessage resp, Uri finalUri, int redirects, bool rangeRequested)
    {
        if (!resp.IsSuccessStatusCode)
            throw StatusError(resp);

        var contentType = resp.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();

        // Weak ETags do not promise byte-identical content, so they are dropped; Last-Modified is
        // kept as RFC 1123 text.
        string? etag = resp.Headers.ETag is { IsWeak: false } e ? e.Tag : null;
        string? lastModified = resp.Content.Headers.LastModified is { } lm
            ? lm.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : null;

        // Content-Disposition wins, and the last path segment of the final URL is the fallback;
        // both may yield null.
        var suggested = FileNameFromHeaders(resp) ?? FileNameFromUri(finalUri);

        long? total = null;
        var rangesSupported = false;
        var malformed = false;

        if (resp.StatusCode == HttpStatusCode.PartialContent && rangeRequested)
        {
            // Must be a satisfied, single-part range bytes 0-0 with a known total.
            var cr = ParseContentRange(resp.Content.Headers.TryGetValues("Content-Range", out var v) ? v.FirstOrDefault() : null);
            if (cr is { Start: 0, End: 0, Total: > 0 } && resp.Content.Headers.ContentLength is null or 1)
            {
                rangesSupported = true;
                total = cr.Total;
            }
            else malformed = true;
        }
        else if (resp.StatusCode == HttpStatusCode.OK)
        {
            // This may be null when the server sends no length; RangesSupported stays false on
            // this branch.
            total = resp.Content.Headers.ContentLength;
            // 200 to a Range request = server ignored it.
        }
        else
        {
            // Treat unexpected success codes (204, 205, 206 outside range, etc.) as fatal.
            throw new DownloadException(FailureKind.Fatal, $"The server answered with HTTP {(int)resp.StatusCode}, which SelroRex can't download.");
        }

        if (IsWebPage(contentType, finalUri))
            throw new DownloadException(FailureKind.NotAFile,
                "This link opens a webpage, not a downloadable file. SelroRex needs a direct file link (for example one ending in .zip, .mp4, .mp3 or .pdf). On the website, right-click the actual download button and choose \"Copy link address\".");

        return new ProbeResult(finalUri, resp.StatusCode, total, rangesSupported, malformed,
            etag, lastModified, contentType, suggested, redirects);
    }

    /// <summary>
    /// Returns true only for an HTML or XHTML type on a path that does not end in .html, .htm or
    /// .xhtml, so a link naming a page file is still downloadable; Describe passes the type already
    /// lowercased.
    /// </summary>
    public static bool IsWebPage(string? contentType, Uri uri)
    {
        var isPage = contentType is "text/html" or "application/xhtml+xml";
        if (!isPage) return false;
        var ext = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
        return ext is not (".html" or ".htm" or ".xhtml");
    }

    // "bytes 0-0/52428800" or "bytes 0-0/*"
    public static ContentRange? ParseContentRange(string? value)
    {
        // Null, blank or unmatched input returns null rather than throwing.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var m = ContentRangeRegex().Match(value.Trim());
        if (!m.Success) return null;
        // NumberStyles.None rejects signs, spaces and separators; the regex caps each number at 19
        // digits, and TryParse still fails above long.MaxValue.
        if (!long.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var start)) return null;
        if (!long.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var end)) return null;
        long? total = null;
        if (m.Groups[3].Value != "*")
        {
            if (!long.TryParse(m.Groups[3].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var t)) return null;
            total = t;
        }
        // Rejects an inverted range or an end at or past the total; for example, bytes 5-3/10 and
        // bytes 0-10/10 fail, while bytes 0-9/10 passes.
        if (end < start || total is { } tv && end >= tv) return null;
        return new ContentRange(start, end, total);
    }

    public static string? FileNameFromHeaders(HttpResponseMessage resp)
    {
        var cd = resp.Content.Headers.ContentDisposition;
        if (cd is null) return null;
        var star = cd.FileNameStar; // filename*=utf-8''...
        // filename* is preferred over filename and returned without the Latin-1 repair below.
        if (!string.IsNullOrWhiteSpace(star)) return star.Trim('"');
        var name = cd.FileName?.Trim('"');
        if (string.IsNullOrWhiteSpace(name)) return null;
        // HttpResponseMessage may decode header bytes as Latin-1. Undo that when the original
        // bytes are valid UTF-8 and the Latin reinterpretation contains non-ASCII text.
        try
        {
            // A UTF-8 name read as Latin-1 shows é as two characters; turning it back into Latin-1
            // bytes and decoding them as UTF-8 restores é. ASCII decodes unchanged, and invalid
            // UTF-8 throws into the empty catch, which keeps name. A name with characters beyond
            // Latin-1 was not read as Latin-1, and its bytes would turn them into question marks.
            var bytes = Encoding.Latin1.GetBytes(name);
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            if (utf8 != name && name.All(c => c <= '\u00FF')) return utf8;
        }
        catch
        {
        }
        // Percent escapes are decoded only when the UTF-8 repair left the name unchanged.
        return name.Contains('%') ? Uri.UnescapeDataString(name) : name;
    }

    public static string? FileNameFromUri(Uri uri)
    {
        // Segments keep their trailing slash: /dl/file.zip gives file.zip, /dl/ gives dl/, which
        // is trimmed to dl, and the bare root gives null.
        var last = uri.Segments.LastOrDefault();
        if (string.IsNullOrEmpty(last) || last == "/") return null;
        return Uri.UnescapeDataString(last.TrimEnd('/'));
    }
    /// <summary>
    /// Upper bound on the whole wait for response headers on each hop (cancelable).
    /// </summary>
    public static TimeSpan HeaderTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Anchored and case-insensitive: group 1 is the start, group 2 the end, group 3 the total or
    /// an asterisk, and one or more whitespace characters follow the unit.
    /// </summary>
    [GeneratedRegex(@"^bytes\s+(\d{1,19})-(\d{1,19})/(\d{1,19}|\*)$", RegexOptions.IgnoreCase)]
    private static partial Regex ContentRangeRegex();
}
