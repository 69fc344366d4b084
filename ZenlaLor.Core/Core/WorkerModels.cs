/*
 * Immutable records that carry a scan's summary, transfer progress, proxy settings and messages
 * holding optional engine, progress, finding, summary, error, result or transfer data.
 */
using App.Text;

namespace ZenlaLor.Core;

public sealed record ScanSummary(
    string Id,
    string Path,
    string Origin,
    DateTimeOffset Started,
    double Seconds,
    long Examined,
    long Detected,
    long Skipped,
    bool Cancelled,
    string? Error,
    EngineInfo Engine,
    List<Finding> Findings,
    long OmittedDetails,
    long Observations = 0,
    long CacheHits = 0,
    long CacheMisses = 0)
{
    /// <summary>
    /// The first matching condition wins, in order: error, cancellation, skipped items, detections,
    /// observations. For example, Error null, Cancelled false, Skipped 0 and Detected 3 yields the
    /// fourth string even if Observations is nonzero.
    /// </summary>
    public string Outcome =>
        Error is not null ? StringPool.GetString33() :
        Cancelled ? StringPool.GetString32() :
        Skipped > 0 ? StringPool.GetString31() :
        Detected > 0 ? StringPool.GetString30() :
        Observations > 0 ? StringPool.GetString29() : StringPool.GetString28();
}

public sealed record TransferProgress(long Received, long Total);

public sealed record ProxyOptions(
    string Host,
    int Port,
    string? User = null,
    string? Password = null);

/// <summary>
/// Only Type is required; every payload defaults to null, so a message can carry any mix of them.
/// </summary>
public sealed record WorkerMessage(
    string Type,
    EngineInfo? Engine = null,
    ScanProgress? Progress = null,
    Finding? Finding = null,
    ScanSummary? Summary = null,
    string? Error = null,
    System.Text.Json.JsonElement? Result = null,
    TransferProgress? Transfer = null);
