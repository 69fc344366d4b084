/*
 * Drives ServiceClient.RunAsync end to end against temporary data folders holding packages built
 * by a local helper, then checks the status it reports and the files it leaves behind. Further
 * tests check package parsing, which packages a drive is offered, and the proxy options and
 * handler built from settings. Each test builds its own folders, and xUnit creates a fresh class
 * instance per test, so no installed package or client state carries over between tests.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using App.Security;
using App.Storage;
using AppData;
using ZenlaLor.Core;
using ZenlaLor.Infrastructure;

namespace ZenlaLor.Tests;

public class OperationsTests
{
    private readonly ServiceClient client = new();

    /// <summary>
    /// Builds a package whose database has the given sequence and exactly one hash entry and no
    /// patterns, which is why the status test expects a hash count of 1.
    /// </summary>
    private static byte[] Package(ulong sequence) => PackageCrypto.EncryptPackage(JsonSerializer.SerializeToUtf8Bytes(
        new EngineDatabase(sequence, 1_700_000_000, 0, new() { ["00"] = "Test" }, new(), null), EngineDatabase.Json));

    /// <summary>
    /// Gives the name the same extension as the installed package's file name, so the drive's files
    /// differ from one another only in name and content.
    /// </summary>
    private static string Named(string name) => name + Path.GetExtension(StringKeys.br());

    /// <summary>
    /// Sends no proxy, code or email and passes no progress callback; RunAsync reloads the engine
    /// and returns its Product.
    /// </summary>
    private Task<ProductStatus> Run(string root, string operation, string? file = null) =>
        client.RunAsync(new ServiceRequest(operation, root, File: file), CancellationToken.None, null);

    [Fact]
    public async Task StatusReportsTheInstalledPackage()
    {
        using var data = new TempFolder();
        // With no package installed the reported sequence is 0.
        Assert.Equal(0ul, (await Run(data.Path, StringKeys.gZ())).Engine.Sequence);
        byte[] package = Package(5);
        File.WriteAllBytes(data.File(StringKeys.br()), package);
        var status = await Run(data.Path, StringKeys.gZ());
        Assert.Equal((5ul, 1u, false, false), (status.Engine.Sequence, status.Engine.Hashes, status.Pro, status.Local));
        // The hash covers the package bytes exactly as written, in Convert.ToHexString's uppercase
        // form.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(package)), status.PackageHash);
    }

    [Fact]
    public async Task ImportWithoutALicenceIsRefusedAndLeavesTheInstalledPackage()
    {
        using var data = new TempFolder();
        byte[] installed = Package(3);
        File.WriteAllBytes(data.File(StringKeys.br()), installed);
        File.WriteAllBytes(data.File("new"), Package(7));
        // RunAsync checks Pro before reading the file: with no licence the throw comes first, so
        // the new package is never read or installed.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(data.Path, StringKeys.aC(), data.File("new")));
        Assert.Equal(StringKeys.ep(), refused.Message);
        Assert.Equal(installed, File.ReadAllBytes(data.File(StringKeys.br())));
    }

    [Fact]
    public void BodyWithoutHashesOrPatternsIsNoPackage() =>
        Assert.Null(EngineDatabase.Read(PackageCrypto.EncryptPackage("""{"sequence":9}"""u8.ToArray())));

    [Fact]
    public void DriveOffersItsNewerPackagesNewestFirst()
    {
        using var drive = new TempFolder();
        File.WriteAllBytes(drive.File(StringKeys.br()), Package(4));
        File.WriteAllBytes(drive.File(Named("newest")), Package(8));
        File.WriteAllBytes(drive.File(Named("oldest")), Package(1));
        File.WriteAllText(drive.File(Named("text")), "no package");

        // Sequences on the drive are 4, 8 and 1, plus a file that is no package. Against 2, the 1
        // and the text file drop out, leaving 8 then 4. With a last argument of 1, only the newest
        // remains.
        Assert.Equal([8ul, 4ul], FileSystemHelper.FindNewerPackages(drive.Path, 2, 64).Select(p => p.Sequence));
        Assert.Equal([drive.File(Named("newest"))], FileSystemHelper.FindNewerPackages(drive.Path, 2, 1).Select(p => p.Path));
    }

    [Fact]
    public async Task DriveHoldingTheCurrentPackageOrARevokedInstalledOneNeedsNoCopy()
    {
        using var data = new TempFolder();
        using var drive = new TempFolder();
        File.WriteAllBytes(data.File(StringKeys.br()), Package(6));
        string target = drive.File(StringKeys.br()), revoked = data.File("revoked");
        // The drive holds no package yet, so a copy is needed.
        Assert.False(FileSystemHelper.NeedsNoCopy(target, (await Run(data.Path, StringKeys.gZ())).PackageHash, revoked));

        // The export copies the installed package file to the drive, overwriting any file already
        // there.
        var status = await Run(data.Path, StringKeys.bQ(), target);
        Assert.True(FileSystemHelper.NeedsNoCopy(target, status.PackageHash, revoked));
        // A lowercase entry with a trailing newline still matches the uppercase status hash, as
        // the last assert shows.
        File.WriteAllText(revoked, status.PackageHash.ToLowerInvariant() + "\n");
        // The drive's package is revoked: it is offered the current one.
        Assert.False(FileSystemHelper.NeedsNoCopy(target, new string('0', 64), revoked));
        // The installed package is revoked: it goes to no drive.
        Assert.True(FileSystemHelper.NeedsNoCopy(drive.File("empty"), status.PackageHash, revoked));
    }

    [Fact]
    public void ProxyOptionsComeFromTheSettings()
    {
        var settings = new AppSettings(ProxyManual: true, ProxyHost: "proxy.test", ProxyPort: 8080, ProxyUser: "user");
        // The password is passed separately from the settings record.
        var options = ProxyFactory.CreateOptions(settings.ProxyHost, settings.ProxyPort, settings.ProxyUser, "secret");
        Assert.Equal(new ProxyOptions("proxy.test", 8080, "user", "secret"), options);
        Assert.Equal(new ProxyOptions("proxy.test", 8080), ProxyFactory.CreateOptions("proxy.test", 8080, "", "secret"));
        Assert.Null(ProxyFactory.CreateOptions("", 8080, "user", "secret"));
        Assert.Null(ProxyFactory.CreateOptions("proxy.test", 0, "user", "secret"));

        var proxy = Assert.IsType<SocketsHttpHandler>(ProxyFactory.CreateHandler(options, true, true)).Proxy!;
        Assert.Equal(new Uri("http://proxy.test:8080/"), proxy.GetProxy(new Uri("https://example.test/")));
        Assert.Equal("user", Assert.IsType<NetworkCredential>(proxy.Credentials).UserName);
    }
}
