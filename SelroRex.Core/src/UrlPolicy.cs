/*
 * The rules every link passes before SelroRex contacts a server or shows it: only absolute http
 * and https links with a host are accepted, plain HTTP needs consent, and anything that may carry
 * a secret (user info, query, fragment) is cut before a link reaches the screen or the log.
 */
using System.Diagnostics.CodeAnalysis;

namespace SelroRex.Core;

/// <summary>Accepting, classifying and redacting download links.</summary>
public static class UrlPolicy
{
    /// <summary>Hosts whose pages yt-dlp extracts videos from; a subdomain counts as its host.</summary>
    private static readonly string[] VideoSites =
    {
        "youtube.com", "youtu.be", "vimeo.com", "dailymotion.com", "twitch.tv",
    };

    /// <summary>Accepts a trimmed absolute http or https link with a host; otherwise error holds a
    /// sentence for the user.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out Uri? uri, [NotNullWhen(false)] out string? error)
    {
        uri = null;
        var trimmed = text?.Trim() ?? "";
        if (trimmed.Length == 0)
            error = "Enter a link.";
        else if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed) || parsed.IsFile || parsed.IsUnc)
            error = "This isn't a complete link. It should start with https://.";
        else if (!IsAllowedScheme(parsed))
            error = $"Links of type \"{parsed.Scheme}:\" aren't supported. Only http and https links are.";
        else if (string.IsNullOrEmpty(parsed.Host))
            error = "This link has no server name.";
        else
        {
            uri = parsed;
            error = null;
            return true;
        }
        return false;
    }

    /// <summary>True for an absolute http or https link.</summary>
    public static bool IsAllowedScheme(Uri uri) =>
        uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>True for plain HTTP, which needs the user's consent.</summary>
    public static bool IsInsecure(Uri uri) => uri.Scheme == Uri.UriSchemeHttp;

    /// <summary>The link without user info, query and fragment, so a token in it never reaches the
    /// screen or the log.</summary>
    public static string Redact(string url)
    {
        if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && !uri.IsFile)
            return uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
        // Not a link: still cut at the first query or fragment mark.
        var cut = url.IndexOfAny(new[] { '?', '#' });
        return cut < 0 ? url : url[..cut];
    }

    /// <summary>The link without user info and fragment, as sent in a Referer and written into the
    /// mark of the web.</summary>
    public static string StripForZone(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            ? uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.PathAndQuery, UriFormat.UriEscaped)
            : url;

    /// <summary>True when the link is on one of the video sites or a subdomain of one.</summary>
    public static bool IsKnownVideoSite(Uri uri)
    {
        var host = uri.IdnHost.ToLowerInvariant();
        return VideoSites.Any(site => host == site || host.EndsWith("." + site, StringComparison.Ordinal));
    }
}
