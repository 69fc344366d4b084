using System.Security.Cryptography;

namespace App.Storage;

/// <summary>The licence files in the user's data folder: DPAPI under the user's account.</summary>
internal static class ProtectedFile
{
    /// <summary>Clears read-only, hidden and system flags so the file can be deleted.</summary>
    public static void PrepareForDelete(string path) => File.SetAttributes(path, FileAttributes.Normal);

    public static byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    /// <summary>Throws CryptographicException when the data was not protected for this user.</summary>
    public static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    /// <summary>Writes beside the target and moves the copy over it.</summary>
    public static void WriteAtomic(string path, byte[] data) => App.Security.PathAcl.WriteAtomic(path, data);
}

/// <summary>The licence blob installed beside the program: DPAPI under the machine's key.</summary>
internal static class BlobProtector
{
    /// <summary>Null when the blob was not protected on this machine.</summary>
    public static byte[]? Unprotect(byte[] data)
    {
        try { return ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine); }
        catch (CryptographicException) { return null; }
    }
}
