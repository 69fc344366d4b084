/*
 * Decides which files a scan inspects by matching file extensions against a case-insensitive set.
 * BuildFilter is called once to make the set, and IsFiltered is then called per file with that
 * set. A null set means every file is accepted.
 */
using App.Text;

namespace ZenlaLor.Scanning;

public static class ExtensionFilter
{
    public static readonly string[] Defaults =
    [
        StringPool.GetString86(), StringPool.GetString87(), StringPool.GetString88(), StringPool.GetString89(), StringPool.GetString90(),
        StringPool.GetString91(), StringPool.GetString92(), StringPool.GetString93(), StringPool.GetString94(), StringPool.GetString95(),
        StringPool.GetString96(), StringPool.GetString97(), StringPool.GetString98(), StringPool.GetString99(), StringPool.GetString100(),
        StringPool.GetString101(), StringPool.GetString102(), StringPool.GetString103(), StringPool.GetString104(), StringPool.GetString105(),
        StringPool.GetString106(), StringPool.GetString107(), StringPool.GetString108(), StringPool.GetString109(), StringPool.GetString110()
    ];

    /// <summary>
    /// Levels below 3 get a set built from the given extensions, or from Defaults when the list is
    /// null or empty; level 3 and above get null, so IsFiltered accepts every file.
    /// </summary>
    public static HashSet<string>? BuildFilter(int level, IReadOnlyList<string>? extensions) =>
        level < 3 ? new(extensions is { Count: > 0 } ? extensions : Defaults, StringComparer.OrdinalIgnoreCase) : null;

    public static bool IsFiltered(HashSet<string>? filter, string file)
    {
        if (filter is null) return true;
        string name = Path.GetFileName(file);
        // The engine's own JSON file is always accepted, even when its extension is missing from
        // the set.
        if (name.Equals(".zenlalor-engine.json", StringComparison.OrdinalIgnoreCase)) return true;
        string extension = Path.GetExtension(name);
        // The leading dot is dropped before lookup, so "report.PDF" matches a set holding "pdf".
        // Names with no extension, or ending in a bare dot, are rejected.
        return extension.Length > 1 && filter.Contains(extension[1..]);
    }
}
