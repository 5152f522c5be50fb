/*
 * Answers the engine's disk questions: how much room a folder's drive has, whether two folders
 * share a drive (then moving the finished file costs no space), and whether an IOException means
 * the disk is full, which no retry can cure.
 */
namespace SelroRex.Core;

/// <summary>Free space and volume checks for the staging and destination folders.</summary>
public static class DiskSpace
{
    private const int ErrorHandleDiskFull = 39, ErrorDiskFull = 112, Enospc = 28;

    /// <summary>Free bytes on the drive holding path (which may not exist yet); null when unknown.</summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            var dir = ExistingAncestor(path);
            return dir is null ? null : new DriveInfo(dir).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>True when both paths lie on the same drive or mount; false when that can't be told.</summary>
    public static bool SameVolume(string a, string b)
    {
        try
        {
            return string.Equals(VolumeOf(a), VolumeOf(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>True for a full disk: on Windows the Win32 codes ERROR_HANDLE_DISK_FULL (39) and
    /// ERROR_DISK_FULL (112) in the low word of the HResult, elsewhere ENOSPC (28), which .NET
    /// passes on as the HResult.</summary>
    public static bool IsDiskFull(IOException ex) =>
        OperatingSystem.IsWindows()
            ? (ex.HResult & 0xFFFF) is ErrorHandleDiskFull or ErrorDiskFull
            : ex.HResult == Enospc;

    private static string? ExistingAncestor(string path)
    {
        for (var dir = Path.GetFullPath(path); dir is not null; dir = Path.GetDirectoryName(dir))
            if (Directory.Exists(dir)) return dir;
        return null;
    }

    /// <summary>The mount point or drive root holding path: the longest one that contains it.</summary>
    private static string VolumeOf(string path)
    {
        var full = Path.GetFullPath(path);
        return DriveInfo.GetDrives()
            .Select(d => d.RootDirectory.FullName)
            .Where(root => full.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                           (full.Length == root.Length || root.EndsWith(Path.DirectorySeparatorChar) ||
                            full[root.Length] == Path.DirectorySeparatorChar))
            .OrderByDescending(root => root.Length)
            .FirstOrDefault() ?? Path.GetPathRoot(full) ?? full;
    }
}
