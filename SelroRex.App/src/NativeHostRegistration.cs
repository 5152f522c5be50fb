/*
 * Sets up per-user native messaging for Chrome and Edge. Register extracts the connector program
 * into a data folder and records the running app's path beside it. It then writes a JSON manifest
 * naming that program and the allowed extension origins, and points each browser's registry key at
 * the manifest. Unregister reverses this by deleting the keys and the whole folder, ignoring
 * failures. Check reads the same keys and manifest back and reports, per browser, whether every
 * expected origin is allowed, paired with last-seen times from BrowserStatus. ExtensionDirectory
 * and FindBrowserExe supply the unpacked extension folder and a browser's executable path.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using SelroRex.Core;

namespace SelroRex.App;

/// <summary>
/// Registers the tiny SelroRexHost.exe (extracted from our own resources) as the native-messaging
/// host for Chrome and Edge by writing a manifest + per-user registry keys. Run as:
///   SelroRex.App.exe --register-host   |   --unregister-host
/// </summary>
public static class NativeHostRegistration
{
    /// <summary>Chromium-based browsers, by id, label and registry key.</summary>
    public static readonly (string Id, string Label, string RegKey)[] Browsers =
    {
        ("chrome", "Google Chrome", @"Software\Google\Chrome\NativeMessagingHosts\" + NativeProtocol.HostName),
        ("edge", "Microsoft Edge", @"Software\Microsoft\Edge\NativeMessagingHosts\" + NativeProtocol.HostName),
    };

    /// <summary>
    /// Registered is true only when the key, manifest and program all exist and the manifest allows
    /// every expected origin; LastSeen is null when BrowserStatus has no entry for the browser id.
    /// </summary>
    public sealed record BrowserState(string Browser, string Label, bool Registered, string Detail, DateTimeOffset? LastSeen);

    /// <summary>Where the extracted connector program + its manifest live.</summary>
    public static string HostDirectory => Path.Combine(AppPaths.DataDirectory, "NativeHost");
    public static string HostExe => Path.Combine(HostDirectory, "SelroRexHost.exe");
    /// <summary>
    /// Both paths are recomputed on each access from AppPaths.DataDirectory, so Register, Check and
    /// Unregister always agree on the same locations.
    /// </summary>
    public static string ManifestPath => Path.Combine(HostDirectory, NativeProtocol.HostName + ".json");

    /// <summary>
    /// Returns a process exit code: 0 on success, 1 after logging the message of any exception
    /// thrown by Register.
    /// </summary>
    public static int RegisterCli()
    {
        try
        {
            Register();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("Native host registration failed: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Same exit-code convention as RegisterCli, though Unregister already ignores its own deletion
    /// errors.
    /// </summary>
    public static int UnregisterCli()
    {
        try
        {
            Unregister();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("Native host unregistration failed: " + ex.Message);
            return 1;
        }
    }

    public static void Register()
    {
        // The folder must exist before ExtractHost copies into it and before the manifest is
        // written.
        Directory.CreateDirectory(HostDirectory);
        ExtractHost();
        // Records the running executable's path; an empty string is written if ProcessPath is
        // null.
        File.WriteAllText(Path.Combine(HostDirectory, "app-path.txt"),
            Environment.ProcessPath ?? "");

        // The path names the extracted copy in the data folder, and allowed_origins copies
        // NativeProtocol.AllowedOrigins, which Check later requires to be fully present.
        var manifest = new JsonObject
        {
            ["name"] = NativeProtocol.HostName,
            ["description"] = "SelroRex download manager",
            ["path"] = HostExe,
            ["type"] = "stdio",
            ["allowed_origins"] = new JsonArray(NativeProtocol.AllowedOrigins.Select(o => (JsonNode?)o).ToArray()),
        };
        File.WriteAllText(ManifestPath, manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        foreach (var (_, _, regKey) in Browsers)
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(regKey, true)!;
            // The key's default value holds the manifest path; CreateSubKey also opens an existing
            // key, so re-running Register just overwrites the value.
            key.SetValue("", ManifestPath, RegistryValueKind.String);
        }
        Log.Info("Native messaging host registered for Chrome and Edge");
    }

    public static void Unregister()
    {
        foreach (var (_, _, regKey) in Browsers)
        {
            // Each key is removed on its own so a failure for one browser still lets the other key
            // and the folder be cleaned up.
            try { Registry.CurrentUser.DeleteSubKeyTree(regKey, throwOnMissingSubKey: false); } catch { }
        }
        // A failed folder delete is ignored and the method still logs that the host was
        // unregistered.
        try { if (Directory.Exists(HostDirectory)) Directory.Delete(HostDirectory, recursive: true); } catch { }
        Log.Info("Native messaging host unregistered");
    }

    /// <summary>Pull the embedded connector program out of this assembly, unless it is already there with the exact same content.</summary>
    private static void ExtractHost()
    {
        using Stream? embedded = typeof(NativeHostRegistration).Assembly
            .GetManifestResourceStream("SelroRex.Embedded.SelroRexHost.exe");
        if (embedded is null)
        {
            // A portable single-file build without the embedded payload: fall back to sitting beside the app.
            string beside = Path.Combine(AppContext.BaseDirectory, "SelroRexHost.exe");
            if (!File.Exists(beside))
                throw new FileNotFoundException("This SelroRex build doesn't include the browser connector (SelroRexHost.exe).");
            // Unlike the embedded path, this copy is made on every call with no content
            // comparison. The program beside the app is framework-dependent, so its companion
            // files go with it or the copy can't start.
            foreach (string file in new[] { "SelroRexHost.exe", "SelroRexHost.dll", "SelroRexHost.runtimeconfig.json",
                         "SelroRexHost.deps.json", "SelroRex.Core.dll" })
            {
                string source = Path.Combine(AppContext.BaseDirectory, file), target = Path.Combine(HostDirectory, file);
                try { File.Copy(source, target, overwrite: true); }
                catch (IOException ex) when (ex is not FileNotFoundException)
                {
                    // A connector some browser still runs keeps its files locked; move them aside
                    // as below. A file missing beside the app fails as it is, with nothing moved.
                    try { File.Delete(target + ".old"); } catch { }
                    File.Move(target, target + ".old");
                    File.Copy(source, target);
                }
            }
            return;
        }

        // The whole resource is read into memory so its hash can be compared with the file already
        // on disk.
        var bytes = new byte[embedded.Length];
        embedded.ReadExactly(bytes);
        // Skips rewriting when the SHA-256 of the existing file matches the payload, so an
        // unchanged host file is left untouched.
        if (File.Exists(HostExe) && SHA256.HashData(File.ReadAllBytes(HostExe)).AsSpan().SequenceEqual(SHA256.HashData(bytes)))
            return;  // already current

        // Writing to a staging file first means a failed write never leaves a half-written program
        // at HostExe.
        string staging = HostExe + ".new";
        File.WriteAllBytes(staging, bytes);
        // A host some browser still has open keeps the old file locked; move it aside and put the new one in its place.
        try { File.Move(staging, HostExe, overwrite: true); }
        catch (IOException)
        {
            // Fallback order: delete any earlier .old file, rename the current host to .old, then
            // move the staged file in; if that rename throws, the exception reaches the caller and
            // the .new file is left behind.
            string replaced = HostExe + ".old";
            try { File.Delete(replaced); } catch { }
            File.Move(HostExe, replaced);
            File.Move(staging, HostExe);
        }
    }

    /// <summary>What each browser's registration looks like right now (for the UI's status line).</summary>
    public static List<BrowserState> Check()
    {
        // Loaded once before the loop and looked up by browser id for each entry.
        var lastSeenByBrowser = BrowserStatus.Load();
        var states = new List<BrowserState>();
        foreach (var (id, label, regKey) in Browsers)
        {
            bool registered = false;
            string detail;
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(regKey);
                // A missing key and a non-string default value both count as not registered.
                if (key?.GetValue("") is not string manifestPath) { detail = "Connector not registered."; }
                else if (!File.Exists(manifestPath)) { detail = "Registered, but the connector file is missing."; }
                else
                {
                    // A malformed manifest or a non-string path throws here and is reported
                    // through the catch as a read failure.
                    JsonNode? manifest = JsonNode.Parse(File.ReadAllText(manifestPath));
                    string? path = manifest?["path"]?.GetValue<string>();
                    var origins = manifest?["allowed_origins"]?.AsArray().Select(n => n?.GetValue<string>()).ToList() ?? new();
                    // The origin test passes when the manifest lists every expected origin; extra
                    // origins in the manifest are allowed.
                    if (path is null || !File.Exists(path)) { detail = "Registered, but the connector program is missing."; }
                    else if (!NativeProtocol.AllowedOrigins.All(origins.Contains)) { detail = "Registered for a different extension."; }
                    else { registered = true; detail = "Connector registered."; }
                }
            }
            catch (Exception ex) { detail = "Couldn't read registration: " + ex.Message; }
            states.Add(new BrowserState(id, label, registered, detail,
                lastSeenByBrowser.TryGetValue(id, out var e) ? e.LastSeen : null));
        }
        return states;
    }

    /// <summary>The folder the extension lives in once it's been unpacked: beside the app if it was bundled there, otherwise an embedded unpacked copy.</summary>
    public static string ExtensionDirectory()
    {
        // A folder bundled beside the app wins and is returned without any unpacking.
        string beside = Path.Combine(AppContext.BaseDirectory, "extension");
        if (File.Exists(Path.Combine(beside, "manifest.json"))) return beside;

        string unpacked = Path.Combine(AppPaths.DataDirectory, "Extension");
        using Stream? embedded = typeof(NativeHostRegistration).Assembly
            .GetManifestResourceStream("SelroRex.Embedded.extension.zip");
        // Otherwise the embedded zip is unpacked afresh on every call, replacing any earlier copy.
        if (embedded is null)
            throw new FileNotFoundException("This SelroRex build doesn't include the browser extension files.");

        string staging = unpacked + ".new";
        // Leftovers from an interrupted earlier unpack are cleared so stale files can't mix with
        // the new ones.
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        using (var zip = new ZipArchive(embedded, ZipArchiveMode.Read))
        {
            foreach (var entry in zip.Entries)
            {
                // Example: an entry named "../x.js" resolves outside staging, fails the prefix
                // test and is skipped; the appended separator also keeps a sibling such as
                // "Extension.new2" from matching.
                string dest = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                if (!dest.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;  // refuse anything that would escape the directory
                // Zip directory entries end in '/'; for files the parent folder is created first
                // because a file entry may come without its directory entry.
                if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(dest);
                else { Directory.CreateDirectory(Path.GetDirectoryName(dest)!); entry.ExtractToFile(dest, overwrite: true); }
            }
        }
        // The old folder is removed only after the new one is fully extracted, then the staging
        // folder is renamed into its place.
        if (Directory.Exists(unpacked)) Directory.Delete(unpacked, recursive: true);
        Directory.Move(staging, unpacked);
        return unpacked;
    }

    /// <summary>Where a browser keeps its own executable, for launching it with the extension side-loaded.</summary>
    public static string? FindBrowserExe(string browser)
    {
        // Any id other than "edge" is treated as Chrome.
        string exeName = browser == "edge" ? "msedge.exe" : "chrome.exe";
        // The per-user App Paths entry is tried before the machine-wide one; registry errors for
        // either root are ignored.
        foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using RegistryKey? key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exeName);
                // The path may be stored in quotes, so quotes are trimmed before checking that the
                // file exists and before returning it.
                if (key?.GetValue("") is string path && File.Exists(path.Trim('"'))) return path.Trim('"');
            }
            catch { }
        }
        // Null when neither root has an entry pointing at an existing file.
        return null;
    }
}
