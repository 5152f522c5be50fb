/*
 * Short, readable sizes and speeds for the windows and for messages such as the disk-space
 * warnings, in binary units written the way Windows Explorer writes them (KB, MB, GB).
 */
using System.Globalization;

namespace SelroRex.Core;

/// <summary>Sizes and speeds as text for people.</summary>
public static class Format
{
    static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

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

    public static string Speed(double bytesPerSecond) => Bytes((long)bytesPerSecond) + "/s";
}
