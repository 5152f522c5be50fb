/*
 * What the app's message handler gives back for one pipe exchange: the reply line, and a callback
 * that IpcServer calls once it knows whether that reply reached the connector.
 */
using System.Text.Json.Nodes;

namespace SelroRex.App;

/// <param name="Reply">The reply, written to the pipe as one line.</param>
/// <param name="Delivered">Told true once the whole reply was written, false when it wasn't.</param>
public sealed record IpcResult(JsonNode Reply, Action<bool>? Delivered = null);
