/*
 * Accepts connections on a named pipe limited to the current user and serves each on its own task,
 * so a slow request never blocks new connections. Each connection carries one exchange: read a
 * JSON line, pass its origin and message to the handler, write back the reply, then tell the
 * result's callback whether the write succeeded. Stop cancels the shared token, which ends the
 * accept loop and any read or write still pending.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using SelroRex.Core;

namespace SelroRex.App;

/// <summary>
/// Listens on the SelroRex named pipe for messages from the native host.
/// </summary>
public sealed class IpcServer
{
    private readonly Func<string, JsonNode?, CancellationToken, Task<IpcResult>> _handler;
    private readonly CancellationTokenSource _cts = new();

    public IpcServer(Func<string, JsonNode?, CancellationToken, Task<IpcResult>> handler)
    {
        _handler = handler;
    }

    public void Start() => _ = Task.Run(AcceptLoopAsync);

    public void Stop() => _cts.Cancel();

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(
                    NativeProtocol.PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

                await pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                // Ownership of the connected pipe passes to ServeAsync, and clearing the local
                // keeps the catch blocks from disposing a pipe that is now in use.
                var connected = pipe;
                pipe = null;
                _ = Task.Run(() => ServeAsync(connected));
            }
            catch (OperationCanceledException) { pipe?.Dispose(); break; }
            catch (Exception ex)
            {
                pipe?.Dispose();
                Log.Warn("IPC accept failed: " + ex.Message);
                // The pause keeps a failure that repeats every time from spinning the loop at full
                // speed.
                await Task.Delay(500).ConfigureAwait(false);
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        // One message exchange per pipe connection. Protocol exceptions are caught here so that
        // they are not left unobserved.
        using (pipe)
        {
            IpcResult? res = null;
            var delivered = false;
            try
            {
                try
                {
                    string? line;
                    using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                    {
                        // A client that connects but never sends a full line is dropped after ten
                        // seconds instead of holding the connection open.
                        readCts.CancelAfter(TimeSpan.FromSeconds(10));
                        line = await Ipc.ReadLineAsync(pipe, readCts.Token).ConfigureAwait(false);
                    }
                    // With no line read, no reply is sent and res stays null, so no delivery
                    // callback runs.
                    if (line is null) return;

                    var req = JsonNode.Parse(line) as JsonObject;
                    // A body that is not a JSON object yields an empty origin and a null message.
                    var origin = req?["origin"]?.GetValue<string>() ?? "";

                    // Cancelled when the pipe breaks, so a request waiting for the user's answer
                    // does not outlive the client that asked for it.
                    using var gone = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    _ = Task.Run(async () =>
                    {
                        var probe = new byte[1];
                        // Reads until end of stream or an error, then cancels the handler's token,
                        // unless the exchange has already ended and disposed it.
                        try { while (await pipe.ReadAsync(probe, gone.Token).ConfigureAwait(false) > 0) { } }
                        catch { }
                        try { gone.Cancel(); }
                        catch (ObjectDisposedException) { }
                    });

                    res = await _handler(origin, req?["message"], gone.Token).ConfigureAwait(false);
                    await Ipc.WriteLineAsync(pipe, res.Reply.ToJsonString(), _cts.Token).ConfigureAwait(false);
                    // This is set only after the whole reply has been written.
                    delivered = true;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    Log.Warn("IPC request failed: " + ex.GetType().Name);
                }
            }
            finally
            {
                // Report whether the reply actually reached the client.
                try { res?.Delivered?.Invoke(delivered); }
                catch { }
            }
        }
    }
}
