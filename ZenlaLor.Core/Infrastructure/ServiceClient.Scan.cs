using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using App.Security;
using App.Storage;
using App.Text;
using AppData;
using ZenlaLor.Core;
using ZenlaLor.Scanning;

namespace ZenlaLor.Infrastructure;

/// <summary>
/// The scan side of the engine host: ScanQueue's engine. Each scan reads the database installed in
/// the request's data root, so a package imported between two scans is the one the next scan uses.
/// </summary>
public sealed partial class ServiceClient : IScanEngine
{
    /// <summary>Findings listed in a summary; past this they are only counted in OmittedDetails.</summary>
    private const int MaxFindings = 1000;

    /// <summary>
    /// Earlier results by full path. An entry serves while the file's length and write time and the
    /// database (its package hash and the heuristic level) are the same.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Length, DateTime Written, string Database, Finding[] Findings)> scanCache = new();

    public Task<ScanSummary> ScanAsync(ScanRequest request, Action<WorkerMessage> progress, CancellationToken cancellation) =>
        Task.Run(() => Scan(request, progress, cancellation));

    private ScanSummary Scan(ScanRequest request, Action<WorkerMessage> progress, CancellationToken token)
    {
        DateTimeOffset started = DateTimeOffset.Now;
        Stopwatch clock = Stopwatch.StartNew();
        EngineInfo info = new(0, 0, 0, 0, 0);
        List<Finding> findings = [];
        long examined = 0, detected = 0, skipped = 0, observations = 0, omitted = 0, hits = 0, misses = 0;
        bool cancelled = false;
        string? error = null;
        try
        {
            NativeEngine engine = new(request.DataRoot ?? DataPaths.DefaultRoot);
            info = engine.Product.Engine;
            // A sequence of zero tells that no database is installed; the heuristics still run.
            progress(new WorkerMessage(nameof(WorkerMessage.Engine), info, Error: engine.Product.Reason));
            Dictionary<string, string> hashes = new(engine.Database?.Hashes ?? [], StringComparer.OrdinalIgnoreCase);
            var patterns = (engine.Database?.Patterns ?? []).Select(p => (Threat: p.Key, Bytes: Convert.FromHexString(p.Value))).ToList();
            string database = engine.Product.PackageHash + request.HeuristicLevel;
            HashSet<string>? filter = ExtensionFilter.BuildFilter(request.HeuristicLevel, engine.Product.Extensions);

            // A named file and the system's inventory are scanned as named; a folder's files pass the filter.
            IEnumerable<string> files = request.Mode == StringKeys.gs() ? SystemInventory.Read(Add, token)
                : File.Exists(request.Path) ? [request.Path]
                : Directory.EnumerateFiles(request.Path, "*", new EnumerationOptions
                {
                    RecurseSubdirectories = true, MaxRecursionDepth = request.Depth, IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint
                }).Where(file => ExtensionFilter.IsFiltered(filter, file));
            foreach (string file in files)
            {
                token.ThrowIfCancellationRequested();
                progress(new WorkerMessage(nameof(WorkerMessage.Progress), Progress: new(examined, detected, skipped, file)));
                Finding[] found;
                try
                {
                    FileInfo about = new(file);
                    if (request.CacheEnabled && scanCache.TryGetValue(about.FullName, out var seen) && seen.Length == about.Length
                        && seen.Written == about.LastWriteTimeUtc && seen.Database == database)
                    {
                        hits++;
                        found = seen.Findings;
                    }
                    else
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        found = Check(file, bytes, about.Attributes).ToArray();
                        if (request.CacheEnabled)
                        {
                            misses++;
                            scanCache[about.FullName] = (bytes.LongLength, about.LastWriteTimeUtc, database, found);
                        }
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    skipped++;
                    continue;
                }

                examined++;
                foreach (Finding finding in found)
                    Add(finding);
            }

            IEnumerable<Finding> Check(string file, byte[] bytes, FileAttributes attributes)
            {
                string hash = Convert.ToHexString(SHA256.HashData(bytes));
                string? threat = hashes.GetValueOrDefault(hash) ?? patterns.FirstOrDefault(p => bytes.AsSpan().IndexOf(p.Bytes) >= 0).Threat;
                if (threat is not null) yield return new Finding(file, StringKeys.ap(), threat, hash, 100);
                // FileScanner's kinds and the view model's are one value under two names: joined here.
                foreach (Finding finding in FileScanner.ScanFile(file, bytes, request.HeuristicLevel >= 3, request.HeuristicLevel, attributes))
                    yield return finding with
                    {
                        Kind = finding.Kind == StringPool.GetString270() ? StringKeys.ap() : finding.Kind == StringPool.GetString269() ? StringKeys.aq() : finding.Kind,
                        Sha256 = hash
                    };
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            cancelled = true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }

        return new ScanSummary(Guid.NewGuid().ToString(), request.Path, request.Origin, started, clock.Elapsed.TotalSeconds,
            examined, detected, skipped, cancelled, error, info, findings, omitted, observations, hits, misses);

        // Every finding counts, as a detection or an observation; the list keeps the first ones.
        void Add(Finding finding)
        {
            if (finding.Kind == StringKeys.ap() || finding.Kind == StringKeys.aq()) detected++;
            else observations++;
            if (findings.Count >= MaxFindings)
            {
                omitted++;
                return;
            }

            findings.Add(finding);
            progress(new WorkerMessage(nameof(WorkerMessage.Finding), Finding: finding));
        }
    }
}
