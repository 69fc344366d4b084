/*
 * Immutable record describing one quarantined file and its recorded hash.
 */
namespace ZenlaLor.Core;

public sealed record QuarantineEntry(string Id, string OriginalPath, string Threat, string Sha256, long Length, DateTimeOffset Created);
