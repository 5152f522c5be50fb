/*
 * Carries newline-framed UTF-8 JSON between the browser host and the desktop app over a named pipe
 * limited to the current user. RequestAsync connects, writes one line with WriteLineAsync and
 * reads one reply with ReadLineAsync, so each connection carries a single exchange. Envelope wraps
 * a message and its origin into one compact JSON object, whose escaped strings contain no raw
 * newline and so fit the framing.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelroRex.Core;

/// <summary>
/// JSON messages over a per-user named pipe. Framing is newline-delimited UTF-8 JSON, capped at 128 KB so
/// a local process can't exhaust memory with an unterminated line.
/// </summary>
public static class Ipc
{
    public const int MaxLineBytes = 128 * 1024;

    /// <summary>
    /// throwOnInvalidBytes makes a line with malformed UTF-8 throw instead of decoding with
    /// replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Read one LF-terminated UTF-8 line. Returns null on a clean EOF between messages.
    /// Decodes only after the newline so a multibyte character can never straddle a chunk boundary.</summary>
    public static async Task<string?> ReadLineAsync(Stream s, CancellationToken ct)
    {
        var buf = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            // Reading one byte at a time consumes nothing past the newline, so the next message
            // stays intact on the stream.
            var n = await s.ReadAsync(one.AsMemory(), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // A partial line at EOF is an error, never a message.
                if (buf.Length == 0) return null;
                throw new EndOfStreamException();
            }
            if (one[0] == (byte)'\n') break;
            buf.WriteByte(one[0]);
            // Checked after each byte, so a line of exactly MaxLineBytes bytes passes and one more
            // byte throws.
            if (buf.Length > MaxLineBytes)
                throw new InvalidDataException("IPC message too large.");
        }
        return Utf8.GetString(buf.ToArray());
    }

    public static async Task WriteLineAsync(Stream s, string json, CancellationToken ct)
    {
        // An embedded newline would split the message under the reader's framing.
        if (json.Contains('\n')) throw new ArgumentException("JSON must be single-line.");
        var bytes = Encoding.UTF8.GetBytes(json + "\n");
        await s.WriteAsync(bytes, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Connect to the app's pipe, send one envelope, read one reply. Returns null if the app
    /// isn't running (caller can decide to launch it or fail).</summary>
    public static async Task<string?> RequestAsync(string pipeName, string json, TimeSpan connectTimeout, CancellationToken ct)
    {
        using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            // A timeout or pipe error while connecting means no server is listening, so both
            // become null.
            await client.ConnectAsync((int)connectTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
        }
        catch (TimeoutException) { return null; }
        catch (IOException) { return null; }

        await WriteLineAsync(client, json, ct).ConfigureAwait(false);
        return await ReadLineAsync(client, ct).ConfigureAwait(false);
    }

    /// <summary>The envelope the browser host sends to the desktop app.</summary>
    public static string Envelope(string origin, string messageJson) =>
        new JsonObject { ["origin"] = origin, ["message"] = JsonNode.Parse(messageJson) }.ToJsonString();
}
