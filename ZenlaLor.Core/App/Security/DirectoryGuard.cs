using System.Security.AccessControl;
using System.Security.Principal;

namespace App.Security;

/// <summary>Checks and creates the folders under the shared data root.</summary>
public static class DirectoryGuard
{
    /// <summary>
    /// Throws when the path is a file or a link (junction, symbolic link): a link placed there by
    /// another user would redirect everything written below it.
    /// </summary>
    public static void VerifyPath(string path)
    {
        var info = new DirectoryInfo(path);
        if (File.Exists(path) || info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new UnauthorizedAccessException(path);
    }

    /// <summary>
    /// Creates the current user's folder with full control for the user, SYSTEM and
    /// Administrators only, inherited by everything below it. An existing folder is verified and
    /// kept as it is.
    /// </summary>
    public static void EnsureUserDirectory(string path)
    {
        VerifyPath(path);
        if (Directory.Exists(path)) return;
        Create(path, OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User! : null);
    }

    /// <summary>
    /// Creates the folder with full control for SYSTEM, Administrators and the given user alone,
    /// inherited by everything below it (off Windows, a plain folder).
    /// </summary>
    internal static void Create(string path, IdentityReference? user)
    {
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
            return;
        }
        DirectorySecurity security = new();
        security.SetAccessRuleProtection(true, false);
        foreach (IdentityReference sid in new IdentityReference?[] { user,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) }.OfType<IdentityReference>())
            security.AddAccessRule(new(sid, FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(path).Create(security);
    }
}
