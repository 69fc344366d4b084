/*
 * Downloads an installer to a target path with resume support, size enforcement and a SHA-256
 * check. DownloadFileAsync reuses an already complete target if it verifies. Otherwise it
 * continues a partial side file (target plus a suffix) through an HTTP range request. It hashes
 * the finished side file and moves it over the target only on a match. HashFileAsync returns
 * lowercase hex so results compare directly with the lowered expected hash.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using System.Net;

namespace App.Security;

public static class UpdateFiles
{
    public static string Folder => Path.Combine(Path.GetTempPath(),LiteralStrings.u());

    public static string GetInstallerFileName(System.Version version)=>LiteralStrings.V()+version.ToString(3)+LiteralStrings.v();

    public static async Task<string> DownloadFileAsync(System.Net.Http.HttpClient http,Uri source,string sha256,long size,string target,Action<long,long>? progress,CancellationToken token)
    {
        // Lowered so the comparisons with HashFileAsync output are exact.
        sha256=sha256.ToLowerInvariant();
        var directory=Path.GetDirectoryName(Path.GetFullPath(target))!;
        Directory.CreateDirectory(directory);
        var temporary=target+LiteralStrings.x();
        // Clears every other file in the directory, silently skipping ones that are locked or not
        // permitted.
        foreach(var file in Directory.EnumerateFiles(directory))if(!file.Equals(target,StringComparison.OrdinalIgnoreCase)&&!file.Equals(temporary,StringComparison.OrdinalIgnoreCase))try{File.Delete(file);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){}
        // The cheap length check comes first, so a wrong-size file is never hashed.
        if(File.Exists(target)&&new FileInfo(target).Length==size&&await HashFileAsync(target,token)==sha256)
        {
            progress?.Invoke(size,size);
            return target;
        }
        File.Delete(target);
        var offset=File.Exists(temporary)?new FileInfo(temporary).Length:0L;
        // A partial file longer than size cannot be a valid prefix, so the download restarts from
        // zero.
        if(offset>size){File.Delete(temporary);offset=0;}
        // When offset equals size, the network step is skipped and only the hash check runs.
        if(offset<size)
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,source);
            if(offset>0)request.Headers.Range=new(offset,null);
            using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
            // A server that ignores Range answers 200 with the full body; for example, offset 4000
            // resets to 0, and FileMode.Create then truncates instead of appending.
            if(offset>0&&response.StatusCode!=HttpStatusCode.PartialContent)offset=0;
            response.EnsureSuccessStatusCode();
            // Example: 4000 bytes already on disk plus a Content-Length of 6000 gives 10000, which
            // must equal size; without a length, size is assumed.
            var total = response.Content.Headers.ContentLength is { } length ? offset + length : size;
            if(total!=size)throw new InvalidDataException(LiteralStrings.dt());
            await using var input=await response.Content.ReadAsStreamAsync(token);
            await using var output=new FileStream(temporary,offset>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None,65536);
            var buffer=new byte[65536];
            var reportTimer=Stopwatch.StartNew();
            progress?.Invoke(offset,size);
            using var readTimeout=CancellationTokenSource.CreateLinkedTokenSource(token);
            while(true)
            {
                // Re-armed before each read, so the 90-second limit applies per read rather than
                // to the whole download.
                readTimeout.CancelAfter(TimeSpan.FromSeconds(90));
                int n;
                try{
                    n=await input.ReadAsync(buffer,readTimeout.Token);
                }catch(OperationCanceledException) when(!token.IsCancellationRequested)
                {
                    // Convert only a cancellable-stream read timeout into a retryable transport fault.
                    throw new IOException(LiteralStrings.dU());
                }
                if(n==0)break;
                if(offset+n>size)throw new InvalidDataException(LiteralStrings.du());
                await output.WriteAsync(buffer.AsMemory(0,n),token);
                offset+=n;
                // Progress is throttled to roughly every 100 ms, but is always reported on
                // completion.
                if(reportTimer.ElapsedMilliseconds>=100||offset==size)
                {
                    reportTimer.Restart();
                    progress?.Invoke(offset,size);
                }
            }
        }
        // An early end of stream leaves the partial file in place for a later resume.
        if(offset!=size)throw new IOException(LiteralStrings.dV());
        // On a mismatch the partial file is deleted, since its bytes cannot be reused.
        if(await HashFileAsync(temporary,token)!=sha256)
        {
            File.Delete(temporary);
            throw new InvalidDataException(LiteralStrings.dv());
        }
        File.Move(temporary,target,true);
        return target;
    }

    private static async Task<string> HashFileAsync(string path,CancellationToken token)
    {
        // Uses a 1 MiB buffer with sequential-scan hinting for whole-file hashing.
        await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1048576,FileOptions.SequentialScan|FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream,token)).ToLowerInvariant();
    }
}
