using System.Security.Cryptography;
using System.Text.Json;
using App.Localization;
using ZenlaLor.Core;

namespace App.Storage;

/// <summary>
/// The licence as the activation server answers it; LicenseClient stores the answer protected in
/// the data root beside the credentials.
/// </summary>
internal sealed record Licence(long Expires, string? Release, string? CharacterKey);

public sealed partial class NativeEngine
{
    /// <summary>
    /// The status with the stored licence: Pro while both licence files are there (and no local
    /// licence is installed), the credentials and the licence read, and the licence has not expired.
    /// </summary>
    private ProductStatus WithLicence(ProductStatus status)
    {
        bool local = LicenseClient.LoadCachedLicenseBlob() is not null;
        string? account = LicenseClient.ReadStoredEmail(Root);
        Licence? licence = account is not null && LicenseClient.HasLicenseFiles(Root, local) ? ReadLicence(Path.Combine(Root, StringTable.StringAt23())) : null;
        bool expired = licence is { Expires: > 0 } && licence.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return status with
        {
            Pro = licence is not null && !expired, LicenseExpires = licence?.Expires ?? 0, Account = account,
            Release = licence?.Release, CharacterKey = licence?.CharacterKey, Local = local, Expired = expired
        };
    }

    internal static Licence? ReadLicence(string path)
    {
        try { return JsonSerializer.Deserialize<Licence>(ProtectedFile.Unprotect(File.ReadAllBytes(path)), EngineDatabase.Json); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return null; }
    }
}
