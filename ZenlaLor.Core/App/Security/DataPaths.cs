/*
 * Builds a per-user data folder under the machine-wide application data folder.
 * CreateDataDirectories creates three parent levels, each with its own access list from
 * CreateSecuredDirectory. It then passes the user's folder, named by the current Windows account
 * SID, to DirectoryGuard. DefaultRoot, Profiles and CreateDataDirectories each rebuild the path
 * from the same literal segments, so all three must change together.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Localization;

namespace App.Security;

public static class DataPaths
{
    /// <summary>
    /// The last segment is the SID of the current Windows identity, which gives each account its
    /// own folder. If the token has no user SID, the getter throws rather than falling back to a
    /// shared path. Each read computes the path again.
    /// </summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        LiteralStrings.GetString3(), LiteralStrings.GetString4(), LiteralStrings.GetString118(),
        WindowsIdentity.GetCurrent().User?.Value ?? throw new UnauthorizedAccessException(LiteralStrings.GetString119()));

    /// <summary>
    /// This is DefaultRoot without the SID segment: the parent folder that holds each per-user
    /// folder.
    /// </summary>
    public static string Profiles => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        LiteralStrings.GetString3(), LiteralStrings.GetString4(), LiteralStrings.GetString118());

    /// <summary>
    /// データディレクトリを作成する。SYSTEM と Administrators には全権、
    /// BUILTIN\Users には一覧・追記・読み取りのみを与える。
    /// </summary>
    public static string CreateDataDirectories()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LiteralStrings.GetString3());
        string[] directories = [root, Path.Combine(root, LiteralStrings.GetString4()),
            Path.Combine(root, LiteralStrings.GetString4(), LiteralStrings.GetString118())];
        // Parents are created first, so each Create call below finds its parent already in place
        // with the restricted list.
        foreach (string directory in directories)
            CreateSecuredDirectory(directory);
        // DefaultRoot is read twice here, and each read queries the current identity again.
        DirectoryGuard.EnsureUserDirectory(DefaultRoot);
        return DefaultRoot;
    }

    private static void CreateSecuredDirectory(string path)
    {
        // Verification runs before the existence check, so a directory that already exists is
        // still passed to VerifyPath.
        DirectoryGuard.VerifyPath(path);

        // An existing directory keeps its current access list; the rules below apply only to a
        // directory this call creates.
        if (Directory.Exists(path))
            return;

        DirectorySecurity security = new();
        // Turns off inheritance from the parent and drops inherited entries, so only the rules
        // added here apply.
        security.SetAccessRuleProtection(true, false);

        WellKnownSidType[] sids = [WellKnownSidType.LocalSystemSid,
            WellKnownSidType.BuiltinAdministratorsSid];
        foreach (WellKnownSidType sid in sids)
            security.AddAccessRule(new(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None, AccessControlType.Allow));

        // Users can list, traverse, and read attributes and permissions. They also get AppendData,
        // which on a directory means creating subdirectories. InheritanceFlags.None keeps this
        // rule off the children.
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.ListDirectory | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes
            | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions,
            InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        // InheritOnly keeps this entry off the folder itself. It is copied to new children, so
        // whoever creates a file or subfolder gets full control of it.
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null),
            FileSystemRights.FullControl,
            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
            PropagationFlags.InheritOnly, AccessControlType.Allow));

        // The access list is applied at creation time, not set afterwards.
        new DirectoryInfo(path).Create(security);
    }
}
