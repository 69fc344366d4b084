using System.Security.Cryptography;

namespace ZenlaLor.Infrastructure;

/// <summary>Stored secrets (the proxy password): Windows DPAPI under the user's account.</summary>
public static class DataProtector
{
    public static byte[] Protect(byte[] clear) => ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser);

    /// <summary>Throws CryptographicException when the data was not protected for this user.</summary>
    public static byte[] Unprotect(byte[] protectedBytes) => ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
}
