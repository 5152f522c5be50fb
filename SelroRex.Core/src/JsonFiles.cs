/*
 * Reads and writes the JSON files in the data folder. A missing or broken file reads as null so
 * the caller falls back to defaults, and writes go through a temporary file that then replaces
 * the old one, so a crash mid-write never leaves half a file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelroRex.Core;

/// <summary>JSON settings shared by the saved files and the protocol replies.</summary>
public static class JsonFiles
{
    /// <summary>camelCase names, enums as camelCase strings.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>The file's content, or null when it is missing or can't be read.</summary>
    public static T? Read<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.Warn($"Couldn't read {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Writes value to a temporary file, then moves it over path.</summary>
    public static void WriteAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        File.Move(temp, path, overwrite: true);
    }
}
