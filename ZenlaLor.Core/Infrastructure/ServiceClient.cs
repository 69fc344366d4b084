using App.Security;
using App.Storage;
using AppData;
using ZenlaLor.Core;

namespace ZenlaLor.Infrastructure;

/// <summary>
/// The program's engine host, in process: the service operations on the installed engine and the
/// licence (this file) and the scans (ServiceClient.Scan.cs).
/// </summary>
public sealed partial class ServiceClient
{
    public ServiceClient()
    {
    }

    /// <summary>
    /// Runs the request's operation off the caller's thread and returns the refreshed status.
    /// Server operations go through LicenseClient with the request's proxy; progress reports the
    /// bytes of an engine download.
    /// </summary>
    public Task<ProductStatus> RunAsync(ServiceRequest request, CancellationToken token, Action<long, long>? progress) => Task.Run(async () =>
    {
        var engine = new NativeEngine(request.DataRoot);
        string operation = request.Operation;
        if (operation == StringKeys.aC())
            Install(engine, engine.Product.Pro ? File.ReadAllBytes(request.File!) : throw new InvalidOperationException(StringKeys.ep()));
        else if (operation == StringKeys.bQ())
            File.Copy(engine.PackagePath, request.File!, true);
        else if (operation != StringKeys.gZ())
        {
            using var http = new HttpClient(ProxyFactory.CreateHandler(request.Proxy, true, true));
            var licence = new LicenseClient(engine, request.DataRoot, http, progress);
            if (operation == StringKeys.ab()) Install(engine, await licence.DownloadEngineAsync(token));
            else if (operation == StringKeys.bS() || operation == StringKeys.FU()) await licence.ActivateAsync(operation, request.Code ?? string.Empty, request.Email ?? string.Empty, token);
            else if (operation == StringKeys.bL()) await licence.CheckAsync(token);
            else if (operation == StringKeys.bn()) await licence.ReleaseAsync(token);
            else if (operation == StringKeys.gx()) await licence.CheckNoticeAsync(token);
            else throw new NotSupportedException(operation);
        }
        engine.Reload();
        return engine.Product;
    }, token);

    /// <summary>Installs a package newer than the installed one; an older or equal one changes nothing.</summary>
    private static void Install(NativeEngine engine, byte[] package)
    {
        var database = EngineDatabase.Read(package) ?? throw new InvalidDataException();
        if (database.Sequence <= (engine.Database?.Sequence ?? 0)) return;
        Directory.CreateDirectory(engine.Root);
        PathAcl.WriteAtomic(engine.PackagePath, package);
    }
}
