/*
 * Keeps a last-seen time and extension version per browser in a JSON file, updated by a
 * read-modify-write in Touch and read back whole by Load.
 */
using System.Text.Json;

namespace SelroRex.Core;

/// <summary>Records that a browser host has been talking to the app, per browser.</summary>
public static class BrowserStatus
{
    public sealed class Entry
    {
        public DateTimeOffset LastSeen { get; set; }
        public string? ExtensionVersion { get; set; }
    }

    public static Dictionary<string, Entry> Load() =>
        JsonFiles.Read<Dictionary<string, Entry>>(AppPaths.BrowserStatusFile) ?? new();

    public static void Touch(string browser, string? version)
    {
        // Any browser key except these two is ignored without writing anything.
        if (browser is not ("chrome" or "edge")) return;
        try
        {
            var all = Load();
            all[browser] = new Entry { LastSeen = DateTimeOffset.Now, ExtensionVersion = version };
            JsonFiles.WriteAtomic(AppPaths.BrowserStatusFile, all);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so recording status never fails the caller.
            Log.Warn("Couldn't record browser status: " + ex.Message);
        }
    }
}
