/*
 * Decides whether the app takes over a captured download or leaves it with the browser, and gives
 * the reason shown to the user. Evaluate runs three checks in order, status, then an unexpected
 * webpage, then a size mismatch, and the first one that fails decides the result.
 * ProbeFailureReason gives the text for a probe that failed with an exception.
 */
namespace SelroRex.Core;

/// <summary>The safety check that decides whether the app takes over a captured browser download.
/// It compares an independent probe of the URL with what the browser reported and refuses the
/// handoff unless the server replies as it would to the browser's own download: the same file,
/// and not a webpage the user never asked for.
///
/// Kept pure so the refusal rules are testable without a network or the GUI.</summary>
public static class HandoffEvaluator
{
    /// <summary>Compares an independent, cookieless probe of the URL against what the browser
    /// reported.</summary>
    public static (HandoffVerdict verdict, string reason) Evaluate(
        long? browserTotalBytes, string? browserMime, ProbeResult probe)
    {
        // Only 200 and 206 count as getting the file; every other status, such as 403 or a
        // redirect status, leaves the download with the browser.
        if (probe.Status is not (System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.PartialContent))
            return (HandoffVerdict.KeepInBrowser,
                "The server didn't return the file to SelroRex.");

        // The comparison is exact and case-sensitive, so a type with parameters or in upper case
        // does not count as HTML.
        bool SaysHtml(string? m) => m == "text/html" || m == "application/xhtml+xml";
        // Refuses only when the probe got HTML and the browser did not report HTML; if the browser
        // itself reported a webpage, this check passes.
        if (!SaysHtml(browserMime) && SaysHtml(probe.ContentType))
            return (HandoffVerdict.KeepInBrowser,
                "Without your browser's sign-in, the server returned a webpage instead of the file.");

        // Sizes are compared only when the browser reported a positive size and the probe knows
        // one. For example, 1000 from the browser and 1200 from the probe is refused, while -1 or
        // 0 from the browser skips the check.
        if (browserTotalBytes is > 0 && probe.TotalSize is { } n && n != browserTotalBytes.Value)
            return (HandoffVerdict.KeepInBrowser,
                "The server returned a different file to SelroRex than to your browser " +
                "(sizes differ), so it probably depends on your browser session.");

        // Accept always comes with an empty reason.
        return (HandoffVerdict.Accept, "");
    }

    /// <summary>The reason text shown when the probe itself fails, by failure kind.</summary>
    public static string ProbeFailureReason(DownloadException ex) => ex.Kind switch
    {
        FailureKind.Expired =>
            "This download needs your browser's sign-in or session, which SelroRex doesn't use. " + ex.Message,
        FailureKind.NotAFile =>
            "Without your browser's session, the link returns a webpage instead of the file.",
        FailureKind.InsecureRedirect => ex.Message,
        _ => ex.Message,
    };
}
