/*
 * The browser connector that Chrome and Edge start for the SelroRex extension, with the caller's
 * origin as the first argument. It reads native-messaging frames from standard input until the
 * browser closes it, checks each message, and passes it on to the desktop app as one pipe exchange
 * of its own, so a pending offer doesn't hold back the others. When the app isn't running it
 * starts the program named in app-path.txt beside it (written when the connector is registered)
 * and tries again for a few seconds. Each reply goes back as one whole frame, one at a time.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using SelroRex.Core;

namespace SelroRex.Host;

/// <summary>The browser connector.</summary>
public static class Program
{
    /// <summary>How long the app gets to start and open its pipe.</summary>
    private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);

    private static readonly SemaphoreSlim WriteGate = new(1, 1);
    /// <summary>The app is started at most once per connector, however many messages wait for it.</summary>
    private static readonly Lazy<bool> AppStarted = new(StartApp);

    /// <summary>Serves the browser's messages until it closes standard input; 1 for a caller that
    /// isn't allowed or a broken frame.</summary>
    public static async Task<int> Main(string[] args)
    {
        var origin = args.FirstOrDefault() ?? "";
        if (!NativeProtocol.IsAllowedOrigin(origin))
        {
            Log.Warn("Connector refused a caller that isn't allowed: " + origin);
            return 1;
        }

        var input = Console.OpenStandardInput();
        var output = Console.OpenStandardOutput();
        while (true)
        {
            string? frame;
            try
            {
                frame = await NativeProtocol.ReadFrameAsync(input);
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or ArgumentException)
            {
                // The stream can't be read past a broken frame.
                Log.Warn("Connector got a broken frame: " + ex.Message);
                await WriteAsync(output, new JsonObject { ["error"] = "Malformed message." }.ToJsonString());
                return 1;
            }
            // The browser closed the port. Exiting closes the open exchanges' pipes, which tells
            // the app that nobody waits for their answers any more.
            if (frame is null) return 0;
            _ = Task.Run(() => ServeAsync(origin, frame, output));
        }
    }

    private static async Task ServeAsync(string origin, string frame, Stream output)
    {
        string reply;
        try
        {
            var message = NativeProtocol.Parse(frame);
            reply = await ExchangeAsync(Ipc.Envelope(origin, frame)).ConfigureAwait(false)
                    ?? NativeProtocol.Reply(message.RequestId, new { error = "SelroRex isn't running and couldn't be started." });
        }
        catch (InvalidDataException ex)
        {
            reply = Error(frame, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            Log.Warn("Connector lost the app: " + ex.Message);
            reply = Error(frame, "The connection to SelroRex broke.");
        }
        await WriteAsync(output, reply).ConfigureAwait(false);
    }

    /// <summary>One exchange with the app; null when it can't be reached.</summary>
    private static async Task<string?> ExchangeAsync(string envelope)
    {
        var reply = await Ipc.RequestAsync(NativeProtocol.PipeName, envelope, ConnectTimeout, CancellationToken.None).ConfigureAwait(false);
        if (reply is not null || !AppStarted.Value) return reply;
        var waited = Stopwatch.StartNew();
        while (reply is null && waited.Elapsed < StartWait)
        {
            await Task.Delay(250).ConfigureAwait(false);
            reply = await Ipc.RequestAsync(NativeProtocol.PipeName, envelope, ConnectTimeout, CancellationToken.None).ConfigureAwait(false);
        }
        return reply;
    }

    private static bool StartApp()
    {
        try
        {
            var pathFile = Path.Combine(AppContext.BaseDirectory, "app-path.txt");
            var app = File.Exists(pathFile) ? File.ReadAllText(pathFile).Trim() : "";
            if (app.Length == 0 || !File.Exists(app)) return false;
            Process.Start(new ProcessStartInfo(app) { UseShellExecute = false })?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Connector couldn't start SelroRex: " + ex.Message);
            return false;
        }
    }

    /// <summary>A refusal, with the request id when one could be read.</summary>
    private static string Error(string frame, string error)
    {
        string? requestId = null;
        try
        {
            if (JsonNode.Parse(frame) is JsonObject o && o["requestId"] is JsonValue v) v.TryGetValue(out requestId);
        }
        catch (System.Text.Json.JsonException) { }
        return requestId is null ? new JsonObject { ["error"] = error }.ToJsonString() : NativeProtocol.Reply(requestId, new { error });
    }

    private static async Task WriteAsync(Stream output, string json)
    {
        await WriteGate.WaitAsync().ConfigureAwait(false);
        try { await NativeProtocol.WriteFrameAsync(output, json).ConfigureAwait(false); }
        catch (IOException) { } // the browser is gone
        finally { WriteGate.Release(); }
    }
}
