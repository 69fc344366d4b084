using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using App.Localization;
using App.Security;
using App.Storage;
using AppData;
using ZenlaLor.Core;
using ZenlaLor.Infrastructure;

namespace ZenlaLor.Tests;

public class OperationsTests
{
    private readonly ServiceClient client = new();

    private static byte[] Package(ulong sequence) => PackageCrypto.EncryptPackage(JsonSerializer.SerializeToUtf8Bytes(
        new EngineDatabase(sequence, 1_700_000_000, 0, new() { ["00"] = "Test" }, new(), null), EngineDatabase.Json));

    private static string Named(string name) => name + Path.GetExtension(StringKeys.br());

    private Task<ProductStatus> Run(string root, string operation, string? file = null, string? code = null) =>
        client.A(new ServiceRequest(operation, root, code, code is null ? null : "user@example.test", file), CancellationToken.None, null);

    [Fact]
    public async Task StatusReportsTheInstalledPackage()
    {
        using var data = new TempFolder();
        Assert.Equal(0ul, (await Run(data.Path, StringKeys.gZ())).Engine.Sequence);
        byte[] package = Package(5);
        File.WriteAllBytes(data.File(StringKeys.br()), package);
        var status = await Run(data.Path, StringKeys.gZ());
        Assert.Equal((5ul, 1u, false, false), (status.Engine.Sequence, status.Engine.Hashes, status.Pro, status.Local));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(package)), status.PackageHash);
    }

    [Fact]
    public async Task ImportInstallsOnlyNewerPackages()
    {
        using var data = new TempFolder();
        File.WriteAllBytes(data.File("new"), Package(7));
        File.WriteAllBytes(data.File("old"), Package(3));
        File.WriteAllText(data.File("text"), "no package");
        Assert.Equal(7ul, UpdatePackageLoader.a(data.File("new"))!.Sequence);
        Assert.Null(UpdatePackageLoader.a(data.File("text")));

        Assert.Equal(7ul, (await Run(data.Path, StringKeys.aC(), data.File("new"))).Engine.Sequence);
        Assert.Equal(7ul, (await Run(data.Path, StringKeys.aC(), data.File("old"))).Engine.Sequence);
        await Assert.ThrowsAsync<InvalidDataException>(() => Run(data.Path, StringKeys.aC(), data.File("text")));
        Assert.Equal(7ul, (await Run(data.Path, StringKeys.gZ())).Engine.Sequence);
    }

    [Fact]
    public async Task ExportedPackageImportsElsewhere()
    {
        using var first = new TempFolder();
        using var second = new TempFolder();
        File.WriteAllBytes(first.File(StringKeys.br()), Package(9));
        var installed = await Run(first.Path, StringKeys.bQ(), second.File("export"));
        var imported = await Run(second.Path, StringKeys.aC(), second.File("export"));
        Assert.Equal((9ul, installed.PackageHash), (imported.Engine.Sequence, imported.PackageHash));
    }

    [Fact]
    public void DriveOffersItsNewerPackagesNewestFirst()
    {
        using var drive = new TempFolder();
        File.WriteAllBytes(drive.File(StringKeys.br()), Package(4));
        File.WriteAllBytes(drive.File(Named("newest")), Package(8));
        File.WriteAllBytes(drive.File(Named("oldest")), Package(1));
        File.WriteAllText(drive.File(Named("text")), "no package");

        Assert.Equal([8ul, 4ul], FileSystemHelper.A(drive.Path, 2, 64).Select(p => p.Sequence));
        Assert.Equal([drive.File(Named("newest"))], FileSystemHelper.A(drive.Path, 2, 1).Select(p => p.Path));
    }

    [Fact]
    public async Task DriveHoldingTheCurrentOrARevokedPackageNeedsNoCopy()
    {
        using var data = new TempFolder();
        using var drive = new TempFolder();
        File.WriteAllBytes(data.File(StringKeys.br()), Package(6));
        string target = drive.File(StringKeys.br()), revoked = data.File("revoked");
        Assert.False(FileSystemHelper.A(target, (await Run(data.Path, StringKeys.gZ())).PackageHash, revoked));

        var status = await Run(data.Path, StringKeys.bQ(), target);
        Assert.True(FileSystemHelper.A(target, status.PackageHash, revoked));
        Assert.False(FileSystemHelper.A(target, new string('0', 64), revoked));
        File.WriteAllText(revoked, status.PackageHash.ToLowerInvariant() + "\n");
        Assert.True(FileSystemHelper.A(target, new string('0', 64), revoked));
    }

    [Fact]
    public async Task RefusedActivationLeavesTheProductUnlicensed()
    {
        using var data = new TempFolder();
        // The activation endpoint is a hidden string that is no URI here, so the request stops there.
        await Assert.ThrowsAnyAsync<Exception>(() => Run(data.Path, StringKeys.bS(), code: "ABCD-1234"));
        var status = await Run(data.Path, StringKeys.gZ());
        Assert.Equal((false, 0L, null, false), (status.Pro, status.LicenseExpires, status.Account, status.Expired));
        Assert.False(File.Exists(data.File(StringTable.StringAt23())) || File.Exists(data.File(StringTable.StringAt24())));
    }

    [Fact]
    public void ProxyOptionsComeFromTheSettings()
    {
        var settings = new AppSettings(ProxyManual: true, ProxyHost: "proxy.test", ProxyPort: 8080, ProxyUser: "user");
        var options = ProxyFactory.A(settings.ProxyHost, settings.ProxyPort, settings.ProxyUser, "secret");
        Assert.Equal(new ProxyOptions("proxy.test", 8080, "user", "secret"), options);
        Assert.Equal(new ProxyOptions("proxy.test", 8080), ProxyFactory.A("proxy.test", 8080, "", "secret"));
        Assert.Null(ProxyFactory.A("", 8080, "user", "secret"));
        Assert.Null(ProxyFactory.A("proxy.test", 0, "user", "secret"));

        var proxy = Assert.IsType<SocketsHttpHandler>(ProxyFactory.A(options, true, true)).Proxy!;
        Assert.Equal(new Uri("http://proxy.test:8080/"), proxy.GetProxy(new Uri("https://example.test/")));
        Assert.Equal("user", Assert.IsType<NetworkCredential>(proxy.Credentials).UserName);
    }
}
