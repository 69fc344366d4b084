using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Security;
using AppData;
using ZenlaLor.Core;
using ZenlaLor.Scanning;

namespace App.Storage;

/// <summary>
/// The engine database as the package in the data root holds it: a PackageCrypto package whose
/// body is this record as JSON. Hashes maps a SHA-256 (hex) to the threat's name, Patterns maps a
/// threat's name to the bytes (hex) that identify it.
/// </summary>
public sealed record EngineDatabase(ulong Sequence, long Issued, long Expires,
    Dictionary<string, string> Hashes, Dictionary<string, string> Patterns, string[]? Extensions)
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The database in a package's bytes; null for anything that is not a readable package.</summary>
    public static EngineDatabase? Read(byte[] package)
    {
        // A pro package's locked runs need the server key, which no licence here hands on.
        if (package.Length <= PackageCrypto.HeaderLength || !PackageCrypto.IsPackageHeader(package) || PackageCrypto.IsProPackageHeader(package))
            return null;
        byte[] body = package[PackageCrypto.HeaderLength..];
        byte[] key = PackageCrypto.DeriveMasterKey(package.AsSpan(8, 8));
        PackageCrypto.XorKeystream(key, package.AsSpan(8, 8), body, 0);
        CryptographicOperations.ZeroMemory(key);
        try { return JsonSerializer.Deserialize<EngineDatabase>(body, Json) is { Hashes: not null, Patterns: not null } database ? database : null; }
        catch (JsonException) { return null; }
    }
}

/// <summary>The project's own engine state: the installed database and what the product reports of it.</summary>
public sealed partial class NativeEngine
{
    public NativeEngine(string root)
    {
        Root = root;
        Reload();
    }

    public string Root { get; }

    /// <summary>The installed package; a drive carries it under the same name.</summary>
    public string PackagePath => Path.Combine(Root, StringKeys.br());

    public EngineDatabase? Database { get; private set; }

    public ProductStatus Product { get; private set; } = null!;

    /// <summary>Reads the installed package again, after an install or at start.</summary>
    public void Reload()
    {
        byte[]? package = File.Exists(PackagePath) ? File.ReadAllBytes(PackagePath) : null;
        Database = package is null ? null : EngineDatabase.Read(package);
        var engine = Database is { } db
            ? new EngineInfo(db.Sequence, (uint)db.Hashes.Count, (uint)db.Patterns.Count, db.Issued, db.Expires)
            : new EngineInfo(0, 0, 0, 0, 0);
        Product = WithLicence(new ProductStatus(engine, false, 0, Device,
            package is null ? string.Empty : Convert.ToHexString(SHA256.HashData(package)),
            package is not null && Database is null ? FailureCodes.Damaged : null,
            Extensions: Database?.Extensions));
    }

    /// <summary>This machine as the licence server knows it.</summary>
    public static string Device { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..32];

    /// <summary>The product's state as JSON, whatever the query: the engine keeps no other state to report.</summary>
    public string QueryJson(string query, string key, string value) => JsonSerializer.Serialize(Product, EngineDatabase.Json);
}
