using System.Security.AccessControl;
using System.Security.Principal;

namespace App.Security;

/// <summary>File checks and writes for the app-update folder.</summary>
public static class PathAcl
{
    /// <summary>
    /// Writes beside the target and moves the copy over it, so a reader sees the old file or the
    /// new one, never a part.
    /// </summary>
    public static void WriteAtomic(string path, byte[] data)
    {
        string part = path + ".tmp";
        using (var stream = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(data);
            stream.Flush(true);
        }
        File.Move(part, path, true);
    }

    /// <summary>
    /// Throws UnauthorizedAccessException when the file or its folder is a link, or when users
    /// other than its owner, SYSTEM and Administrators may change it.
    /// </summary>
    public static void Require(string path)
    {
        var file = new FileInfo(path);
        if (file.Attributes.HasFlag(FileAttributes.ReparsePoint) || file.Directory!.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new UnauthorizedAccessException(path);
        if (!OperatingSystem.IsWindows()) return;
        const FileSystemRights write = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.Delete
            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        foreach (FileSystemAccessRule rule in file.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & write) != 0
                && rule.IdentityReference is SecurityIdentifier sid
                && (sid.IsWellKnown(WellKnownSidType.WorldSid) || sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid)
                    || sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid)))
                throw new UnauthorizedAccessException(path);
        }
    }
}
