using SelroRex.Core;

namespace SelroRex.App;

/// <summary>What the <i>page</i> asked for, before any offer window has opened.</summary>
public sealed record OfferRequest(
    bool FromBrowserDownload,
    string? RequestId,
    string? Url,
    string? SuggestedName,
    string? Mime,
    long? TotalBytes,
    string? PageUrl,
    string? Browser,
    string? Kind);

/// <summary>The user's answer to the offer window, as reported back to the native host.</summary>
public sealed record OfferDecision(OfferChoice Choice, DownloadItem? Item = null, string? Reason = null);
