/*
 * Builds and checks a signed manifest of SHA-256 hashes for the files under an install root.
 * BuildSignedManifest hashes every file in ordinal case-insensitive path order and serializes the
 * list with a version and UTC timestamp. It signs that JSON with the given ECDSA key and frames it
 * as magic, length, JSON, signature. VerifyIntegrityFiltered reads that frame back and checks the
 * signature against a public key from LiteralStrings.T() before trusting the JSON, then rehashes
 * the entries its filter selects. A broken or missing manifest is reported by the manifest's name;
 * a bad file is reported by its manifest path.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace App.Security;

/// <summary>
/// Signed hash manifest of an install folder: magic(8) + JSON length(4) + JSON + ECDSA signature.
/// </summary>
public static class IntegrityChecker
{
    public const string ManifestPath = "Data\\integrity.sig";
    /// <summary>
    /// The 4 MiB cap is checked on the file length before the whole manifest is read into memory.
    /// </summary>
    private const int MaxManifestBytes = 4194304;
    private static ReadOnlySpan<byte> Magic => "USBAVIN1"u8;

    public static bool IsManifestFileName(string path) =>
        path.Equals(LiteralStrings.CF(), StringComparison.OrdinalIgnoreCase);

    public static bool IsScanTarget(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        bool matches = extension == LiteralStrings.v() || extension == LiteralStrings.Cf();
        // A path counts only when its lower-cased extension matches one of the two listed values
        // and it is not under the skipped root.
        return matches && !IsUnderSkippedRoot(path);
    }

    public static bool IsUnderSkippedRoot(string path) =>
        path.Replace('/', '\\').StartsWith(LiteralStrings.CG(), StringComparison.OrdinalIgnoreCase);

    public static byte[] BuildSignedManifest(string root, string version, ECDsa signer)
    {
        root = Path.GetFullPath(root);
        // Paths are stored relative to root, and the manifest file itself is left out. The sort
        // fixes the entry order before the JSON is signed.
        List<Entry> files = Directory.EnumerateFiles(root, LiteralStrings.Cg(), SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(root, file))
            .Where(file => !IsManifestFileName(file))
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .Select(file => new Entry(file, HashFile(Path.Combine(root, file)), IsScanTarget(file)))
            .ToList();
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new Manifest(version, DateTimeOffset.UtcNow, files));
        byte[] signature = signer.SignData(json, HashAlgorithmName.SHA256);
        using var stream = new MemoryStream();
        stream.Write(Magic);
        // BitConverter writes in machine byte order, matching BitConverter.ToInt32 on the reading
        // side. Example: with 500 JSON bytes, the signature starts at byte 512.
        stream.Write(BitConverter.GetBytes(json.Length));
        stream.Write(json);
        stream.Write(signature);
        return stream.ToArray();
    }

    public static string ExtractPackageId(string path)
    {
        string[] parts = path.Split('\\', '/');
        if (parts.Length < 3 || !parts[0].Equals(LiteralStrings.CH(), StringComparison.OrdinalIgnoreCase) || !parts[1].Equals(LiteralStrings.Ch(), StringComparison.OrdinalIgnoreCase))
            return null;
        // With four or more segments, the third segment, lower-cased, is the id. With exactly
        // three, the third must carry the expected extension, and its name without that extension
        // is returned.
        if (parts.Length > 3) return parts[2].ToLowerInvariant();
        if (!Path.GetExtension(parts[2]).Equals(LiteralStrings.CI(), StringComparison.OrdinalIgnoreCase)) return null;
        return Path.GetFileNameWithoutExtension(parts[2]).ToLowerInvariant();
    }

    /// <summary>Verifies critical files, or all files when <paramref name="everything"/> is set.
    /// Returns null when all match, otherwise the path of the first file that failed.</summary>
    public static string VerifyIntegrity(string root, bool everything, CancellationToken ct = default) =>
        VerifyIntegrityFiltered(root, entry => everything || entry.Critical, ct);

    public static string VerifyIntegrityFiltered(string root, Func<Entry, bool> filter, CancellationToken ct = default)
    {
        try
        {
            root = Path.GetFullPath(root);
            string manifestFile = Path.Combine(root, LiteralStrings.CF());
            if (!File.Exists(manifestFile) || new FileInfo(manifestFile).Length > MaxManifestBytes)
                return LiteralStrings.CF();
            byte[] data = File.ReadAllBytes(manifestFile);
            // The 12 bytes are 8 of magic plus 4 of JSON length.
            if (data.Length < 12 || !data.AsSpan(0, 8).SequenceEqual(Magic))
                return LiteralStrings.CF();
            int jsonLength = BitConverter.ToInt32(data, 8);
            // At least one signature byte must follow the JSON. 12L keeps the sum from overflowing
            // int for a huge length.
            if (jsonLength <= 0 || 12L + jsonLength >= data.Length)
                return LiteralStrings.CF();
            ReadOnlySpan<byte> json = data.AsSpan(12, jsonLength);
            ReadOnlySpan<byte> signature = data.AsSpan(12 + jsonLength);
            if (LiteralStrings.T().Length == 0)
                return LiteralStrings.CF();
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(LiteralStrings.T()), out _);
            if (!ecdsa.VerifyData(json, signature, HashAlgorithmName.SHA256))
                return LiteralStrings.CF();
            Manifest manifest = JsonSerializer.Deserialize<Manifest>(json);
            if (manifest is null || manifest.Files.Count == 0)
                return LiteralStrings.CF();
            foreach (Entry entry in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                // This runs for every entry, including ones the filter skips, so one bad path
                // fails the whole check.
                if (Path.IsPathRooted(entry.Path) || entry.Path.Split('\\', '/').Contains(LiteralStrings.Ci()))
                    return LiteralStrings.CF();
                if (filter(entry))
                {
                    string fullPath = Path.Combine(root, entry.Path);
                    // A missing file and a hash mismatch both return the entry path, and the first
                    // one stops the loop.
                    if (!File.Exists(fullPath) || !HashFile(fullPath).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                        return entry.Path;
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException)
        {
            // Only the listed exception types map to the manifest name; cancellation from
            // ThrowIfCancellationRequested propagates to the caller.
            return LiteralStrings.CF();
        }
    }

    private static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        // ToHexString gives upper-case hex, which is why the comparison ignores case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public sealed record Entry(string Path, string Sha256, bool Critical);

    private sealed record Manifest(string Version, DateTimeOffset Created, List<Entry> Files);
}
