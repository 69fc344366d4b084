using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace App.Security;

/// <summary>
/// Stages the application's own update in a folder under the profile and
/// hands out verified copies of the staged installer.
/// </summary>
public static partial class UpdateManager
{
    /// <summary>Folder name under the profile directory.</summary>
    public const string FolderName = "AppUpdate";

    /// <summary>Name of the desired-state notice inside that folder.</summary>
    public const string NoticeName = "latest.json";

    /// <summary>
    /// Upper bound on the marker in bytes, shared by the download, cleanup and lookup paths so a
    /// marker written by one is always readable by the others.
    /// </summary>
    private const int MaxNoticeBytes = 16384;

    /// <summary>The folder that holds the staged update.</summary>
    public static string GetUpdateFolder(string profile) => Path.Combine(profile, FolderName);

    /// <summary>
    /// Downloads the installer that <paramref name="notice"/> names into the
    /// update folder and then writes <paramref name="signed"/> beside it as
    /// the marker. Does nothing when the notice is incomplete, the signed
    /// bytes are empty or too large, or the same marker and an installer of
    /// the signed size are already there.
    /// </summary>
    public static async Task DownloadAndVerifyAsync(
        string profile,
        HttpClient http,
        UpdateInfo notice,
        byte[] signed,
        CancellationToken token)
    {
        // Null-conditional reads keep a null notice from throwing here; the null check that
        // follows then returns early.
        var url = notice?.File;
        var sha = notice?.Sha256;
        // A notice without a file, hash or positive size cannot be checked later, so nothing is
        // staged from it.
        if (notice is null || url is null || sha is null || notice.Size <= 0)
        {
            return;
        }

        // The notice JSON is small. Anything bigger than the cap or empty is
        // refused.
        if (signed.Length > MaxNoticeBytes || signed.Length == 0)
        {
            return;
        }

        var folder = GetUpdateFolder(profile);
        // The installer file name comes from the version alone, so two notices of one version
        // share the same installer path.
        var installer = Path.Combine(folder, UpdateFiles.GetInstallerFileName(notice.Version));
        var marker = Path.Combine(folder, NoticeName);
        // Skips the download only when both files exist, the installer already has the signed size
        // and the marker bytes equal the new signed bytes exactly.
        if (File.Exists(marker)
            && File.Exists(installer)
            && new FileInfo(installer).Length == notice.Size
            && File.ReadAllBytes(marker).AsSpan().SequenceEqual(signed))
        {
            return;
        }

        // The file names the version, but only the bytes decide: a different
        // notice of the same version must not keep the old marker.
        if (File.Exists(marker))
        {
            // Removing the marker first means an interrupted or failed download leaves no marker
            // pointing at an installer that does not match it.
            File.Delete(marker);
        }

        // The hash and size are passed on so the download itself can be checked against the
        // notice.
        await UpdateFiles.DownloadFileAsync(http, new Uri(url), sha, notice.Size, installer, null, token);

        // Marker last, after the download has completed.
        PathAcl.WriteAtomic(marker, signed);
    }

    /// <summary>
    /// Removes a marker that is too large, unreadable or not newer than
    /// <paramref name="running"/>, and installers of versions not newer than
    /// it. Anything else in the folder is left alone; a folder left empty is
    /// removed.
    /// </summary>
    public static void CleanOldInstallers(string profile, Version running)
    {
        // Cleanup is best effort: IO and access errors end it quietly and leave the rest of the
        // folder as it was.
        try
        {
            var folder = GetUpdateFolder(profile);
            if (!Directory.Exists(folder))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(file);
                var stale = false;

                // The marker name is compared without regard to case, matching how file names are
                // resolved on Windows.
                if (name.Equals(NoticeName, StringComparison.OrdinalIgnoreCase))
                {
                    // Size before reading: a marker is small.
                    stale = new FileInfo(file).Length <= MaxNoticeBytes
                        ? UpdateClient.Deserialize(File.ReadAllBytes(file)) is not { } state || state.Version <= running
                        : true;
                }
                else
                {
                    // Only file names matching the installer pattern are considered, so unrelated
                    // files in the folder are never deleted.
                    var match = InstallerPattern().Match(name);
                    if (match.Success)
                    {
                        // A version group that does not parse is stale as well; for example 1.2.3
                        // with 1.2.3 running is removed, because equal counts as not newer.
                        stale = !Version.TryParse(match.Groups[1].Value, out var version)
                            || version <= running;
                    }
                }

                if (stale)
                {
                    File.Delete(file);
                }
            }

            // Checked after the deletions, so a folder emptied by this pass is removed in the same
            // call.
            if (!Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Group 1 holds the three-part version; the optional .part suffix makes unfinished downloads
    /// match too, so they get cleaned up.
    /// </summary>
    [GeneratedRegex("^ZENLALOR-2027-Setup-(\\d+\\.\\d+\\.\\d+)\\.exe(\\.part)?$", RegexOptions.IgnoreCase)]
    private static partial Regex InstallerPattern();

    /// <summary>
    /// The newest staged update across the profiles under
    /// <paramref name="profile"/>, or <c>null</c>. A profile counts only when
    /// its marker is small enough, passes the access check, parses to a
    /// complete notice newer than <paramref name="running"/>, and an
    /// installer of exactly that version sits beside it at exactly the
    /// signed size.
    /// </summary>
    public static UpdateCandidate? FindNewestCandidate(string profile, Version running)
    {
        UpdateCandidate? best = null;

        try
        {
            // Each subdirectory of profile is treated as a separate profile with its own update
            // folder.
            foreach (var folder in Directory.EnumerateDirectories(profile))
            {
                try
                {
                    var path = GetUpdateFolder(folder);
                    var marker = Path.Combine(path, NoticeName);
                    // The size check comes before the access check and the read, so an oversized
                    // marker is never loaded.
                    if (!File.Exists(marker) || new FileInfo(marker).Length > MaxNoticeBytes)
                    {
                        continue;
                    }

                    // Any exception besides IO or access errors passes through this loop and ends
                    // the whole search.
                    PathAcl.Require(marker);

                    var notice = UpdateClient.Deserialize(File.ReadAllBytes(marker));
                    if (notice is null || notice.File is null || notice.Sha256 is null
                        || notice.Size <= 0 || notice.Version <= running)
                    {
                        continue;
                    }

                    var installer = Path.Combine(path, UpdateFiles.GetInstallerFileName(notice.Version));
                    // The installer must have exactly the signed size; a shorter or longer file
                    // skips this profile.
                    if (!File.Exists(installer) || new FileInfo(installer).Length != notice.Size)
                    {
                        continue;
                    }

                    // A strict greater-than keeps the first profile found when two carry the same
                    // version.
                    if (best is null || notice.Version > best.Notice.Version)
                    {
                        best = new UpdateCandidate(notice, installer);
                    }
                }
                catch (Exception ex)
                    when (ex is IOException or UnauthorizedAccessException)
                {
                    // One unreadable profile does not hide the others.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return best;
    }

    /// <summary>
    /// The copy that is actually executed: the staged installer is copied to
    /// <paramref name="target"/> as <c>.part</c>, hashed while it is being
    /// read (one pass), compared with the signed size and hash, and moved
    /// under its final name only when they match. The staged file stays as it
    /// was. Returns the verified copy's path; throws when the notice is
    /// incomplete or the copy does not match.
    /// </summary>
    public static string CopyVerifiedInstaller(UpdateCandidate candidate, string target)
    {
        var notice = candidate.Notice;
        // Checked again here because the candidate may have been built without going through
        // FindNewestCandidate.
        if (notice?.Sha256 is not { } sha || notice.Size <= 0)
        {
            throw new InvalidDataException(LiteralStrings.X());
        }

        PathAcl.Require(candidate.Installer);
        // The full path is resolved first so a relative target still yields a parent directory to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);

        // Writing under a .part name keeps an unverified copy from ever sitting at the final
        // target path.
        var part = target + ".part";
        string actual;
        long done = 0;

        try
        {
            using (var source = new FileStream(
                candidate.Installer, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            {
                // The length is read from the open handle, not from an earlier check, so it refers
                // to the file actually being copied.
                if (source.Length != notice.Size)
                {
                    throw new InvalidDataException(LiteralStrings.Y());
                }

                using var destination = new FileStream(
                    part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[1 << 20];
                int read;

                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    done += read;
                    // Stops once more bytes arrive than were signed, without copying the excess.
                    if (done > notice.Size)
                    {
                        // Grew between the size check and the read.
                        throw new InvalidDataException(LiteralStrings.y());
                    }

                    hash.AppendData(buffer, 0, read);
                    destination.Write(buffer, 0, read);
                }

                // Flushing to disk before the move means the renamed file holds the whole verified
                // content.
                destination.Flush(true);
                actual = Convert.ToHexString(hash.GetHashAndReset());
            }
        }
        catch
        {
            try
            {
                File.Delete(part);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }

            throw;
        }

        // A file that shrank shows up here as fewer bytes than signed; the hash comparison ignores
        // case because ToHexString returns upper case.
        if (done != notice.Size
            || !actual.Equals(sha, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidDataException(LiteralStrings.Z());
        }

        // Overwrites an existing target, so a rerun replaces an earlier copy.
        File.Move(part, target, true);
        return target;
    }

    /// <summary>A staged update found in a profile.</summary>
    public sealed record UpdateCandidate(UpdateInfo Notice, string Installer);
}
