/*
 * The app's side of the browser connector's pipe: checks each message's origin and shape, then
 * answers it. hello records the browser and returns the settings the extension needs. An offer (a
 * download the browser caught) or a media button opens the offer window unless the settings say
 * otherwise; a browser download the user starts is probed without the browser's session and
 * compared with what the browser reported, and if it is the same file it waits under a token
 * until the extension commits it (then it is queued) or drops it. Free of WPF types: the window
 * is reached only through the function the program hands in.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using SelroRex.Core;

namespace SelroRex.App;

/// <summary>Shows the offer window and returns the user's answer. check probes a browser
/// download and gives the reason to keep it in the browser, or null when it may be taken over;
/// gone fires when the connector or the browser went away, which closes the window as Cancel.</summary>
public delegate Task<OfferDecision> OfferPrompt(OfferRequest request, Func<DownloadItem, Task<string?>> check, CancellationToken gone);

/// <summary>Answers the connector's messages; IpcServer calls <see cref="HandleAsync"/>.</summary>
public sealed class BrowserMessageHandler
{
    private readonly AppServices _services;
    private readonly OfferPrompt _prompt;
    /// <summary>Accepted browser downloads that wait for the extension's commit, by token.</summary>
    private readonly ConcurrentDictionary<string, DownloadItem> _pending = new();

    public BrowserMessageHandler(AppServices services, OfferPrompt prompt)
    {
        _services = services;
        _prompt = prompt;
    }

    /// <summary>The reply to one message from the connector, after the origin and shape checks.</summary>
    public async Task<IpcResult> HandleAsync(string origin, JsonNode? message, CancellationToken gone)
    {
        if (!NativeProtocol.IsAllowedOrigin(origin))
            return Error(message, "This caller isn't allowed to talk to SelroRex.");
        NativeProtocol.Message msg;
        try
        {
            msg = NativeProtocol.Parse(message?.ToJsonString() ?? "");
        }
        catch (InvalidDataException ex)
        {
            return Error(message, ex.Message);
        }

        var settings = _services.Settings;
        switch (msg.Type)
        {
            case "hello":
                BrowserStatus.Touch(msg.Browser ?? "", msg.ExtensionVersion);
                return Reply(msg, new
                {
                    ok = true, popups = settings.BrowserPopupsEnabled, mediaButtons = settings.MediaButtonsEnabled,
                    excludedSites = settings.ExcludedSites,
                });
            case "offer":
                return await OfferAsync(msg, settings, gone).ConfigureAwait(false);
            case "media":
                return await MediaAsync(msg, settings, gone).ConfigureAwait(false);
            case "commit":
                var found = _pending.TryRemove(msg.Token!, out var item);
                if (found) _services.Manager.Add(item!, startNow: true);
                return Reply(msg, new { ok = found });
            default: // abort, browserFinished: the browser keeps the download
                return Reply(msg, new { ok = _pending.TryRemove(msg.Token!, out _) });
        }
    }

    private async Task<IpcResult> OfferAsync(NativeProtocol.Message msg, AppSettings settings, CancellationToken gone)
    {
        if (!settings.BrowserPopupsEnabled)
            return Decision(msg, OfferChoice.KeepInBrowser, "SelroRex doesn't take over browser downloads (turned off in Settings).");
        var site = HostOf(msg.PageUrl) ?? HostOf(msg.Url);
        if (site is not null && settings.ExcludedSites.Any(s => site == s || site.EndsWith("." + s, StringComparison.Ordinal)))
            return Decision(msg, OfferChoice.KeepInBrowser, "Downloads from this site stay in the browser (see Settings).");

        var request = new OfferRequest(true, msg.RequestId, msg.FinalUrl ?? msg.Url, msg.FileName, msg.Mime,
            msg.TotalBytes, msg.PageUrl ?? msg.Referrer, msg.Browser, msg.Kind);
        var decision = await AskAsync(request, gone).ConfigureAwait(false);
        if (decision.Choice != OfferChoice.Start || decision.Item is null)
            return Decision(msg, decision.Choice == OfferChoice.Start ? OfferChoice.Cancel : decision.Choice, decision.Reason);

        var token = Guid.NewGuid().ToString("N");
        _pending[token] = decision.Item;
        // A reply that never reached the extension leaves nobody to commit the token.
        return new IpcResult(JsonNode.Parse(NativeProtocol.Reply(msg.RequestId, new { decision = OfferChoice.Start, token }))!,
            delivered => { if (!delivered) _pending.TryRemove(token, out _); });
    }

    private async Task<IpcResult> MediaAsync(NativeProtocol.Message msg, AppSettings settings, CancellationToken gone)
    {
        if (!settings.MediaButtonsEnabled)
            return Decision(msg, OfferChoice.Cancel, null);
        var request = new OfferRequest(false, msg.RequestId, msg.Url, msg.FileName ?? msg.Title, msg.Mime,
            msg.TotalBytes, msg.PageUrl, msg.Browser, msg.Kind);
        var decision = await AskAsync(request, gone).ConfigureAwait(false);
        if (decision.Choice != OfferChoice.Start || decision.Item is null)
            return Decision(msg, OfferChoice.Cancel, null);
        if (msg.Kind is "yt-page" or "web-page") decision.Item.VideoPage = true;
        _services.Manager.Add(decision.Item, startNow: true);
        return Decision(msg, OfferChoice.Start, null);
    }

    private async Task<OfferDecision> AskAsync(OfferRequest request, CancellationToken gone)
    {
        try
        {
            return await _prompt(request, item => CheckAsync(request, item, gone), gone).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new OfferDecision(OfferChoice.Cancel);
        }
    }

    /// <summary>Probes the link without the browser's session and compares the answer with what the
    /// browser reported; null when SelroRex may take the download over, else the reason it may not.</summary>
    private async Task<string?> CheckAsync(OfferRequest request, DownloadItem item, CancellationToken ct)
    {
        try
        {
            if (!UrlPolicy.TryParse(item.Url, out var uri, out var error)) return error;
            var probe = await HttpHelpers.ProbeAsync(_services.Http, uri, item.AllowInsecureHttp, item.PageUrl, ct).ConfigureAwait(false);
            var (verdict, reason) = HandoffEvaluator.Evaluate(request.TotalBytes, request.Mime, probe);
            return verdict == HandoffVerdict.Accept ? null : reason;
        }
        catch (DownloadException ex)
        {
            return HandoffEvaluator.ProbeFailureReason(ex);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The window that asked is closing as Cancel; this answer only has to end its wait.
            return "The browser stopped waiting for an answer.";
        }
    }

    private static string? HostOf(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.IdnHost.ToLowerInvariant() : null;

    private static IpcResult Decision(NativeProtocol.Message msg, OfferChoice choice, string? reason) =>
        choice == OfferChoice.KeepInBrowser
            ? Reply(msg, new { decision = choice, reason = reason ?? "You chose to keep this download in the browser." })
            : Reply(msg, new { decision = choice });

    private static IpcResult Reply(NativeProtocol.Message msg, object payload) =>
        new(JsonNode.Parse(NativeProtocol.Reply(msg.RequestId, payload))!);

    /// <summary>A refusal, with the request id when one could be read.</summary>
    private static IpcResult Error(JsonNode? message, string error)
    {
        var requestId = message is JsonObject o && o["requestId"] is JsonValue v && v.TryGetValue<string>(out var id) ? id : null;
        return requestId is null
            ? new IpcResult(new JsonObject { ["error"] = error })
            : new IpcResult(JsonNode.Parse(NativeProtocol.Reply(requestId, new { error }))!);
    }
}
