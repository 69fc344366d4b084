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
    private static readonly byte[] Bad = "known bad bytes"u8.ToArray();

    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Installs a database that knows Bad by hash and "WORM-MARK" by pattern, for .exe and .txt files.</summary>
    private static void Install(string root)
    {
        var db = new EngineDatabase(7, 100, 200, new() { [Sha(Bad)] = "Test.Bad" },
            new() { ["Test.Worm"] = Convert.ToHexString(Encoding.ASCII.GetBytes("WORM-MARK")) }, ["exe", "txt"]);
        File.WriteAllBytes(new NativeEngine(root).PackagePath, PackageCrypto.EncryptPackage(JsonSerializer.SerializeToUtf8Bytes(db, EngineDatabase.Json)));
    }

    private static BlockingCollection<ScanSummary> Completions(ScanQueue queue)
    {
        var done = new BlockingCollection<ScanSummary>();
        queue.Completed += done.Add;
        return done;
    }

    private static ScanSummary Next(BlockingCollection<ScanSummary> done) =>
        done.TryTake(out ScanSummary? summary, TimeSpan.FromSeconds(30)) ? summary : throw new TimeoutException();

    [Fact]
    public void QuarantineIsolatesListsRestoresAndDeletes()
    {
        using var root = new TempFolder();
        using var target = new TempFolder();
        string file = target.File("bad.exe");
        File.WriteAllBytes(file, Bad);
        var store = new QuarantineStore(root.Path);

        store.A(new Finding(file, StringKeys.ap(), "Test.Bad"));
        QuarantineEntry entry = Assert.Single(store.A());
        Assert.False(File.Exists(file));
        Assert.Equal((file, "Test.Bad", Sha(Bad), Bad.LongLength), (entry.OriginalPath, entry.Threat, entry.Sha256.ToLowerInvariant(), entry.Length));
        Assert.DoesNotContain(Directory.GetFiles(root.Path, "*", SearchOption.AllDirectories),
            stored => stored.EndsWith(".exe") || File.ReadAllBytes(stored).AsSpan().IndexOf(Bad) >= 0);

        store.A(entry.Id, null);
        Assert.Equal(Bad, File.ReadAllBytes(file));
        Assert.Empty(store.A());

        store.A(new Finding(file, StringKeys.ap(), "Test.Bad"));
        store.a(Assert.Single(store.A()).Id);
        Assert.Empty(store.A());
        Assert.Empty(Directory.GetFiles(root.Path, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void SettingsAndHistoryAreSavedAndLoaded()
    {
        using var root = new TempFolder();
        var store = new DataStore(root.File("data"));
        Assert.Equal(new AppSettings(), store.A());
        Assert.Empty(store.a());

        var settings = new AppSettings(HeuristicLevel: 3, Language: "en", LastUpdate: DateTimeOffset.Now);
        store.A(settings);
        var finding = new Finding("x.exe", StringKeys.ap(), "Test.Bad", Sha(Bad), 100);
        ScanSummary Summary(string id, int minutes) => new(id, "x", "Manual", DateTimeOffset.Now.AddMinutes(minutes), 1, 1, 1, 0, false, null,
            new EngineInfo(7, 1, 1, 100, 200), [finding], 0);
        store.A([Summary("old", -5), Summary("new", 0)]);

        var loaded = new DataStore(store.Root);
        Assert.Equal(settings, loaded.A());
        Assert.Equal(["new", "old"], loaded.a().Select(summary => summary.Id));
        Assert.Equal(finding, loaded.a().First().Findings.Single());
    }

    [Fact]
    public void RestoreRefusesBytesThatChangedInTheQuarantine()
    {
        using var root = new TempFolder();
        string file = root.File("bad.exe");
        File.WriteAllBytes(file, Bad);
        var store = new QuarantineStore(root.Path);
        store.A(new Finding(file, StringKeys.ap(), "Test.Bad"));
        QuarantineEntry entry = Assert.Single(store.A());

        File.AppendAllText(Path.Combine(root.Path, "Quarantine", entry.Id), "x");

        Assert.Throws<InvalidDataException>(() => store.A(entry.Id, null));
        Assert.False(File.Exists(file));
        Assert.Single(store.A());
    }
}
