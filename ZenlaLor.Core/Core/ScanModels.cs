namespace ZenlaLor.Core;

/// <summary>Loaded engine database identity (sequence and counts).</summary>
public sealed record EngineInfo(ulong Sequence, uint Hashes, uint Patterns, long Issued, long Expires);

/// <summary>A request to scan a path.</summary>
public sealed record ScanRequest(string Path, string Origin = "Manual", string? VolumeIdentity = null, string Mode = "Path", string? DataRoot = null, int HeuristicLevel = 2, bool CacheEnabled = true, int Depth = 128, bool Background = false);

/// <summary>One reported finding.</summary>
public sealed record Finding(string Path, string Kind, string Detail, string? Sha256 = null, int Score = 0, string? Action = null);

/// <summary>Progress within a running scan.</summary>
public sealed record ScanProgress(long Examined, long Detected, long Skipped, string Current);
