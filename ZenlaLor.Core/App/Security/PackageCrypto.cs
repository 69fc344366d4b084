using System.Buffers.Binary;
using System.Security.Cryptography;

namespace App.Security;

/// <summary>
/// Package encryption: the body is XORed with an AES-CTR keystream keyed from the package IV,
/// so the ciphertext keeps the file's exact size.
/// </summary>
public static class PackageCrypto
{
    public const int HeaderLength = 16;                  // magic(8) + IV(8) per encrypted file
    private static ReadOnlySpan<byte> Magic => "USBAVPK1"u8;
    private static ReadOnlySpan<byte> MagicPro => "USBAVPK2"u8;

    private static readonly byte[] KeyTableA = new byte[32];   // placeholder key table
    private static readonly byte[] KeyTableB = new byte[32];   // placeholder key table

    /// <summary>True when the data starts with either package header.</summary>
    public static bool IsPackageHeader(ReadOnlySpan<byte> data) =>
        data.Length >= 8 && (data[..8].SequenceEqual(Magic) || data[..8].SequenceEqual(MagicPro));

    public static bool IsProPackageHeader(ReadOnlySpan<byte> data) => data.Length >= 8 && data[..8].SequenceEqual(MagicPro);

    public static byte[] DeriveSubkey(ReadOnlySpan<byte> serverKey, ReadOnlySpan<byte> iv)
    {
        // The 41-byte input is serverKey(32) + IV(8) + a domain byte 2, so subkeys differ from the
        // master key (no suffix) and the wrapping key (suffix 3).
        Span<byte> input = stackalloc byte[41];
        // The length check comes after stackalloc but before any copy, so a wrong-sized key never
        // reaches the buffer.
        if (serverKey.Length != 32) throw new ArgumentException(LiteralStrings.Ce());
        serverKey.CopyTo(input);
        iv[0..8].CopyTo(input[32..]);
        input[40] = 2;
        byte[] hash = SHA256.HashData(input);
        // Key material in the stack buffer is wiped before returning; the returned hash is the
        // caller's to wipe.
        CryptographicOperations.ZeroMemory(input);
        return hash;
    }

    public static byte[] DeriveMasterKey(ReadOnlySpan<byte> iv)
    {
        Span<byte> input = stackalloc byte[40];
        // Mixes table A forward with table B reversed and a per-index constant, so neither table
        // alone gives the key input.
        for (int i = 0; i < 32; i++) input[i] = (byte)(KeyTableA[i] ^ KeyTableB[31 - i] ^ (i * 29 + 7));
        // Only the first 8 IV bytes are used; a shorter span throws.
        iv[0..8].CopyTo(input[32..]);
        byte[] hash = SHA256.HashData(input);
        CryptographicOperations.ZeroMemory(input);
        return hash;
    }

    /// <summary>AES-CTR XORs a byte run starting at absolute data position <paramref name="streamOffset"/>.</summary>
    public static void XorKeystream(byte[] key, ReadOnlySpan<byte> iv, Span<byte> data, long streamOffset)
    {
        if (data.Length == 0) return;
        // Offset 37 gives start block 2 and position 5 inside it, so a run can be decrypted on its
        // own without processing the bytes before it.
        long startBlock = streamOffset / 16;
        int startInBlock = (int)(streamOffset % 16);
        // Rounds up to cover the partial first block; offset 5 with 20 bytes needs (5+20+15)/16 =
        // 2 blocks.
        int blocks = (startInBlock + data.Length + 15) / 16;
        var counters = new byte[blocks * 16];
        for (int i = 0; i < blocks; i++)
        {
            iv[0..8].CopyTo(counters.AsSpan(i * 16));
            // Each counter block is IV(8) followed by the big-endian block index, so the keystream
            // at a given absolute position is the same however the data is split.
            BinaryPrimitives.WriteInt64BigEndian(counters.AsSpan(i * 16 + 8), startBlock + i);
        }
        using var aes = Aes.Create();
        aes.Key = key;
        var keystream = new byte[counters.Length];
        // ECB over the counter blocks produces the CTR keystream; no padding, as counters are
        // whole blocks.
        aes.EncryptEcb(counters, keystream, PaddingMode.None);
        // Skips the first startInBlock keystream bytes so byte i lines up with absolute position
        // streamOffset + i.
        for (int i = 0; i < data.Length; i++) data[i] ^= keystream[startInBlock + i];
    }

    private static ReadOnlySpan<byte> MagicKey => "USBAVKY1"u8;   // wrapped key entry

    private static byte[] DeriveWrappingKey(ReadOnlySpan<byte> iv)
    {
        byte[] masterKey = DeriveMasterKey(iv);
        Span<byte> input = stackalloc byte[33];
        masterKey.CopyTo(input);
        // Domain byte 3 separates the wrapping key from the master key it is hashed from.
        input[32] = 3;
        byte[] hash = SHA256.HashData(input);
        CryptographicOperations.ZeroMemory(input);
        CryptographicOperations.ZeroMemory(masterKey);
        return hash;
    }

    /// <summary>Wraps a 32-byte key into a 48-byte entry: magic(8) + IV(8) + encrypted key(32).</summary>
    public static byte[] WrapKey(ReadOnlySpan<byte> key)
    {
        if (key.Length != 32) throw new ArgumentException(LiteralStrings.Ce());
        byte[] entry = new byte[48];
        MagicKey.CopyTo(entry);
        // A fresh random IV per entry gives each wrapped key its own wrapping key and keystream.
        RandomNumberGenerator.Fill(entry.AsSpan(8, 8));
        key.CopyTo(entry.AsSpan(HeaderLength));
        byte[] wrappingKey = DeriveWrappingKey(entry.AsSpan(8, 8));
        // Encrypts in place over the key bytes only; the magic and IV stay in clear for
        // unwrapping.
        XorKeystream(wrappingKey, entry.AsSpan(8, 8), entry.AsSpan(HeaderLength), 0);
        CryptographicOperations.ZeroMemory(wrappingKey);
        return entry;
    }

    /// <summary>Unwraps a key entry; null if the data is not a wrapped key entry.</summary>
    public static byte[] UnwrapKey(ReadOnlySpan<byte> entry)
    {
        // Any length other than 48 or a wrong magic yields null rather than an exception.
        if (entry.Length != 48 || !entry[..8].SequenceEqual(MagicKey)) return null;
        byte[] key = entry[HeaderLength..].ToArray();
        byte[] wrappingKey = DeriveWrappingKey(entry[8..16]);
        // CTR XOR is its own inverse, so the same call that wrapped the key unwraps it.
        XorKeystream(wrappingKey, entry[8..16], key, 0);
        CryptographicOperations.ZeroMemory(wrappingKey);
        return key;
    }

    /// <summary>Encrypts a package; with a server key the given runs are additionally encrypted under its subkey.</summary>
    public static byte[] EncryptPackage(byte[] data, byte[] serverKey = null, System.Collections.Generic.IEnumerable<(long Off, int Len)> locked = null)
    {
        byte[] package = new byte[HeaderLength + data.Length];
        (serverKey is null ? Magic : MagicPro).CopyTo(package);
        RandomNumberGenerator.Fill(package.AsSpan(8, 8));
        data.CopyTo(package, HeaderLength);
        var iv = package.AsSpan(8, 8);
        if (serverKey is not null)
        {
            byte[] key = DeriveSubkey(serverKey, iv);
            // Locked runs use offsets relative to the plaintext body; a run past the end throws.
            foreach (var (off, len) in locked ?? [])
                XorKeystream(key, iv, package.AsSpan(HeaderLength + (int)off, len), off);
            CryptographicOperations.ZeroMemory(key);
        }
        // The master layer is applied last over the whole body, so decryption removes it first and
        // then the subkey layer on the locked runs.
        XorKeystream(DeriveMasterKey(iv), iv, package.AsSpan(HeaderLength), 0);
        return package;    // [8 magic][8 iv][ciphertext…]
    }
}
