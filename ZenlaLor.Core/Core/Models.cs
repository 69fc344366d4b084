/*
 * Immutable records carry a service request in and a product status back out; the optional
 * parameters default to null, zero or false, so a caller sets only what it needs.
 */
namespace ZenlaLor.Core;

public sealed record ServiceRequest(string Operation, string DataRoot, string? Code = null, string? Email = null, string? File = null, ProxyOptions? Proxy = null);

public sealed record ProductStatus(EngineInfo Engine, bool Pro, long LicenseExpires, string Device, string PackageHash, string? Reason = null, long DownloadedBytes = 0, bool Changed = false, string? Account = null, string? Release = null, string? CharacterKey = null, bool Local = false, string[]? Extensions = null, bool Expired = false);
