namespace App.Security;

/// <summary>Description of an available update: version, source URL, installer file name,
/// the installer's SHA-256 and its size in bytes.</summary>
public sealed record UpdateInfo(Version Version, string Url, string? File = null, string? Sha256 = null, long Size = 0) : IEquatable<UpdateInfo>;
