namespace App.Security;

/// <summary>Keeps the system updater's staging tree out of other users' reach.</summary>
public static class UpdateService
{
    /// <summary>A file or a link standing where a staging folder belongs is removed, so creating
    /// the folder cannot be redirected.</summary>
    public static void EnsureRoot(string path)
    {
        if (File.Exists(path)) File.Delete(path);
        else if (Directory.Exists(path) && new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))
            Directory.Delete(path);
    }

    /// <summary>
    /// Creates the root for SYSTEM and Administrators alone and removes every link below an
    /// existing one, so nothing in the tree points outside it.
    /// </summary>
    public static void EnsureCleanTree(string path)
    {
        if (!Directory.Exists(path))
        {
            DirectoryGuard.Create(path, null);
            return;
        }
        foreach (FileSystemInfo entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                if (entry is DirectoryInfo link) link.Delete();
                else entry.Delete();
            }
            else if (entry is DirectoryInfo folder) EnsureCleanTree(folder.FullName);
        }
    }
}
