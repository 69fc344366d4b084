/*
 * Manages a product licence against a remote service. Activation downloads a licence and stores
 * it, together with the key and email, as protected files in the data folder. Later calls read
 * those credentials back to verify, release, re-register the licence or fetch the engine package.
 * Status and version checks go through SendRequestAsync, while activation, release and downloads
 * go through DownloadAsync; both post form fields and cap the response size. The public calls run
 * inside Checked, which turns refusals, proxy logins and clock-related certificate failures into
 * InvalidOperationException. A hash marker file lets SyncSignatureAsync skip the server unless the
 * version, key or device changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Localization;
using AppData;
using ZenlaLor.Scanning;

namespace App.Storage;

internal sealed class LicenseClient
{
    private NativeEngine product;
    private string dataFolder;
    private HttpClient http;
    /// <summary>
    /// Progress callback taking bytes received so far and the expected total; DownloadAsync invokes
    /// it only when an expected size is given and the answer is OK.
    /// </summary>
    private Action<long, long>? transfer;
    /// <summary>
    /// Optional hook consulted first by LicenseTimeRejectedOffline; if it returns true, any HTTP
    /// failure reaching that check is reported as a clock problem.
    /// </summary>
    private Func<bool>? certificateDateRejected;
    private bool procuraSelectionFallback;
    internal const string LocalLicenseFileName = "license-local.bin";
    /// <summary>
    /// Both endpoints are built once when the type initializes, so a string-table entry that is not
    /// a valid URI fails on first use of the class.
    /// </summary>
    internal static readonly Uri ActivationEndpoint = new Uri(StringTable.StringAt32());
    internal static readonly Uri StatusEndpoint = new Uri(StringTable.StringAt33());

    public LicenseClient(NativeEngine product, string dataFolder, HttpClient http, Action<long, long>? transfer = null, Func<bool>? certificateDateRejected = null)
    {
        this.product = product;
        this.dataFolder = dataFolder;
        this.http = http;
        this.transfer = transfer;
        this.certificateDateRejected = certificateDateRejected;
    }

    /// <summary>
    /// Besides the hook, a failure counts as clock-related only if the TLS handshake failed and the
    /// engine's Issued time is more than 300 seconds past the local UTC clock. For example, Issued
    /// = now + 600 qualifies, while now + 200 does not.
    /// </summary>
    private bool LicenseTimeRejectedOffline(Exception exception)
    {
        if (certificateDateRejected?.Invoke() == true) return true;
        return exception.InnerException is AuthenticationException && product.Product.Engine.Issued > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300;
    }

    /// <summary>
    /// True only outside local mode and only when both the licence file and the credential file
    /// (the names LicencePath and CredentialPath use) are present.
    /// </summary>
    internal static bool HasLicenseFiles(string folder, bool localActive)
    {
        return !localActive
            && File.Exists(Path.Combine(folder, StringTable.StringAt23()))
            && File.Exists(Path.Combine(folder, StringTable.StringAt24()));
    }

    /// <summary>
    /// Missing files are ignored; an existing file passes through ProtectedFile.PrepareForDelete
    /// before it is removed.
    /// </summary>
    private static void DeleteProtectedFile(string path)
    {
        if (File.Exists(path))
        {
            ProtectedFile.PrepareForDelete(path);
            File.Delete(path);
        }
    }

    /// <summary>
    /// Matching is case-insensitive on one suffix, or on a prefix plus suffix. Reparse points are
    /// skipped, so a link is not removed in place of its target. An IO or access error ends the
    /// sweep silently, which can leave later matching files in place.
    /// </summary>
    internal static void DeleteStaleLicenseFiles(string folder)
    {
        try
        {
            foreach (string path in Directory.EnumerateFiles(folder))
            {
                string name = Path.GetFileName(path);
                bool staleFile = name.EndsWith(StringTable.StringAt25(), StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(StringTable.StringAt26(), StringComparison.OrdinalIgnoreCase) && name.EndsWith(StringTable.StringAt27(), StringComparison.OrdinalIgnoreCase);
                if (staleFile && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                    File.Delete(path);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Drops whitespace and hyphens and uppercases ASCII a–z only, so "ab-cd 12" becomes "ABCD12".
    /// Other characters, including non-ASCII letters, pass through unchanged.
    /// </summary>
    private static string NormalizeKey(string key)
    {
        return new string(key
            .Where(c => c is not ('\t' or '\n' or '\r' or ' ' or '-'))
            .Select(c => c >= 'a' && c <= 'z' ? (char)(c - 32) : c)
            .ToArray());
    }

    /// <summary>
    /// Compares keys after normalization, so "abcd-1234" equals "ABCD 1234".
    /// </summary>
    private static bool KeysMatch(string first, string second)
    {
        return NormalizeKey(first) == NormalizeKey(second);
    }

    /// <summary>
    /// Returns null if the file is missing, unreadable, fails to unprotect or is not valid JSON.
    /// The decrypted buffer is zeroed in every case once unprotection has produced it.
    /// </summary>
    private static Credentials? ReadCredentials(string credentialPath)
    {
        if (!File.Exists(credentialPath))
            return null;
        byte[]? protectedBytes = null;
        try
        {
            protectedBytes = ProtectedFile.Unprotect(File.ReadAllBytes(credentialPath));
            return JsonSerializer.Deserialize<Credentials>(protectedBytes);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
        finally
        {
            if (protectedBytes is not null)
                CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    internal static string AppVersion =>
        (typeof(LicenseClient).Assembly.GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    /// <summary>
    /// The marker holds the SHA-256 hex of the version, normalized key and device joined by a
    /// separator; a matching marker skips the request. The marker is written only after an OK
    /// answer with a parseable body, so any failure retries next time. Network, timeout,
    /// cancellation and file errors are swallowed, so callers never fail here.
    /// </summary>
    private async Task SyncSignatureAsync(Credentials credentials, CancellationToken token)
    {
        try
        {
            string marker = Path.Combine(dataFolder, StringTable.StringAt106());
            string expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppVersion + StringTable.StringAt107() + NormalizeKey(credentials.Code) + StringTable.StringAt107() + product.Product.Device)));
            if (File.Exists(marker) && File.ReadAllText(marker).Trim() == expected) return;
            using CancellationTokenSource limited = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked source cancels after 15 seconds or when the caller's token cancels,
            // whichever comes first.
            limited.CancelAfter(TimeSpan.FromSeconds(15));
            (HttpStatusCode status, JsonDocument? document) = await SendRequestAsync(StringTable.StringAt108(), credentials, limited.Token, AppVersion);
            using JsonDocument? result = document;
            if (status == HttpStatusCode.OK && result is not null) ProtectedFile.WriteAtomic(marker, Encoding.ASCII.GetBytes(expected));
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Posts the action, normalized key, email, device and, if given, the version to the status
    /// endpoint. Returns the status together with the parsed body, or null when the body is not
    /// JSON. The caller owns and must dispose the returned document.
    /// </summary>
    private async Task<(HttpStatusCode, JsonDocument?)> SendRequestAsync(string action, Credentials credentials, CancellationToken token, string? appVersion = null)
    {
        Dictionary<string, string> fields = new Dictionary<string, string>
        {
            [StringTable.StringAt81()] = action,
            [StringTable.StringAt82()] = NormalizeKey(credentials.Code),
            [StringTable.StringAt83()] = credentials.Email,
            [StringTable.StringAt84()] = product.Product.Device
        };
        if (appVersion != null) fields[StringTable.StringAt85()] = appVersion;
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, StatusEndpoint)
        {
            Content = new FormUrlEncodedContent(fields)
        };
        request.Headers.UserAgent.ParseAdd(StringTable.StringAt86());
        using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // A declared length over 8192 bytes is refused before the body is read.
        if (response.Content.Headers.ContentLength > 8192) throw new IOException(StringTable.StringAt87());
        byte[] body = await response.Content.ReadAsByteArrayAsync(token);
        // Checked again after reading because the length header can be absent.
        if (body.Length > 8192) throw new IOException(StringTable.StringAt88());
        JsonDocument? document = null;
        // A body that is not JSON yields a null document instead of an exception, and callers
        // treat that as its own outcome.
        try { document = JsonDocument.Parse(body); }
        catch (JsonException) { }
        return (response.StatusCode, document);
    }

    /// <summary>
    /// Maps the answer onto the states CheckNoticeAsync acts on. Missing credentials, an OK answer
    /// without the flag set to true, or a 403 with any other message give the re-register state. An
    /// OK answer with the flag true gives the flag's own name. A 403 carrying the same rejection
    /// code VerifyLicenseAsync checks gives the delete state. A null body, any other status, or a
    /// network, timeout or IO error gives the unchanged state.
    /// </summary>
    private async Task<string> VerifyVersionAsync(string credentialPath, CancellationToken token)
    {
        Credentials? credentials = ReadCredentials(credentialPath);
        if (credentials is null)
            return StringTable.StringAt101();
        try
        {
            (HttpStatusCode status, JsonDocument? document) = await SendRequestAsync(StringTable.StringAt102(), credentials, token);
            using JsonDocument? result = document;
            if (document is null)
                return StringTable.StringAt103();
            JsonElement root = document.RootElement;
            if (status == HttpStatusCode.OK)
                return root.TryGetProperty(StringTable.StringAt104(), out JsonElement versioned) && versioned.ValueKind == JsonValueKind.True
                    ? StringTable.StringAt104()
                    : StringTable.StringAt101();
            string? message = root.TryGetProperty(StringTable.StringAt53(), out JsonElement error) ? error.GetString() : null;
            return status == HttpStatusCode.Forbidden
                ? message == StringTable.StringAt80() ? StringTable.StringAt105() : StringTable.StringAt101()
                : StringTable.StringAt103();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException)
        {
            return StringTable.StringAt103();
        }
    }

    /// <summary>
    /// A null body, a 5xx status or a 429 throws, so temporary trouble never counts as refusal. The
    /// result is false only for a 403 whose error property equals the rejection code; every other
    /// answer, including other 4xx statuses, counts as valid.
    /// </summary>
    private async Task<bool> VerifyLicenseAsync(Credentials credentials, CancellationToken token)
    {
        (HttpStatusCode status, JsonDocument? document) = await SendRequestAsync(StringTable.StringAt77(), credentials, token);
        using JsonDocument? result = document;
        if (document is null || (int)status >= 500 || status == HttpStatusCode.TooManyRequests)
            throw new HttpRequestException($"{StringTable.StringAt78()}{(int)status}{StringTable.StringAt79()}");
        return !(status == HttpStatusCode.Forbidden
            && document.RootElement.TryGetProperty(StringTable.StringAt53(), out JsonElement error)
            && error.GetString() == StringTable.StringAt80());
    }

    /// <summary>
    /// Reads the blob from the given folder, or from a fixed path under the application directory,
    /// and unprotects it with BlobProtector. Returns it as Base64, or null if the file is absent,
    /// unreadable or unprotects to null. The plain bytes are zeroed afterwards.
    /// </summary>
    internal static string? LoadCachedLicenseBlob(string? folder = null)
    {
        string path = Path.Combine(folder ?? Path.Combine(AppContext.BaseDirectory, StringTable.StringAt28(), StringTable.StringAt29(), StringTable.StringAt30()), StringTable.StringAt31());
        byte[]? blob = null;
        try
        {
            if (!File.Exists(path))
                return null;
            blob = BlobProtector.Unprotect(File.ReadAllBytes(path));
            return blob == null ? null : Convert.ToBase64String(blob);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            if (blob != null)
                CryptographicOperations.ZeroMemory(blob);
        }
    }

    /// <summary>
    /// Follows the same read, unprotect and zero steps as ReadCredentials, but for any folder, and
    /// returns only the email; every handled failure gives null.
    /// </summary>
    internal static string? ReadStoredEmail(string folder)
    {
        string credentialPath = Path.Combine(folder, StringTable.StringAt24());
        if (!File.Exists(credentialPath))
            return null;
        byte[]? protectedBytes = null;
        try
        {
            protectedBytes = ProtectedFile.Unprotect(File.ReadAllBytes(credentialPath));
            Credentials? credentials = JsonSerializer.Deserialize<Credentials>(protectedBytes);
            return credentials?.Email;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
        finally
        {
            if (protectedBytes is not null)
                CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    /// <summary>
    /// The caller's limit applies only to an OK answer; error answers are capped at 65536 bytes.
    /// The body is read in 64 KiB chunks, with the cap checked before each write. Progress is
    /// clamped to expected, so a package larger than the installed one shows as complete until the
    /// stream ends. A non-OK answer is never returned as data.
    /// </summary>
    private async Task<byte[]> DownloadAsync(Dictionary<string, string> fields, int limit, CancellationToken token, long expected = 0)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ActivationEndpoint) { Content = new FormUrlEncodedContent(fields) };
        request.Headers.UserAgent.ParseAdd(StringTable.StringAt86());
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        int respLimit = response.StatusCode == HttpStatusCode.OK ? limit : 65536;
        if (response.Content.Headers.ContentLength > respLimit) throw new IOException(StringTable.StringAt87());
        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var body = new MemoryStream();
        byte[] buffer = new byte[ 65536 ];
        bool showProgress = expected > 0 && response.StatusCode == HttpStatusCode.OK;
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) > 0)
        {
            if (body.Length + read > respLimit) throw new IOException(StringTable.StringAt88());
            await body.WriteAsync(buffer.AsMemory(0, read), token);
            if (showProgress) transfer?.Invoke(Math.Min(body.Length, expected), expected);
        }
        byte[] data = body.ToArray();
        if (response.StatusCode == HttpStatusCode.OK) return data;
        // Fallback code used when the body is not JSON or lacks the error property.
        string code = StringTable.StringAt15();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(data);
            JsonElement root = doc.RootElement;
            code = root.GetProperty(StringTable.StringAt53()).GetString() ?? StringTable.StringAt15();
        }
        catch (JsonException) { }
        catch (KeyNotFoundException) { }
        // Known rejection codes map to a diagnostic message, and two pairs of codes share one
        // diagnostic. Unknown codes fall through to null and are reported as an ordinary HTTP
        // failure carrying the status number.
        string? diagnostic = code == StringTable.StringAt89() || code == StringTable.StringAt90() ? StringTable.StringAt95()
            : code == StringTable.StringAt91() ? StringTable.StringAt96()
            : code == StringTable.StringAt92() ? StringTable.StringAt97()
            : code == StringTable.StringAt93() || code == StringTable.StringAt94() ? StringTable.StringAt98()
            : null;
        if (diagnostic is null) throw new HttpRequestException($"{StringTable.StringAt78()}{(int)response.StatusCode}{StringTable.StringAt79()}");
        // When procuraSelectionFallback is set, the first two code groups also send a product
        // query before the rejection is thrown.
        if (procuraSelectionFallback && (code == StringTable.StringAt89() || code == StringTable.StringAt90()))
            product.QueryJson(StringTable.StringAt99(), StringTable.StringAt15(), StringTable.StringAt15());
        else if (procuraSelectionFallback && code == StringTable.StringAt91())
            product.QueryJson(StringTable.StringAt100(), StringTable.StringAt15(), StringTable.StringAt15());
        // Reason carries the server code and Message carries the diagnostic; Checked forwards only
        // the message.
        throw new LicenseRejectedException(code, diagnostic);
    }

    private string CredentialPath => Path.Combine(dataFolder, StringTable.StringAt24());

    private string LicencePath => Path.Combine(dataFolder, StringTable.StringAt23());

    /// <summary>The activation endpoint's fields: the service operation names the action.</summary>
    private Dictionary<string, string> Fields(string action, Credentials credentials) => new Dictionary<string, string>
    {
        [StringTable.StringAt81()] = action,
        [StringTable.StringAt82()] = NormalizeKey(credentials.Code),
        [StringTable.StringAt83()] = credentials.Email,
        [StringTable.StringAt84()] = product.Product.Device,
        [StringTable.StringAt85()] = AppVersion
    };

    /// <summary>
    /// Runs a server call and turns its failures into the codes the view model reads: a refusal
    /// becomes the rejection prefix and the server's reason, a proxy asking for a login and a
    /// certificate refused for the clock their failure codes.
    /// </summary>
    private async Task<T> Checked<T>(Func<Task<T>> call)
    {
        // Catch order matters: a 407 is reported as a proxy failure before the clock test runs.
        // Other exceptions, and HTTP failures matching neither filter, propagate unchanged.
        try { return await call(); }
        catch (LicenseRejectedException rejected) { throw new InvalidOperationException(StringKeys.ep() + rejected.Message, rejected); }
        catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.ProxyAuthenticationRequired) { throw new InvalidOperationException(FailureCodes.Proxy, error); }
        catch (HttpRequestException error) when (LicenseTimeRejectedOffline(error)) { throw new InvalidOperationException(FailureCodes.Clock, error); }
    }

    /// <summary>
    /// Missing or unreadable credentials throw with just the rejection prefix as the message, the
    /// same prefix Checked puts before server reasons.
    /// </summary>
    private Credentials RequireCredentials() => ReadCredentials(CredentialPath) ?? throw new InvalidOperationException(StringKeys.ep());

    /// <summary>
    /// Removes the licence first, then the credentials, then the leftover files the sweep matches.
    /// </summary>
    private void DeleteLicence()
    {
        DeleteProtectedFile(LicencePath);
        DeleteProtectedFile(CredentialPath);
        DeleteStaleLicenseFiles(dataFolder);
    }

    /// <summary>
    /// Activates the key for the email. The server's licence and the credentials are stored only
    /// after it answers OK, so a refused key leaves the product as it was.
    /// </summary>
    public async Task ActivateAsync(string operation, string code, string email, CancellationToken token)
    {
        Credentials credentials = new Credentials(code, email);
        byte[] licence = await Checked(() => DownloadAsync(Fields(operation, credentials), 65536, token));
        // The body must deserialize as a Licence with the engine's JSON options. Malformed JSON
        // throws, and a literal null is refused, before anything is written.
        if (JsonSerializer.Deserialize<Licence>(licence, EngineDatabase.Json) is null) throw new InvalidDataException();
        // The licence is written before the credentials, so a failure between the two writes
        // leaves a licence without credentials, which HasLicenseFiles reports as absent.
        ProtectedFile.WriteAtomic(LicencePath, ProtectedFile.Protect(licence));
        ProtectedFile.WriteAtomic(CredentialPath, ProtectedFile.Protect(JsonSerializer.SerializeToUtf8Bytes(credentials)));
        // SyncSignatureAsync swallows its own failures, so activation stands even if registration
        // does not reach the server.
        await SyncSignatureAsync(credentials, token);
    }

    /// <summary>The licensed engine package; the installed package's size stands for the progress total.</summary>
    public Task<byte[]> DownloadEngineAsync(CancellationToken token)
    {
        Credentials credentials = RequireCredentials();
        // The installed package's size is the progress total; with no package the total is 0 and
        // no progress is reported.
        long expected = File.Exists(product.PackagePath) ? new FileInfo(product.PackagePath).Length : 0;
        return Checked(() => DownloadAsync(Fields(StringKeys.ab(), credentials), ZenlaLor.Infrastructure.UpdatePackageLoader.MaxPackageBytes, token, expected));
    }

    /// <summary>Asks the server about the stored licence; a refused one is removed.</summary>
    public async Task CheckAsync(CancellationToken token)
    {
        // Without readable credentials nothing is checked and nothing is deleted.
        if (ReadCredentials(CredentialPath) is not { } credentials) return;
        // Network failures propagate as exceptions and keep the licence; only an explicit refusal
        // removes it.
        if (!await Checked(() => VerifyLicenseAsync(credentials, token))) DeleteLicence();
    }

    /// <summary>Frees this device's seat on the server, then removes the licence here.</summary>
    public async Task ReleaseAsync(CancellationToken token)
    {
        // A failed release throws before DeleteLicence, so the local licence stays. Missing
        // credentials skip the server but still clear the local files.
        if (ReadCredentials(CredentialPath) is { } credentials)
            await Checked(() => DownloadAsync(Fields(StringKeys.bn(), credentials), 65536, token));
        DeleteLicence();
    }

    /// <summary>
    /// The hourly notice check: a licence the server rejects is removed; one it does not know
    /// for this version is registered again. An unreachable server changes nothing.
    /// </summary>
    public async Task CheckNoticeAsync(CancellationToken token)
    {
        // The delete state removes the licence, and the re-register state reads the credentials
        // again before syncing. Any other state, including an unreachable server, leaves
        // everything as it was.
        string state = await VerifyVersionAsync(CredentialPath, token);
        if (state == StringTable.StringAt105()) DeleteLicence();
        else if (state == StringTable.StringAt101() && ReadCredentials(CredentialPath) is { } credentials) await SyncSignatureAsync(credentials, token);
    }

    /// <summary>
    /// Serialized as JSON into the credential file. The code is stored as entered and normalized
    /// only when sent.
    /// </summary>
    private sealed record Credentials(string Code, string Email);

    /// <summary>
    /// Carries the server's rejection code in Reason and the diagnostic text as the exception
    /// message.
    /// </summary>
    private sealed class LicenseRejectedException : InvalidOperationException
    {
        private readonly string reason;
        public LicenseRejectedException(string reason, string message) : base(message) => this.reason = reason;
        public string Reason => reason;
    }
}
