/*
 * Frames and checks the messages exchanged with the browser extension over native messaging, where
 * each message is a 4-byte little-endian length followed by that many bytes of UTF-8 JSON.
 * ReadFrameAsync and WriteFrameAsync move whole frames over a stream, and ReadExactAsync handles
 * short reads. Parse turns the text of a frame into a Message record, or throws
 * InvalidDataException for anything malformed, unknown or too long. Reply builds the JSON answer
 * and echoes the request id. IsAllowedOrigin checks callers against the listed extension ids, and
 * PipeName gives each Windows user a fixed pipe name.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelroRex.Core;

/// <summary>Native-messaging channel contract shared by the host and the extension tests.</summary>
public static partial class NativeProtocol
{
    /// <summary>The installed host identity.</summary>
    public const string HostName = "com.selrorex.host";

    /// <summary>
    /// Limit on an incoming message in UTF-8 bytes, checked against the frame header in
    /// ReadFrameAsync and again against the text in Parse.
    /// </summary>
    public const int MaxMessageBytes = 65536;

    /// <summary>The extension ids whose origins may talk to the host.</summary>
    public static readonly string[] AllowedExtensionIds =
    {
        "EXTENSION_ID_PLACEHOLDER",
    };

    public static IEnumerable<string> AllowedOrigins =>
        AllowedExtensionIds.Select(id => "chrome-extension://" + id + "/");

    /// <summary>
    /// A null origin gives false instead of throwing.
    /// </summary>
    public static bool IsAllowedOrigin(string origin) =>
        origin is not null && AllowedOrigins.Contains(origin, StringComparer.Ordinal);

    /// <summary>Reads one length-prefixed message. Returns null on clean EOF, which is how the
    /// browser tells us the port closed. Messages larger than MaxMessageBytes are rejected.</summary>
    public static async Task<string?> ReadFrameAsync(Stream input, CancellationToken ct = default)
    {
        var header = new byte[4];
        // ReadExactAsync returns false only when the stream ends before the first byte, so a clean
        // close gives null and a partial header throws.
        if (!await ReadExactAsync(input, header, ct)) return null;
        // For example, the header bytes 10 00 00 00 give a size of 16.
        var size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header);
        // The size is checked before the body buffer is allocated, so a bad header never leads to
        // a buffer over 64 KiB; empty frames are refused as well.
        if (size == 0 || size > MaxMessageBytes)
            throw new InvalidDataException($"Message size {size} is outside the allowed range.");
        var body = new byte[size];
        if (!await ReadExactAsync(input, body, ct)) throw new EndOfStreamException("Truncated message.");
        // The decoder throws on invalid UTF-8 instead of putting replacement characters in.
        return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(body);
    }

    public static async Task WriteFrameAsync(Stream output, string json, CancellationToken ct = default)
    {
        var body = Encoding.UTF8.GetBytes(json);
        // Outgoing replies may be up to 1 MiB, which is larger than the 64 KiB limit on incoming
        // messages.
        if (body.Length > 1048576)
            throw new InvalidDataException("Reply too large.");
        var header = new byte[4];
        // The cast is exact because the check above keeps the length at or under 1048576.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)body.Length);
        await output.WriteAsync(header, ct);
        await output.WriteAsync(body, ct);
        // The flush sends the buffered header and body before the method returns.
        await output.FlushAsync(ct);
    }

    /// <summary>
    /// Loops because ReadAsync can return fewer bytes than asked for. It returns false only on EOF
    /// before any byte, and it throws on EOF partway through the buffer.
    /// </summary>
    private static async Task<bool> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int read = 0;
        while (read < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(read), ct);
            if (n == 0) return read == 0 ? false : throw new EndOfStreamException("Truncated message.");
            read += n;
        }
        return true;
    }

    // -- Typed messages --------------------------------------------------------

    /// <param name="Kind">Offer classification, set by the extension: "video", "audio", "yt-page"
    /// or "web-page"; null for a plain offer.</param>
    /// <param name="DownloadId">The browser-side download id, when the extension sends one.</param>
    public sealed record Message(
        string Type,
        string RequestId,
        string? Url = null,
        string? FinalUrl = null,
        string? FileName = null,
        string? Mime = null,
        long? TotalBytes = null,
        string? Referrer = null,
        string? PageUrl = null,
        string? Browser = null,
        string? Token = null,
        string? Kind = null,
        string? Title = null,
        string? Reason = null,
        string? ExtensionVersion = null,
        int? DownloadId = null);

    /// <summary>
    /// Matching is ordinal, so "Hello" or "OFFER" is an unknown type.
    /// </summary>
    public static readonly HashSet<string> MessageTypes = new(StringComparer.Ordinal)
        { "hello", "offer", "commit", "abort", "browserFinished", "media" };

    public static Message Parse(string json)
    {
        // Parse is public and can get text that never passed through ReadFrameAsync, so the byte
        // limit is applied again here.
        if (Encoding.UTF8.GetByteCount(json) > MaxMessageBytes)
            throw new InvalidDataException("Message too large.");
        JsonNode? node;
        // A document nested deeper than 8 levels throws JsonException, which becomes
        // InvalidDataException like any other syntax error.
        try { node = JsonNode.Parse(json, documentOptions: new() { MaxDepth = 8 }); }
        catch (JsonException) { throw new InvalidDataException("Message is not valid JSON."); }
        if (node is not JsonObject o) throw new InvalidDataException("Message must be a JSON object.");

        // Str has already thrown if the property is missing or null, so the null-forgiving
        // operator only suppresses the nullable warning.
        var type = Str(o, "type", 32, required: true)!;
        if (!MessageTypes.Contains(type)) throw new InvalidDataException("Unknown message type.");
        var reqId = Str(o, "requestId", 64, required: true)!;
        // Allows 1 to 64 ASCII letters, digits, '_' or '-'; the token below must match the same
        // pattern.
        if (!IdRegex().IsMatch(reqId)) throw new InvalidDataException("Invalid requestId.");
        var browser = Str(o, "browser", 16);
        // A missing browser is allowed, but a value that is present must be exactly one of the
        // three names.
        if (browser is not null and not ("chrome" or "edge" or "other"))
            throw new InvalidDataException("Invalid browser.");
        var token = Str(o, "token", 64);
        if (token is not null && !IdRegex().IsMatch(token)) throw new InvalidDataException("Invalid token.");
        var kind = Str(o, "kind", 8);
        if (kind is not null and not ("video" or "audio" or "yt-page" or "web-page"))
            throw new InvalidDataException("Invalid kind.");

        // The other fields are only checked for being strings or integers and for their length.
        // The JSON names "filename" and "extVersion" map to FileName and ExtensionVersion.
        var msg = new Message(
            Type: type, RequestId: reqId,
            Url: Str(o, "url", 8192),
            FinalUrl: Str(o, "finalUrl", 8192),
            FileName: Str(o, "filename", 1024),
            Mime: Str(o, "mime", 255),
            TotalBytes: Long(o, "totalBytes"),
            Referrer: Str(o, "referrer", 8192),
            PageUrl: Str(o, "pageUrl", 8192),
            Browser: browser, Token: token, Kind: kind,
            Title: Str(o, "title", 512),
            Reason: Str(o, "reason", 256),
            ExtensionVersion: Str(o, "extVersion", 32),
            DownloadId: Long(o, "downloadId") is { } id ? (int)id : null);

        // Rules for each type run after the field checks; "hello" gets no extra check.
        switch (type)
        {
            case "offer" or "media":
                // Offers and media must carry a Url that UrlPolicy.TryParse accepts, and later
                // checks use the parsed offerUrl.
                if (!UrlPolicy.TryParse(msg.Url, out var offerUrl, out _))
                    throw new InvalidDataException("A valid http(s) url is required.");
                if (kind == "yt-page")
                {
                    if (type != "media" ||
                        offerUrl.Scheme != "https" ||
                        offerUrl.IdnHost != "www.youtube.com" ||
                        !offerUrl.IsDefaultPort ||
                        offerUrl.UserInfo.Length != 0 ||
                        offerUrl.AbsolutePath != "/watch" ||
                        !Regex.IsMatch(offerUrl.Query, @"^\?v=[A-Za-z0-9_-]{11}$"))
                        throw new InvalidDataException("Invalid YouTube video URL.");
                }
                // A web-page must also be media over https on the default port with no user info,
                // on a site that UrlPolicy.IsKnownVideoSite accepts.
                if (kind == "web-page" &&
                    (type != "media" ||
                     offerUrl.Scheme != "https" ||
                     !offerUrl.IsDefaultPort ||
                     offerUrl.UserInfo.Length != 0 ||
                     !UrlPolicy.IsKnownVideoSite(offerUrl)))
                    throw new InvalidDataException("Invalid video page URL.");
                // finalUrl is optional, but when present it must pass the same parse as url.
                if (msg.FinalUrl is not null && !UrlPolicy.TryParse(msg.FinalUrl, out _, out _))
                    throw new InvalidDataException("Invalid finalUrl.");
                break;
            // These messages act on an earlier offer, so they must carry its token.
            case "commit" or "abort" or "browserFinished":
                if (msg.Token is null) throw new InvalidDataException("token is required.");
                break;
            // "hello" is structureless.
        }
        return msg;
    }

    /// <summary>
    /// A missing property or a JSON null gives null, or throws when required is set. A number or
    /// object throws, and length is counted in UTF-16 characters, not bytes.
    /// </summary>
    private static string? Str(JsonObject o, string name, int max, bool required = false)
    {
        if (!o.TryGetPropertyValue(name, out var node) || node is null)
            return required ? throw new InvalidDataException($"{name} is required.") : null;
        if (node is not JsonValue v || !v.TryGetValue<string>(out var s))
            throw new InvalidDataException($"{name} must be a string.");
        if (s.Length > max) throw new InvalidDataException($"{name} is too long.");
        return s;
    }

    /// <summary>
    /// Accepts integers from -1 to 2^53, the largest range a JavaScript number holds exactly. For
    /// example, 3.0 arrives through the double branch as 3, while 3.5 and -2 throw.
    /// </summary>
    private static long? Long(JsonObject o, string name)
    {
        if (!o.TryGetPropertyValue(name, out var node) || node is null) return null;
        if (node is not JsonValue v) throw new InvalidDataException($"{name} must be a number.");
        if (v.TryGetValue<long>(out var n))
        {
            // -1 is Chromium's "unknown length" sentinel; anything lower is noise.
            if (n < -1 || n > 9007199254740992) throw new InvalidDataException($"{name} is out of range.");
            return n;
        }
        if (v.TryGetValue<double>(out var d) && d == Math.Floor(d) && d >= -1 && d <= 9007199254740992.0)
            return (long)d;
        throw new InvalidDataException($"{name} must be an integer.");
    }

    /// <summary>
    /// Shared pattern for requestId and token.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")]
    private static partial Regex IdRegex();

    /// <summary>Request id is echoed as <paramref name="requestId"/> so the extension can pair
    /// replies with the offer that caused them.</summary>
    public static string Reply(string requestId, object payload)
    {
        // A payload that does not serialize to a JSON object gives an empty object, so the reply
        // then holds only requestId. A payload property named requestId is overwritten.
        var node = JsonSerializer.SerializeToNode(payload, JsonFiles.Options) as JsonObject ?? new JsonObject();
        node["requestId"] = requestId;
        return node.ToJsonString();
    }

    /// <summary>Named pipe the GUI instance listens on. Derived from the user name so each Windows
    /// user has its own, and deterministic so both sides agree without configuration.</summary>
    public static string PipeName
    {
        // Computed again on every read; the result is the same within a process unless the
        // environment changes.
        get
        {
            // An override from SELROREX_PIPE is only used when it sticks to letters, digits, '-' and '.'.
            var configured = Environment.GetEnvironmentVariable("SELROREX_PIPE");
            // An empty override, or one containing other characters such as '\\', is ignored and
            // the hashed name is used.
            if (!string.IsNullOrEmpty(configured) &&
                configured.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.'))
                return configured;
            // Domain and user names are hashed rather than concatenated into the pipe name.
            var account = Environment.UserDomainName + "\\" + Environment.UserName;
            var hash = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(account)))[..16];
            return "SelroRex.Ipc." + hash;
        }
    }
}
