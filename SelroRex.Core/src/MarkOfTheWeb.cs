/*
 * Marks a finished download as coming from the internet, as browsers do, so Windows and Office
 * warn before running or editing it: the file gets a Zone.Identifier stream naming the Internet
 * zone and where the file came from. Where the file system has no alternate streams the stream
 * name lands as a sibling file, which is harmless.
 */
namespace SelroRex.Core;

/// <summary>Applies the mark of the web to a finished file.</summary>
public interface IMarkOfTheWeb
{
    /// <summary>Marks the file at path as downloaded from url, found on the referrer's page.</summary>
    void Apply(string path, string url, string? referrer);
}

/// <summary>Writes the Zone.Identifier stream; a failure is logged, never thrown.</summary>
public sealed class MarkOfTheWeb : IMarkOfTheWeb
{
    /// <summary>Writes the Internet zone, the referrer when there is one and the link.</summary>
    public void Apply(string path, string url, string? referrer)
    {
        try
        {
            var text = "[ZoneTransfer]\r\nZoneId=3\r\n";
            if (!string.IsNullOrEmpty(referrer))
                text += "ReferrerUrl=" + UrlPolicy.StripForZone(referrer) + "\r\n";
            text += "HostUrl=" + UrlPolicy.StripForZone(url) + "\r\n";
            File.WriteAllText(path + ":Zone.Identifier", text);
        }
        catch (Exception ex)
        {
            Log.Warn($"Couldn't mark {Path.GetFileName(path)} as downloaded: {ex.Message}");
        }
    }
}
