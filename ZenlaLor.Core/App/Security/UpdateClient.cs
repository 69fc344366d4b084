/*
 * Builds a signed update request by writing version, URL, issue time and optional file details as
 * compact JSON. It signs that payload with ECDSA over SHA-256 after prefixing the fixed Domain
 * tag, then wraps the base64 payload and base64 signature in a second JSON object. The update
 * check forwards to FetchManifestAsync and drops its third result.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace App.Security;

public static partial class UpdateClient
{
    public static readonly Uri Endpoint = new(LiteralStrings.U());

    /// <summary>
    /// The tag ends in a NUL byte, which marks where the tag stops and the payload starts.
    /// </summary>
    private static ReadOnlySpan<byte> Domain => "ZENLALOR/app-latest/v1\0"u8;

    /// <summary>
    /// Returns a new array holding the tag followed by the payload; with the 23-byte tag, a
    /// 100-byte payload gives 123 bytes.
    /// </summary>
    private static byte[] WithDomain(byte[] payload)
    {
        var data = new byte[Domain.Length + payload.Length];
        Domain.CopyTo(data);
        payload.CopyTo(data, Domain.Length);
        return data;
    }

    public static byte[] CreateSignedRequest(ECDsa key,System.Version version,string url,DateTimeOffset issued,string? file=null,string? sha256=null,long size=0)
    {
        // The url must start with the required prefix (ordinal comparison) and parse as an
        // absolute URI.
        if(!url.StartsWith(LiteralStrings.m(),StringComparison.Ordinal)||!Uri.TryCreate(url,UriKind.Absolute,out _))throw new ArgumentException(LiteralStrings.N());
        // The file checks apply only when file is given: the same URL rules, exactly 64 hex
        // characters for sha256, and a positive size; otherwise sha256 and size are ignored.
        if(file is not null&&(!file.StartsWith(LiteralStrings.m(),StringComparison.Ordinal)||!Uri.TryCreate(file,UriKind.Absolute,out _)||sha256 is null||sha256.Length!=64||!sha256.All(Uri.IsHexDigit)||size<=0))throw new ArgumentException(LiteralStrings.n());
        using var payloadStream=new MemoryStream();
        using(var writer=new Utf8JsonWriter(payloadStream))
        {
            writer.WriteStartObject();
            writer.WriteString(LiteralStrings.O(),LiteralStrings.o());
            // Writes major.minor.build; Version.ToString(3) throws ArgumentException if the build
            // component is undefined.
            writer.WriteString(LiteralStrings.P(),version.ToString(3));
            writer.WriteString(LiteralStrings.p(),url);
            writer.WriteNumber(LiteralStrings.Q(),issued.ToUnixTimeSeconds());
            if(file is not null)
            {
                writer.WriteString(LiteralStrings.q(),file);
                // Lowercasing means differently cased input digests produce identical signed
                // bytes.
                writer.WriteString(LiteralStrings.R(),sha256!.ToLowerInvariant());
                writer.WriteNumber(LiteralStrings.r(),size);
            }
            writer.WriteEndObject();
        }
        // The inner using block disposes the writer, which flushes it, so the stream is complete
        // before ToArray.
        var payload=payloadStream.ToArray();
        using var envelopeStream=new MemoryStream();
        using(var writer=new Utf8JsonWriter(envelopeStream))
        {
            writer.WriteStartObject();
            writer.WriteString(LiteralStrings.S(),Convert.ToBase64String(payload));
            // The verifier must prepend the same tag before checking, and it can use the embedded
            // base64 bytes directly without re-serializing.
            writer.WriteString(LiteralStrings.s(),Convert.ToBase64String(key.SignData(WithDomain(payload),HashAlgorithmName.SHA256)));
            writer.WriteEndObject();
        }
        return envelopeStream.ToArray();
    }

    public static async Task<(bool Available,UpdateInfo? Release)> CheckForUpdateAsync(System.Net.Http.HttpClient http,System.Version current,CancellationToken token)
    {
        var(available,release,_)=await FetchManifestAsync(http,current,token);return(available,release);
    }
}
