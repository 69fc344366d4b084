using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Security;
using App.Storage;
using AppData;
using ZenlaLor.Core;
using ZenlaLor.Infrastructure;

namespace ZenlaLor.Tests;

public class EngineTests
{
    /// <summary>
    /// These bytes are hashed into the test database, so writing them anywhere makes a file a hash
    /// match.
    /// </summary>
    private static readonly byte[] Bad = "known bad bytes"u8.ToArray();

    /// <summary>
    /// Lowercase hex, the same form as the database key Install writes and the form the quarantine
    /// check compares against.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Installs a database that knows Bad by hash and "WORM-MARK" by pattern, for .exe and .txt files.</summary>
    private static void Install(string root)
    {
        // One hash and one pattern give the 1, 1 in the expected EngineInfo(7, 1, 1, 100, 200).
        // The pattern is stored as the hex of the ASCII text.
        var db = new EngineDatabase(7, 100, 200, new() { [Sha(Bad)] = "Test.Bad" },
            new() { ["Test.Worm"] = Convert.ToHexString(Encoding.ASCII.GetBytes("WORM-MARK")) }, ["exe", "txt"]);
        File.WriteAllBytes(new NativeEngine(root).PackagePath, PackageCrypto.EncryptPackage(JsonSerializer.SerializeToUtf8Bytes(db, EngineDatabase.Json)));
    }

    private static BlockingCollection<ScanSummary> Completions(ScanQueue queue)
    {
        var done = new BlockingCollection<ScanSummary>();
        // Subscribe before anything is enqueued so that no completion is missed.
        queue.Completed += done.Add;
        return done;
    }

    /// <summary>
    /// A hung worker fails the test after 30 seconds instead of blocking it forever.
    /// </summary>
    private static ScanSummary Next(BlockingCollection<ScanSummary> done) =>
        done.TryTake(out ScanSummary? summary, TimeSpan.FromSeconds(30)) ? summary : throw new TimeoutException();

    [Fact]
    public async Task FolderScanFindsKnownBadFilesOnlyAndServesTheSecondScanFromTheCache()
    {
        using var root = new TempFolder();
        using var target = new TempFolder();
        Install(root.Path);
        File.WriteAllBytes(target.File("bad.exe"), Bad);
        File.WriteAllText(target.File("clean.txt"), "clean");
        // .jpg is outside the database's extension list, so these bad bytes are never examined.
        File.WriteAllBytes(target.File("bad.jpg"), Bad);
        Directory.CreateDirectory(target.File("sub/deeper"));
        File.WriteAllText(target.File("sub/worm.txt"), "a WORM-MARK here");
        File.WriteAllBytes(target.File("sub/deeper/bad.exe"), Bad);
        await using var queue = new ScanQueue(new ServiceClient(), _ => true);
        var done = Completions(queue);
        List<WorkerMessage> messages = [];
        queue.Message += message => { lock (messages) messages.Add(message); };
        // Depth 1 lets the walk enter sub but not sub/deeper. Examined is therefore 3: bad.exe,
        // clean.txt and sub/worm.txt.
        var request = new ScanRequest(target.Path, DataRoot: root.Path, Depth: 1);

        Assert.True(queue.TryEnqueue(request));
        ScanSummary first = Next(done);
        Assert.True(queue.TryEnqueue(request));
        ScanSummary second = Next(done);

        Assert.Equal(new EngineInfo(7, 1, 1, 100, 200), first.Engine);
        Assert.Equal((3L, 2L, 0L, 0L, 0L, 3L), (first.Examined, first.Detected, first.Skipped, first.Observations, first.CacheHits, first.CacheMisses));
        Assert.Equal([("Test.Bad", target.File("bad.exe")), ("Test.Worm", target.File("sub/worm.txt"))],
            first.Findings.Select(finding => (finding.Detail, finding.Path)).Order());
        Assert.All(first.Findings, finding => Assert.Equal(StringKeys.ap(), finding.Kind));
        // Unchanged files are answered from the cache: 3 hits and no misses.
        Assert.Equal((3L, 2L, 3L, 0L), (second.Examined, second.Detected, second.CacheHits, second.CacheMisses));
        // Two findings per scan over two scans gives four finding messages.
        lock (messages) Assert.Equal(4, messages.Count(message => message.Finding is not null));
    }

    [Fact]
    public async Task CancellingTheRunningScanEndsInACancelledSummary()
    {
        using var root = new TempFolder();
        using var target = new TempFolder();
        Install(root.Path);
        for (int index = 0; index < 5; index++) File.WriteAllText(target.File(index + ".txt"), "x");
        await using var queue = new ScanQueue(new ServiceClient(), _ => true);
        var done = Completions(queue);
        // Cancelling on the first progress message stops the walk after one of the five files.
        queue.Message += message => { if (message.Progress is not null) queue.CancelCurrent(); };

        Assert.True(queue.TryEnqueue(new ScanRequest(target.Path, DataRoot: root.Path)));
        ScanSummary summary = Next(done);

        Assert.True(summary.Cancelled);
        Assert.Null(summary.Error);
        Assert.Equal(1, summary.Examined);
    }

    [Fact]
    public async Task SystemScanReportsEachSourceItCannotReadAsAnInventoryFinding()
    {
        using var root = new TempFolder();
        await using var queue = new ScanQueue(new ServiceClient(), _ => true);
        var done = Completions(queue);

        // Here no Windows source can be read, so each one is reported.
        Assert.True(queue.TryEnqueue(new ScanRequest(root.Path, StringKeys.y(), null, StringKeys.gs(), root.Path)));
        ScanSummary summary = Next(done);

        Assert.NotEmpty(summary.Findings);
        Assert.All(summary.Findings, finding => Assert.Equal(("system-inventory", true),
            (finding.Kind, finding.Detail.StartsWith(AnalysisErrors.PersistenceEnumerationFailed + ": "))));
    }

    [Fact]
    public void QuarantineIsolatesListsRestoresAndDeletes()
    {
        using var root = new TempFolder();
        using var target = new TempFolder();
        string file = target.File("bad.exe");
        File.WriteAllBytes(file, Bad);
        var store = new QuarantineStore(root.Path);

        store.Add(new Finding(file, StringKeys.ap(), "Test.Bad"));
        QuarantineEntry entry = Assert.Single(store.Entries());
        Assert.False(File.Exists(file));
        Assert.Equal((file, "Test.Bad", Sha(Bad), Bad.LongLength), (entry.OriginalPath, entry.Threat, entry.Sha256.ToLowerInvariant(), entry.Length));
        // Stored bytes keep neither the .exe name nor the plain content.
        Assert.DoesNotContain(Directory.GetFiles(root.Path, "*", SearchOption.AllDirectories),
            stored => stored.EndsWith(".exe") || File.ReadAllBytes(stored).AsSpan().IndexOf(Bad) >= 0);

        store.Restore(entry.Id, null);
        Assert.Equal(Bad, File.ReadAllBytes(file));
        Assert.Empty(store.Entries());

        store.Add(new Finding(file, StringKeys.ap(), "Test.Bad"));
        store.Delete(Assert.Single(store.Entries()).Id);
        Assert.Empty(store.Entries());
        // Delete removes every stored file under the root, not just the listing.
        Assert.Empty(Directory.GetFiles(root.Path, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void SettingsAndHistoryAreSavedAndLoaded()
    {
        using var root = new TempFolder();
        var store = new DataStore(root.File("data"));
        Assert.Equal(new AppSettings(), store.LoadSettings());
        Assert.Empty(store.LoadHistory());

        var settings = new AppSettings(HeuristicLevel: 3, Language: "en", LastUpdate: DateTimeOffset.Now);
        store.SaveSettings(settings);
        var finding = new Finding("x.exe", StringKeys.ap(), "Test.Bad", Sha(Bad), 100);
        ScanSummary Summary(string id, int minutes) => new(id, "x", "Manual", DateTimeOffset.Now.AddMinutes(minutes), 1, 1, 1, 0, false, null,
            new EngineInfo(7, 1, 1, 100, 200), [finding], 0);
        store.SaveHistory([Summary("old", -5), Summary("new", 0)]);

        // A second store on the same root proves that the values come from disk and not from
        // memory.
        var loaded = new DataStore(store.Root);
        Assert.Equal(settings, loaded.LoadSettings());
        // History was saved as old then new but loads newest first.
        Assert.Equal(["new", "old"], loaded.LoadHistory().Select(summary => summary.Id));
        Assert.Equal(finding, loaded.LoadHistory().First().Findings.Single());
    }

    [Fact]
    public void ExportedHistoryReadsBackWithItsFindings()
    {
        var summary = new ScanSummary("id", "x", "Manual", DateTimeOffset.Now, 1, 1, 1, 0, false, null,
            new EngineInfo(7, 1, 1, 100, 200), [new Finding("x.exe", StringKeys.ap(), "Test.Bad", Sha(Bad), 100)], 0);
        var loaded = JsonSerializer.Deserialize<ScanSummary>(ScanReportFormatter.ToJson(summary))!;
        Assert.Equal(summary.Findings, loaded.Findings);
        // Records compare list members by reference, so Findings is swapped in before the whole
        // summary is compared.
        Assert.Equal(summary with { Findings = loaded.Findings }, loaded);
    }

    [Fact]
    public async Task DuplicatesAreRefusedWhileQueuedOrRunningAndAFileThatCannotBeReadIsSkipped()
    {
        using var root = new TempFolder();
        using var empty = new TempFolder();
        using var target = new TempFolder();
        Install(root.Path);
        string gone = target.File("gone.exe");
        File.WriteAllBytes(gone, Bad);
        File.WriteAllBytes(empty.File("bad.exe"), Bad);
        using var running = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        await using var queue = new ScanQueue(new ServiceClient(), _ => true);
        var done = Completions(queue);
        // The file vanishes between the walk and the read.
        queue.Message += message => { if (message.Progress?.Current == gone) { running.Set(); release.Wait(); File.Delete(gone); } };
        var request = new ScanRequest(target.Path, DataRoot: root.Path);
        var unknown = new ScanRequest(empty.File("bad.exe"), DataRoot: empty.Path);

        Assert.True(queue.TryEnqueue(request));
        Assert.True(running.Wait(TimeSpan.FromSeconds(30)));
        // Refused while it is running.
        Assert.False(queue.TryEnqueue(request));
        Assert.True(queue.TryEnqueue(unknown));
        // Refused while it is queued behind the running scan.
        Assert.False(queue.TryEnqueue(unknown));
        release.Set();
        // The test relies on summaries arriving in the order the requests were enqueued.
        ScanSummary skipped = Next(done), withoutDatabase = Next(done);

        Assert.Equal((0L, 1L, 0L), (skipped.Examined, skipped.Skipped, skipped.Detected));
        Assert.Null(skipped.Error);
        // With no database installed the engine reports zeros and still examines the file.
        Assert.Equal((new EngineInfo(0, 0, 0, 0, 0), 1L, 0L), (withoutDatabase.Engine, withoutDatabase.Examined, withoutDatabase.Detected));
    }

    [Fact]
    public void RestoreRefusesBytesThatChangedInTheQuarantine()
    {
        using var root = new TempFolder();
        string file = root.File("bad.exe");
        File.WriteAllBytes(file, Bad);
        var store = new QuarantineStore(root.Path);
        store.Add(new Finding(file, StringKeys.ap(), "Test.Bad"));
        QuarantineEntry entry = Assert.Single(store.Entries());

        // Appending a single byte to the stored copy is enough to make its hash check fail.
        File.AppendAllText(Path.Combine(root.Path, "Quarantine", entry.Id), "x");

        Assert.Throws<InvalidDataException>(() => store.Restore(entry.Id, null));
        Assert.False(File.Exists(file));
        // A refused restore recreates no file and keeps the entry.
        Assert.Single(store.Entries());
    }
}
