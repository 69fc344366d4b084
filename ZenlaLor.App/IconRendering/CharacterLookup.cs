using System.IO;
using System.Text.Json;
using AppData;

namespace IconRendering;

/// <summary>The sprite sheets of the catalog's entries, each opened once.</summary>
public static class CharacterLookup
{
    private static readonly Dictionary<string, SpriteSheet?> sheets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The sheet of the entry's pack, which lies beside the characters' sound folders; null for an
    /// entry without a pack and for a pack that is missing or does not open. Either result is kept,
    /// so the file is tried once.
    /// </summary>
    public static SpriteSheet? GetSheet(ProductEntry entry)
    {
        if (entry.Pack is not { } name) return null;
        if (sheets.TryGetValue(name, out SpriteSheet? sheet)) return sheet;
        try
        {
            sheet = new SpriteSheet(Path.Combine(AppContext.BaseDirectory, StringKeys.U(), StringKeys.BD(), name));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException)
        {
            sheet = null;
        }
        return sheets[name] = sheet;
    }
}
