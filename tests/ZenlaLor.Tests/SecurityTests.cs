/*
 * These tests exercise the package cipher and key wrapping, the resumable, hash-checked installer
 * download, the update flow that waits and then runs a verified installer, signed update requests
 * and file manifests, and a few catalog, status-text and time helpers. The download tests share a
 * loopback HTTP server from Serve that records every Range header it receives. The update tests
 * replace each dependency of UpdateDownloader with a delegate. Each test makes its own TempFolder,
 * which deletes the directory when it is disposed.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using App.Security;
using App.Storage;
using Localization;

namespace ZenlaLor.Tests;

/// <summary>
/// Gives each test its own directory under the system temp path, with a fixed prefix and a unique
/// suffix.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("zenlalor-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Deletes recursively, so any files a test leaves behind go with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}

public class SecurityTests
{
    /// <summary>
    /// Undoes the whole-package layer the same way the package was built: bytes 8 to 15 of the
    /// header serve both to derive the master key and as the keystream input, and the keystream
    /// starts at body offset 0.
    /// </summary>
    private static byte[] Decrypt(byte[] package)
    {
        byte[] body = package[PackageCrypto.HeaderLength..];
        PackageCrypto.XorKeystream(PackageCrypto.DeriveMasterKey(package.AsSpan(8, 8)), package.AsSpan(8, 8), body, 0);
        return body;
    }

    [Fact]
    public void PackageAndWrappedKeyReadBack()
    {
        byte[] data = RandomNumberGenerator.GetBytes(1000);
        byte[] package = PackageCrypto.EncryptPackage(data);

        Assert.True(PackageCrypto.IsPackageHeader(package));
        Assert.False(PackageCrypto.IsProPackageHeader(package));
        Assert.NotEqual(data, package[PackageCrypto.HeaderLength..]);
        Assert.Equal(data, Decrypt(package));

        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] entry = PackageCrypto.WrapKey(key);
        // A 32-byte key wraps to 48 bytes, so the entry carries 16 bytes beyond the key itself.
        Assert.Equal(48, entry.Length);
        Assert.Equal(key, PackageCrypto.UnwrapKey(entry));
        // An entry shortened by one byte reads back as null rather than throwing.
        Assert.Null(PackageCrypto.UnwrapKey(entry[..47]));
        Assert.Throws<ArgumentException>(() => PackageCrypto.WrapKey(key[..31]));
    }

    [Fact]
    public void ProPackageKeepsItsLockedRunsUnderTheServerKey()
    {
        byte[] data = RandomNumberGenerator.GetBytes(200);
        byte[] serverKey = RandomNumberGenerator.GetBytes(32);
        // One locked run: 20 bytes starting at offset 37, so it covers body[37..57].
        byte[] package = PackageCrypto.EncryptPackage(data, serverKey, [(37, 20)]);

        Assert.True(PackageCrypto.IsProPackageHeader(package));
        byte[] body = Decrypt(package);
        Assert.Equal(data[..37], body[..37]);
        Assert.Equal(data[57..], body[57..]);
        // After the master layer is removed, the locked run is still scrambled, while the bytes on
        // either side are already plain.
        Assert.NotEqual(data[37..57], body[37..57]);
        // The keystream offset is 37, so the subkey stream lines up with the run's position in the
        // body rather than starting over at zero.
        PackageCrypto.XorKeystream(PackageCrypto.DeriveSubkey(serverKey, package.AsSpan(8, 8)), package.AsSpan(8, 8), body.AsSpan(37, 20), 37);
        Assert.Equal(data, body);
        // Without the server key, the engine database reader gives null for a package that still
        // holds locked runs.
        Assert.Null(EngineDatabase.Read(package));
        // A 16-byte server key is refused, so the subkey needs the full 32 bytes.
        Assert.Throws<ArgumentException>(() => PackageCrypto.DeriveSubkey(serverKey[..16], package.AsSpan(8, 8)));
    }

    /// <summary>Serves <paramref name="content"/> on loopback, honouring Range, and records the Range headers it got.</summary>
    private static (HttpListener Listener, Uri Uri, List<string?> Ranges) Serve(byte[] content)
    {
        // Binding to port 0 lets the system choose a free port; the probe is stopped so
        // HttpListener can claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var ranges = new List<string?>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once the listener is disposed, GetContextAsync throws, and that ends the serving
                // loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                string? range = context.Request.Headers["Range"];
                lock (ranges) ranges.Add(range);
                // Only the open-ended form "bytes=N-" is handled. N becomes the start offset, and
                // the rest of the content is sent with status 206.
                int from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
                if (range is not null) context.Response.StatusCode = 206;
                context.Response.ContentLength64 = content.Length - from;
                await context.Response.OutputStream.WriteAsync(content.AsMemory(from));
                context.Response.Close();
            }
        });
        return (listener, new Uri($"http://127.0.0.1:{port}/installer"), ranges);
    }

    /// <summary>
    /// Uppercase hex SHA-256, the same form the manifest test compares against.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    [Fact]
    public async Task DownloadResumesAPartialFileAndChecksTheHash()
    {
        using var folder = new TempFolder();
        byte[] content = RandomNumberGenerator.GetBytes(300_000);
        var (listener, uri, ranges) = Serve(content);
        using var _ = listener;
        using var http = new HttpClient();
        string target = folder.File("setup.exe");
        // A leftover partial file holding the first 1000 bytes is placed next to the target, so
        // the download should resume from there.
        File.WriteAllBytes(target + LiteralStrings.x(), content[..1000]);
        File.WriteAllText(folder.File("stale.tmp"), "x");
        var reported = new List<long>();

        string result = await UpdateFiles.DownloadFileAsync(http, uri, Sha(content), content.Length, target, (done, _) => reported.Add(done), default);

        Assert.Equal(target, result);
        Assert.Equal(content, File.ReadAllBytes(target));
        // Exactly one request is made, and it asks only for the bytes after the 1000 already on
        // disk.
        Assert.Equal("bytes=1000-", Assert.Single(ranges));
        // Progress starts at the 1000 resumed bytes and ends at the full 300,000.
        Assert.Equal([1000L, content.Length], [reported[0], reported[^1]]);
        // The unrelated .tmp file in the folder is removed by the download.
        Assert.False(File.Exists(folder.File("stale.tmp")));

        // A finished file that matches is returned without asking the server again.
        await UpdateFiles.DownloadFileAsync(http, uri, Sha(content), content.Length, target, null, default);
        // The count of recorded ranges stays at one, which shows the second call made no request.
        Assert.Single(ranges);
    }

    [Fact]
    public async Task DownloadRefusesAWrongSizeOrHash()
    {
        using var folder = new TempFolder();
        byte[] content = RandomNumberGenerator.GetBytes(5000);
        var (listener, uri, _) = Serve(content);
        using var __ = listener;
        using var http = new HttpClient();
        string target = folder.File("setup.exe");

        // The server sends 5000 bytes against an expected size of 4000, and that is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateFiles.DownloadFileAsync(http, uri, Sha(content), 4000, target, null, default));
        // A 64-character hash that differs from the content's hash is also rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateFiles.DownloadFileAsync(http, uri, new string('0', 64), content.Length, target, null, default));
        // After both failures, neither the partial file nor the target is left on disk.
        Assert.False(File.Exists(target + LiteralStrings.x()));
        Assert.False(File.Exists(target));
    }

    /// <summary>An address under the required prefix (LiteralStrings.m()); the port keeps it an absolute URI with the stand-in too.</summary>
    private static string Url(string file = "") => LiteralStrings.m() + "example.test:443/" + file;

    /// <summary>
    /// A release at version 2.1.0, with the manifest's hash and size taken from the given content.
    /// </summary>
    private static UpdateInfo Release(string file, byte[] content) => new(new Version(2, 1, 0), Url(), file, Sha(content), content.Length);

    [Fact]
    public async Task PrepareUpdateWaitsWhileBusyThenRunsTheVerifiedInstaller()
    {
        using var folder = new TempFolder();
        byte[] content = RandomNumberGenerator.GetBytes(2000);
        // The busy check reports true twice and then false, so the flow polls, waits twice, and
        // then continues.
        int busyPolls = 2;
        var log = new List<string>();
        (string File, string Arguments)? ran = null;
        var downloader = new UpdateDownloader(
            _ => Task.FromResult((true, (UpdateInfo?)Release(Url("setup.exe"), content))),
            (_, path, _) => { File.WriteAllBytes(path, content); return Task.FromResult<string?>(path); },
            () => busyPolls-- > 0, () => false, _ => DateTimeOffset.UtcNow,
            (file, arguments) => ran = (file, arguments), log.Add, folder.Path)
        { IdlePoll = TimeSpan.FromMilliseconds(10) };

        Assert.Equal(LiteralStrings.GetString399(), await downloader.PrepareUpdateAsync(default));
        // The installer runs from the update folder under the name GetInstallerFileName gives for
        // version 2.1.0, not from the path the download wrote.
        Assert.Equal((Path.Combine(folder.Path, UpdateFiles.GetInstallerFileName(new Version(2, 1, 0))), LiteralStrings.GetString398()), ran);
        // Exactly one log line carries the 391 prefix, and that line is the prefix followed by the
        // 390 text.
        Assert.Equal(LiteralStrings.GetString391() + LiteralStrings.GetString390(), Assert.Single(log, line => line.StartsWith(LiteralStrings.GetString391())));
    }

    [Fact]
    public async Task PrepareUpdateEndsWithoutInstallingOnFailureNoUpdateTimeoutOrBadFile()
    {
        using var folder = new TempFolder();
        byte[] content = RandomNumberGenerator.GetBytes(2000);
        bool ran = false;
        // Builds a downloader whose fourth delegate always reports the blocking condition, with a
        // 30 ms IdleWait so the timeout case ends quickly.
        UpdateDownloader Downloader((bool, UpdateInfo?) check, Func<bool> busy, byte[] written) => new(
            _ => Task.FromResult(check),
            (_, path, _) => { File.WriteAllBytes(path, written); return Task.FromResult<string?>(path); },
            busy, () => true, _ => DateTimeOffset.UtcNow, (_, _) => ran = true, _ => { }, folder.Path)
        { IdlePoll = TimeSpan.FromMilliseconds(5), IdleWait = TimeSpan.FromMilliseconds(30) };
        var release = Release(Url("setup.exe"), content);

        // A failed check, a check with no release, and a release with no hash each end with their
        // own message.
        Assert.Equal(LiteralStrings.GetString379(), await Downloader((false, null), () => false, content).PrepareUpdateAsync(default));
        Assert.Equal(LiteralStrings.GetString381(), await Downloader((true, null), () => false, content).PrepareUpdateAsync(default));
        Assert.Equal(LiteralStrings.GetString384(), await Downloader((true, release with { Sha256 = null }), () => false, content).PrepareUpdateAsync(default));
        // Blocked, and not yet forced: the wait runs out.
        Assert.Equal(LiteralStrings.GetString393(), await Downloader((true, release), () => false, content).PrepareUpdateAsync(default));
        // Forced past the blocking condition, but the file does not match the manifest.
        var forced = new UpdateDownloader(_ => Task.FromResult((true, (UpdateInfo?)release)),
            (_, path, _) => { File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(2000)); return Task.FromResult<string?>(path); },
            () => false, () => true, _ => DateTimeOffset.UtcNow.AddDays(-3), (_, _) => ran = true, _ => { }, folder.Path);
        // A timestamp three days back is what lets the update go forward despite the block; the
        // random bytes written then fail verification.
        Assert.Equal(LiteralStrings.GetString388(), await forced.PrepareUpdateAsync(default));
        // A download that hands back no file fails the same way.
        var lost = new UpdateDownloader(_ => Task.FromResult((true, (UpdateInfo?)release)), (_, _, _) => Task.FromResult<string?>(null),
            () => false, () => false, _ => DateTimeOffset.UtcNow, (_, _) => ran = true, _ => { }, folder.Path);
        Assert.Equal(LiteralStrings.GetString388(), await lost.PrepareUpdateAsync(default));
        // None of these paths ever reached the installer launcher.
        Assert.False(ran);
    }

    [Fact]
    public void CopyVerifiedInstallerCopiesOnlyTheSignedBytes()
    {
        using var folder = new TempFolder();
        byte[] content = RandomNumberGenerator.GetBytes(3000);
        string staged = folder.File("staged.exe");
        File.WriteAllBytes(staged, content);
        // The candidate pairs the release's recorded hash and size with the path of the staged
        // file.
        var candidate = new UpdateManager.UpdateCandidate(Release(Url("a.exe"), content), staged);

        string copy = UpdateManager.CopyVerifiedInstaller(candidate, folder.File("run/setup.exe"));
        Assert.Equal(content, File.ReadAllBytes(copy));

        File.WriteAllBytes(staged, RandomNumberGenerator.GetBytes(3000));
        // Both a file of the same length with different bytes and a file one byte short are
        // rejected.
        Assert.Throws<InvalidDataException>(() => UpdateManager.CopyVerifiedInstaller(candidate, folder.File("run/other.exe")));
        File.WriteAllBytes(staged, content[..2999]);
        Assert.Throws<InvalidDataException>(() => UpdateManager.CopyVerifiedInstaller(candidate, folder.File("run/other.exe")));
        // Only the first, successful copy exists in the run folder; the failed attempts leave
        // nothing behind.
        Assert.Equal(["setup.exe"], Directory.GetFiles(folder.File("run")).Select(Path.GetFileName));
        // A candidate whose notice has no hash is refused outright.
        Assert.Throws<InvalidDataException>(() => UpdateManager.CopyVerifiedInstaller(candidate with { Notice = candidate.Notice with { Sha256 = null } }, folder.File("run/x.exe")));
        // A link in place of the staged installer is refused, even to the right bytes.
        File.WriteAllBytes(staged, content);
        File.CreateSymbolicLink(folder.File("link.exe"), staged);
        Assert.Throws<UnauthorizedAccessException>(() => UpdateManager.CopyVerifiedInstaller(candidate with { Installer = folder.File("link.exe") }, folder.File("run/x.exe")));
    }

    [Fact]
    public void SignedRequestIsReadBackOnlyWithItsKeyAndUntouched()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string sha = new string('A', 64);
        // The version has four parts and the hash is uppercase, so the read-back below shows how
        // both are normalised.
        byte[] envelope = UpdateClient.CreateSignedRequest(key, new Version(3, 2, 1, 9), Url(), DateTimeOffset.UtcNow,
            Url("setup.exe"), sha, 1234);

        var release = UpdateClient.Deserialize(envelope, key);
        // Reading back drops the fourth version part and lowercases the hash.
        Assert.Equal(new UpdateInfo(new Version(3, 2, 1), Url(), Url("setup.exe"), sha.ToLowerInvariant(), 1234), release);
        // Signed by a key other than the project's.
        Assert.Null(UpdateClient.Deserialize(envelope));
        using var document = JsonDocument.Parse(envelope);
        // The payload field is replaced with an encoded "{}" but the original signature is kept,
        // so the signature no longer matches.
        var tampered = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            [LiteralStrings.S()] = Convert.ToBase64String("{}"u8.ToArray()),
            [LiteralStrings.s()] = document.RootElement.GetProperty(LiteralStrings.s()).GetString()!,
        });
        Assert.Null(UpdateClient.Deserialize(tampered, key));
        Assert.Null(UpdateClient.Deserialize("not json"u8.ToArray(), key));
        // An address without the required prefix.
        Assert.Throws<ArgumentException>(() => UpdateClient.CreateSignedRequest(key, new Version(1, 0, 0), "ftp://example.test/", DateTimeOffset.UtcNow));
    }

    [Fact]
    public void SignedManifestListsTheMatchingFilesInOrderWithTheirHashes()
    {
        using var folder = new TempFolder();
        // The search pattern is a hidden string (LiteralStrings.Cg()); files of that very name match it.
        string name = LiteralStrings.Cg();
        Directory.CreateDirectory(folder.File("bin"));
        File.WriteAllText(folder.File("bin/" + name), "b");
        File.WriteAllText(folder.File(name), "a");
        File.WriteAllText(folder.File("other.txt"), "c");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        byte[] manifest = IntegrityChecker.BuildSignedManifest(folder.Path, "1.0.0", key);

        // The manifest starts with an 8-byte marker and a 4-byte JSON length, and the signature
        // over the JSON follows the JSON.
        Assert.Equal("USBAVIN1"u8.ToArray(), manifest[..8]);
        int length = BitConverter.ToInt32(manifest, 8);
        byte[] json = manifest[12..(12 + length)];
        // The signature covers only the JSON bytes, using SHA-256 with the same key.
        Assert.True(key.VerifyData(json, manifest[(12 + length)..], HashAlgorithmName.SHA256));
        var files = JsonDocument.Parse(json).RootElement.GetProperty("Files").EnumerateArray()
            .Select(entry => (entry.GetProperty("Path").GetString(), entry.GetProperty("Sha256").GetString())).ToList();
        // Only files with the matching name are listed, including the one in the subfolder. Paths
        // are relative to the root, and the bin entry comes first; other.txt is left out.
        Assert.Equal([(Path.Combine("bin", name), Sha("b"u8.ToArray())), (name, Sha("a"u8.ToArray()))], files);
    }

    [Fact]
    public void StatusTextComesFromTheEmbeddedCatalogsAndFallsBackToTheKey()
    {
        var engine = new ZenlaLor.Core.EngineInfo(1, 0, 0, 0, 0);
        ZenlaLor.Core.ScanSummary Summary(bool cancelled, string? error) =>
            new("id", "/x", "Manual", DateTimeOffset.Now, 1, 3, 0, 0, cancelled, error, engine, [], 0);

        // When a scan is cancelled, the cancelled text wins even though an error is also set.
        Assert.Equal(LiteralStrings.Cx(), ScanStatusText.Describe(Summary(true, "failed"), Localizer.Current));
        Assert.Equal(LiteralStrings.CY(), ScanStatusText.Describe(Summary(false, "failed"), Localizer.Current));
        // With no error and no cancellation, the text is two catalog strings joined by a
        // separator.
        Assert.Equal(LiteralStrings.CZ() + LiteralStrings.e() + LiteralStrings.Cz(), ScanStatusText.Describe(Summary(false, null), Localizer.Current));
    }

    [Fact]
    public void CatalogLookupsFallBackAndWrap()
    {
        var all = ProductCatalog.All;
        Assert.Same(all[2], ProductCatalog.FindById(all[2].Id));
        // An unknown id falls back to the first product.
        Assert.Same(all[0], ProductCatalog.FindById("unknown"));
        Assert.Same(all[3], ProductCatalog.FindAvailable(all[3].Id, true));
        // When the product is not available, the first product is returned in its place.
        Assert.Same(all[0], ProductCatalog.FindAvailable(all[3].Id, false));
        Assert.Same(all[^1], ProductCatalog.FindOffset(all[0].Id, -1));
        // Offsets wrap around: from the first entry, -1 gives the last, and from the last entry,
        // +2 lands on index 1.
        Assert.Same(all[1], ProductCatalog.FindOffset(all[^1].Id, 2));
    }

    [Fact]
    public void TimeConversionsUseThePublishersDayAndNeverGoNegative()
    {
        Assert.Equal(new DateTime(2023, 11, 14), TimeConversions.ToLocalDate(1700000000));
        // Both timestamps, 20,000 seconds apart, give the same date, so the publisher's day begins
        // more than 3 hours 46 minutes after UTC midnight.
        Assert.Equal(new DateTime(2023, 11, 14), TimeConversions.ToLocalDate(1700020000)); // 03:46 UTC on the 15th
        // 2.9 days elapsed counts as 2, so partial days are dropped.
        Assert.Equal(2, TimeConversions.DaysSince(1700000000, DateTimeOffset.FromUnixTimeSeconds(1700000000).AddDays(2.9)));
        // A "now" earlier than the timestamp gives 0 instead of a negative count.
        Assert.Equal(0, TimeConversions.DaysSince(1700000000, DateTimeOffset.FromUnixTimeSeconds(1600000000)));
    }
}
