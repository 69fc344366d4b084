using System.Security.Cryptography;
using System.Text.Json;

namespace App.Security;

public static partial class UpdateClient
{
    /// <summary>Manifests are small; the staged marker has the same cap.</summary>
    private const int MaxManifestBytes = 16384;

    /// <summary>
    /// Reads the signed manifest from <see cref="Endpoint"/>. Available when it verifies and names
    /// a version newer than <paramref name="current"/>; the third element is the envelope as
    /// received, which UpdateManager stages as the marker.
    /// </summary>
    public static async Task<(bool Available, UpdateInfo? Release, byte[] Signed)> FetchManifestAsync(HttpClient http, Version current, CancellationToken token)
    {
        using var response = await http.GetAsync(Endpoint, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaxManifestBytes) throw new InvalidDataException();
        byte[] signed = await response.Content.ReadAsByteArrayAsync(token);
        if (signed.Length > MaxManifestBytes) throw new InvalidDataException();
        UpdateInfo? release = Deserialize(signed) ?? throw new InvalidDataException();
        return (release.Version > current, release, signed);
    }

    /// <summary>The envelope's release when its signature verifies with the project's key; null otherwise.</summary>
    public static UpdateInfo? Deserialize(byte[] data)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyConstants.Public), out _);
        return Deserialize(data, key);
    }

    internal static UpdateInfo? Deserialize(byte[] data, ECDsa key)
    {
        try
        {
            using var envelope = JsonDocument.Parse(data);
            byte[] payload = Convert.FromBase64String(envelope.RootElement.GetProperty(LiteralStrings.S()).GetString()!);
            byte[] signature = Convert.FromBase64String(envelope.RootElement.GetProperty(LiteralStrings.s()).GetString()!);
            if (!key.VerifyData(WithDomain(payload), signature, HashAlgorithmName.SHA256)) return null;
            using var document = JsonDocument.Parse(payload);
            JsonElement root = document.RootElement;
            if (root.GetProperty(LiteralStrings.O()).GetString() != LiteralStrings.o()) return null;
            bool hasFile = root.TryGetProperty(LiteralStrings.q(), out JsonElement file);
            return new UpdateInfo(Version.Parse(root.GetProperty(LiteralStrings.P()).GetString()!), root.GetProperty(LiteralStrings.p()).GetString()!,
                hasFile ? file.GetString() : null,
                hasFile ? root.GetProperty(LiteralStrings.R()).GetString() : null,
                hasFile ? root.GetProperty(LiteralStrings.r()).GetInt64() : 0);
        }
        catch (Exception error) when (error is JsonException or FormatException or KeyNotFoundException or InvalidOperationException
            or ArgumentException or OverflowException or CryptographicException)
        {
            return null;
        }
    }
}
