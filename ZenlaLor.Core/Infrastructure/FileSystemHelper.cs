using System.Security.Cryptography;
using AppData;

namespace ZenlaLor.Infrastructure;

/// <summary>Maintenance of a USB drive after its scan.</summary>
public static class FileSystemHelper
{
    /// <summary>The drive's size in GB (10^9 bytes, as drives are sold).</summary>
    public static long SizeInGb(string root) => new DriveInfo(root).TotalSize / 1_000_000_000;

    /// <summary>
    /// Clears the hidden flag (and the system flag with <paramref name="system"/>) on the drive's
    /// entries, except the paths in <paramref name="keepHidden"/>, looking at no more than
    /// <paramref name="maxEntries"/> entries. Links are not followed. Returns how many it unhid.
    /// </summary>
    public static int UnhideEntries(string root, List<string> keepHidden, CancellationToken token, int maxEntries, bool system)
    {
        var keep = new HashSet<string>(keepHidden, StringComparer.OrdinalIgnoreCase);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var flags = FileAttributes.Hidden | (system ? FileAttributes.System : 0);
        int count = 0;
        foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", options).Take(maxEntries))
        {
            token.ThrowIfCancellationRequested();
            if ((entry.Attributes & FileAttributes.Hidden) == 0 || keep.Contains(entry.FullName)) continue;
            try
            {
                entry.Attributes &= ~flags;
                count++;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return count;
    }

    /// <summary>
    /// The engine packages in the drive's top folder (named like the installed one, with its
    /// extension) newer than <paramref name="installedSequence"/>, newest first, at most <paramref name="max"/>.
    /// </summary>
    public static IEnumerable<UpdatePackage> FindNewerPackages(string root, ulong installedSequence, int max) =>
        new DirectoryInfo(root).EnumerateFiles("*" + Path.GetExtension(StringKeys.br()), new EnumerationOptions { IgnoreInaccessible = true })
            .Select(file => UpdatePackageLoader.Load(file.FullName))
            .OfType<UpdatePackage>()
            .Where(package => package.Sequence > installedSequence)
            .OrderByDescending(package => package.Sequence)
            .Take(max)
            .ToList();

    /// <summary>
    /// True when the package with <paramref name="packageHash"/> is listed (one hash a line) in
    /// <paramref name="revokedPath"/> or <paramref name="target"/> already holds it: then no copy is made.
    /// </summary>
    public static bool NeedsNoCopy(string target, string? packageHash, string revokedPath)
    {
        if (File.Exists(revokedPath) && File.ReadLines(revokedPath).Any(line => string.Equals(line.Trim(), packageHash, StringComparison.OrdinalIgnoreCase))) return true;
        if (!File.Exists(target)) return false;
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target)));
        return string.Equals(hash, packageHash, StringComparison.OrdinalIgnoreCase);
    }
}
