/*
 * Short, readable sizes and speeds for the windows and for messages such as the disk-space
 * warnings, in binary units written the way Windows Explorer writes them (KB, MB, GB).
 */
using System.Globalization;

namespace SelroRex.Core;

/// <summary>Sizes and speeds as text for people.</summary>
public static class Format
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>A size such as "512 B", "1.5 MB" or "120 GB".</summary>
    public static string Bytes(long bytes)
    {
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Whole bytes need no decimals; larger units keep one, or none from 100 up.
        var text = unit == 0 || value >= 100 ? value.ToString("0", CultureInfo.CurrentCulture)
            : value.ToString("0.#", CultureInfo.CurrentCulture);
        return $"{text} {Units[unit]}";
    }

    /// <summary>A speed such as "1.5 MB/s".</summary>
    public static string Speed(double bytesPerSecond) => Bytes((long)bytesPerSecond) + "/s";
}
