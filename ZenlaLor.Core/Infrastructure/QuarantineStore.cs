using System.Security.Cryptography;
using System.Text.Json;
using App.Security;
using ZenlaLor.Core;

namespace ZenlaLor.Infrastructure;

/// <summary>
/// The quarantine under the data root: each file is kept as "id", its bytes inverted and without
/// its name or extension, so it cannot run from there, beside "id.json", its entry.
/// </summary>
public sealed class QuarantineStore(string root)
{
    private readonly string folder = Path.Combine(root, "Quarantine");

    private static byte[] Invert(byte[] bytes)
    {
        for (int index = 0; index < bytes.Length; index++) bytes[index] ^= 0xFF;
        return bytes;
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>Moves the finding's file in; the entry keeps the hash and length it had.</summary>
    public void Add(Finding finding)
    {
        byte[] bytes = File.ReadAllBytes(finding.Path);
        QuarantineEntry entry = new(Guid.NewGuid().ToString("N"), Path.GetFullPath(finding.Path), finding.Detail, Hash(bytes), bytes.LongLength, DateTimeOffset.Now);
        string data = Path.Combine(folder, entry.Id);
        Directory.CreateDirectory(folder);
        PathAcl.WriteAtomic(data, Invert(bytes));
        try
        {
            // A read-only file (as USB malware often is) could not be deleted otherwise.
            File.SetAttributes(finding.Path, FileAttributes.Normal);
            File.Delete(finding.Path);
        }
        catch
        {
            File.Delete(data);
            throw;
        }

        PathAcl.WriteAtomic(data + ".json", JsonSerializer.SerializeToUtf8Bytes(entry));
    }

    /// <summary>The entries, newest first.</summary>
    public IEnumerable<QuarantineEntry> Entries() => Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder, "*.json").Select(file => JsonSerializer.Deserialize<QuarantineEntry>(File.ReadAllBytes(file))!)
            .OrderByDescending(entry => entry.Created).ToList()
        : [];

    /// <summary>
    /// Restores to target (a folder keeps the original name; null is the original path), never over an
    /// existing file, and only the bytes the entry recorded.
    /// </summary>
    public void Restore(string id, string? target)
    {
        string data = Path.Combine(folder, Path.GetFileName(id));
        QuarantineEntry entry = JsonSerializer.Deserialize<QuarantineEntry>(File.ReadAllBytes(data + ".json"))!;
        byte[] bytes = Invert(File.ReadAllBytes(data));
        if (bytes.LongLength != entry.Length || Hash(bytes) != entry.Sha256) throw new InvalidDataException();
        string path = Path.GetFullPath(target is null ? entry.OriginalPath
            : Directory.Exists(target) ? Path.Combine(target, Path.GetFileName(entry.OriginalPath)) : target);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write)) stream.Write(bytes);
        Delete(id);
    }

    public void Delete(string id)
    {
        string data = Path.Combine(folder, Path.GetFileName(id));
        File.Delete(data);
        File.Delete(data + ".json");
    }
}
