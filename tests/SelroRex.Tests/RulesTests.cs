/*
 * The rules under the download jobs: the probe's redirect, web-page and Content-Range checks, the
 * link policy, file-name sanitizing and the normalizing of saved settings.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SelroRex.Core;

namespace SelroRex.Tests;

/// <summary>
/// Checks the download core's rules through both a live local server and direct calls. The probe
/// test starts a TestServer with its own routes and wraps HttpHelpers.ProbeAsync in two local
/// functions: one returns the result, the other returns the FailureKind of the expected
/// DownloadException. The remaining tests call the static helpers and AppSettings.Normalize
/// directly, with no shared state between tests.
/// </summary>
public class RulesTests
{
    [Fact]
    public async Task ProbeFollowsRedirectsAndRefusesWebPages()
    {
        await using var server = await TestServer.StartAsync(app =>
        {
            // A single redirect to the file, so the probe must report Redirects as 1 and take its
            // name from the final path.
            app.MapGet("/go", () => Results.Redirect("/file.bin"));
            // Redirects to itself forever; the probe must give up with Fatal instead of looping.
            app.MapGet("/loop", () => Results.Redirect("/loop"));
            // A redirect to a non-web scheme must also end as Fatal.
            app.MapGet("/ftp", () => Results.Redirect("ftp://example.com/f"));
            // Fifty bytes served with range support, giving TotalSize 50 and RangesSupported true.
            app.MapGet("/file.bin", () => Results.Bytes(new byte[50], "application/octet-stream", enableRangeProcessing: true));
            // Returns the same HTML body as the next route, but only this path, which has no .html
            // ending, is expected to fail with NotAFile.
            app.MapGet("/page", () => Results.Content("<html></html>", "text/html"));
            app.MapGet("/page.html", () => Results.Content("<html></html>", "text/html"));
        });
        using var client = HttpHelpers.CreateClient();
        Task<ProbeResult> Probe(string path, bool allowInsecure = true) =>
            HttpHelpers.ProbeAsync(client, new Uri(server.BaseUrl + path), allowInsecure, null, CancellationToken.None);
        async Task<FailureKind> Fails(string path, bool allowInsecure = true) =>
            (await Assert.ThrowsAsync<DownloadException>(() => Probe(path, allowInsecure))).Kind;

        var probe = await Probe("/go");
        Assert.Equal((1, 50L, true, "file.bin"), (probe.Redirects, probe.TotalSize, probe.RangesSupported, probe.SuggestedFileName));
        Assert.EndsWith("/file.bin", probe.FinalUri.AbsolutePath);

        // The server runs without a certificate, so its URL is plain http and refusing insecure
        // links fails even with no redirect.
        Assert.Equal(FailureKind.InsecureRedirect, await Fails("/file.bin", allowInsecure: false));
        Assert.Equal(FailureKind.Fatal, await Fails("/loop"));
        Assert.Equal(FailureKind.Fatal, await Fails("/ftp"));
        Assert.Equal(FailureKind.NotAFile, await Fails("/page"));
        Assert.Equal("text/html", (await Probe("/page.html")).ContentType);
    }

    [Fact]
    public void ContentRangeIsParsedStrictly()
    {
        // Ends are inclusive: 0-0 is one byte, and the total is kept.
        Assert.Equal(new ContentRange(0, 0, 52428800), HttpHelpers.ParseContentRange("bytes 0-0/52428800"));
        // The unit is matched in any case, and a total of * becomes null.
        Assert.Equal(new ContentRange(5, 9, null), HttpHelpers.ParseContentRange("BYTES 5-9/*"));
        Assert.Null(HttpHelpers.ParseContentRange("bytes 5-3/10"));
        // An end of 10 with a total of 10 lies past the last byte, 9, so it is rejected.
        Assert.Null(HttpHelpers.ParseContentRange("bytes 0-10/10"));
        Assert.Null(HttpHelpers.ParseContentRange("bytes */10"));
        Assert.Null(HttpHelpers.ParseContentRange(null));
    }

    [Fact]
    public void UrlPolicyAcceptsWebLinksAndHidesSecrets()
    {
        // Surrounding spaces are trimmed before parsing.
        Assert.True(UrlPolicy.TryParse("  https://example.com/a.zip ", out var uri, out _));
        Assert.Equal("https://example.com/a.zip", uri.AbsoluteUri);
        Assert.False(UrlPolicy.TryParse("ftp://example.com/a", out _, out var error));
        Assert.Contains("ftp", error);
        Assert.False(UrlPolicy.TryParse("example.com/a", out _, out _));
        Assert.False(UrlPolicy.TryParse("", out _, out _));
        Assert.True(UrlPolicy.IsInsecure(new Uri("http://example.com/")));

        // Redact drops user info, query and fragment, while StripForZone keeps the query.
        Assert.Equal("https://example.com/a.zip", UrlPolicy.Redact("https://user:pw@example.com/a.zip?token=1#x"));
        Assert.Equal("https://example.com/a.zip?token=1", UrlPolicy.StripForZone("https://user:pw@example.com/a.zip?token=1#x"));
        Assert.True(UrlPolicy.IsKnownVideoSite(new Uri("https://m.youtube.com/watch?v=1")));
        // A host that only ends in the site name, without a dot boundary, must not match.
        Assert.False(UrlPolicy.IsKnownVideoSite(new Uri("https://notyoutube.com/")));
    }

    [Fact]
    public void FileNamesAreMadeSafeAndKeptInsideTheFolder()
    {
        Assert.Equal("b.zip", FileNameSanitizer.Sanitize("../a/b.zip"));
        // Illegal characters become underscores, and trailing dots and spaces are removed.
        Assert.Equal("a_b_.txt", FileNameSanitizer.Sanitize("a:b?.txt. . "));
        Assert.Equal("_CON.txt", FileNameSanitizer.Sanitize("CON.txt"));
        Assert.Equal("video", FileNameSanitizer.Sanitize(" .. ", "video"));
        var longName = FileNameSanitizer.Sanitize(new string('x', 300) + ".mp4");
        // A name that is too long is cut to exactly MaxLength and keeps its extension.
        Assert.Equal((FileNameSanitizer.MaxLength, ".mp4"), (longName.Length, Path.GetExtension(longName)));

        var folder = TestServer.TempFolder();
        Assert.Throws<DownloadException>(() => FileNameSanitizer.CombineInside(folder, "../x"));
        File.WriteAllText(Path.Combine(folder, "a (1).zip"), "");
        // Because a (1).zip already exists, the expected free name is a (2).zip.
        Assert.Equal(Path.Combine(folder, "a (2).zip"), FileNameSanitizer.UniquePath(folder, "a.zip"));
    }

    [Fact]
    public void SettingsAreNormalizedIntoRange()
    {
        var settings = new AppSettings
        {
            MaxConcurrentDownloads = 0, ConnectionsPerDownload = 20,
            ExcludedSites = new() { " Example.COM ", "example.com", "", new string('a', 300) },
        };
        // 0 is raised to 1 and 20 is capped at 16. Sites are trimmed, lower-cased and
        // de-duplicated, and empty or over-long entries are dropped.
        settings.Normalize();
        Assert.Equal((1, 16), (settings.MaxConcurrentDownloads, settings.ConnectionsPerDownload));
        Assert.Equal(new[] { "example.com" }, settings.ExcludedSites);
    }
}
