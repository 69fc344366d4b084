using App.Storage;

namespace ZenlaLor.Infrastructure;

/// <summary>An engine package file and the sequence of the database it holds.</summary>
public sealed record UpdatePackage(string Path, ulong Sequence);

public static class UpdatePackageLoader
{
    /// <summary>Packages are read whole; larger files are not packages. The server download has the same cap.</summary>
    public const int MaxPackageBytes = 64 << 20;

    /// <summary>The package in the file; null for anything that is not a readable package.</summary>
    public static UpdatePackage? Load(string path)
    {
        try
        {
            if (new FileInfo(path).Length > MaxPackageBytes) return null;
            return EngineDatabase.Read(File.ReadAllBytes(path)) is { } database ? new UpdatePackage(path, database.Sequence) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
