/*
 * Downloads, verifies and launches an update installer, and provides static helpers for the update
 * path and its host. PrepareUpdateAsync calls the injected delegates in order: check for a
 * manifest, download the installer, wait while isBusy or (unless the build is old enough to force)
 * isBlocked holds, re-verify size and SHA-256, then pass the file to runInstaller. Every exit
 * reports progress and returns a status string. StartIdleMonitor keeps a named per-session event
 * set while input is idle, and IsOtherSessionBusy reads those events. Files shared on disk live
 * under Root.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Localization;
using Microsoft.Win32;

namespace App.Security;

public sealed class UpdateDownloader
{
    public const string InstallerArguments = "--silent --system-update";

    /// <summary>
    /// A session counts as idle once no keyboard or mouse input has arrived for this long;
    /// IdleMonitor sets its event past this threshold.
    /// </summary>
    public static readonly TimeSpan UserIdleAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Returns whether the check succeeded and the manifest it found, which may be null when there
    /// is no update.
    /// </summary>
    private readonly Func<CancellationToken, Task<(bool Ok, UpdateInfo? Manifest)>> check;
    private readonly Func<UpdateInfo, string, CancellationToken, Task<string?>> download;
    private readonly Func<bool> isBusy;
    private readonly Func<bool> isBlocked;
    /// <summary>
    /// Gives the time a build was first seen; its age against ForceAfter decides whether isBlocked
    /// is ignored.
    /// </summary>
    private readonly Func<UpdateInfo, DateTimeOffset> getFirstSeen;
    /// <summary>
    /// Receives the installer path and its argument string.
    /// </summary>
    private readonly Action<string, string> runInstaller;
    private readonly Action<string> report;
    private readonly string downloadRoot;

    [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    public UpdateDownloader(
        Func<CancellationToken, Task<(bool Ok, UpdateInfo? Manifest)>> check,
        Func<UpdateInfo, string, CancellationToken, Task<string?>> download,
        Func<bool> isBusy,
        Func<bool> isBlocked,
        Func<UpdateInfo, DateTimeOffset> getFirstSeen,
        Action<string, string> runInstaller,
        Action<string> report,
        string downloadRoot)
    {
        this.check = check;
        this.download = download;
        this.isBusy = isBusy;
        this.isBlocked = isBlocked;
        this.getFirstSeen = getFirstSeen;
        this.runInstaller = runInstaller;
        this.report = report;
        this.downloadRoot = downloadRoot;
    }

    /// <summary>
    /// Total time the install may be postponed by busy or blocked conditions before
    /// PrepareUpdateAsync gives up; with the default 60-second poll that is about 240 checks.
    /// </summary>
    public TimeSpan IdleWait { get; init; } = TimeSpan.FromHours(4);
    public TimeSpan IdlePoll { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Age (since the version was first seen) after which the blocking condition no longer
    /// postpones the install.
    /// </summary>
    public TimeSpan ForceAfter { get; init; } = TimeSpan.FromDays(2);

    public async Task<string> PrepareUpdateAsync(CancellationToken token)
    {
        (bool Ok, UpdateInfo? Manifest) result = await this.check(token).ConfigureAwait(false);
        // Each case returns early; only a successful check with a manifest that has File, Sha256
        // and a positive Size falls through. A Size of 0, the record default, counts as
        // incomplete.
        switch (result)
        {
            case (false, _):
                this.report(LiteralStrings.GetString378());
                return LiteralStrings.GetString379();
            case (true, null):
                this.report(LiteralStrings.GetString380());
                return LiteralStrings.GetString381();
            case (true, { File: null } or { Sha256: null } or { Size: <= 0 }):
                this.report(LiteralStrings.GetString382() + result.Manifest.Version.ToString(3)
                    + LiteralStrings.GetString383());
                return LiteralStrings.GetString384();
        }
        // Non-null here because the switch returned for every null-manifest case.
        UpdateInfo manifest = result.Manifest;
        this.report(LiteralStrings.GetString385() + manifest.Version.ToString(3));
        string? file;
        try
        {
            // The download target is downloadRoot joined with the version's installer name; the
            // delegate returns the path it actually wrote, which can be null.
            file = await this.download(manifest, Path.Combine(this.downloadRoot, UpdateFiles.GetInstallerFileName(manifest.Version)), token)
                .ConfigureAwait(false);
        }
        catch (UpdateException e)
        {
            this.report(e.Message);
            return LiteralStrings.GetString386();
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException
                                  or UnauthorizedAccessException or COMException)
        {
            this.report(LiteralStrings.GetString387() + e.Message);
            return LiteralStrings.GetString388();
        }

        // Example: first seen 3 days ago with ForceAfter of 2 days gives true, so only isBusy can
        // still postpone the install.
        bool forced = DateTimeOffset.UtcNow - this.getFirstSeen(manifest) >= this.ForceAfter;
        DateTime deadline = DateTime.UtcNow + this.IdleWait;
        string? waitReason = null;
        while (true)
        {
            // Busy takes precedence over blocked. A null result means nothing is holding the
            // install back.
            string? waiting = this.isBusy() ? LiteralStrings.GetString390()
                : !forced && this.isBlocked() ? LiteralStrings.GetString389()
                : null;
            if (waiting is null)
            {
                break;
            }
            // A reason is reported only when it changes, so hours of polling produce one line per
            // change rather than one per poll.
            if (waiting != waitReason)
            {
                this.report(LiteralStrings.GetString391() + waiting);
                waitReason = waiting;
            }
            // The deadline is checked only while still waiting, so a condition that clears after
            // the deadline still proceeds to install.
            if (DateTime.UtcNow >= deadline)
            {
                this.report(LiteralStrings.GetString392());
                return LiteralStrings.GetString393();
            }
            // Cancelling the token ends the delay with an OperationCanceledException that is not
            // caught here.
            await Task.Delay(this.IdlePoll, token).ConfigureAwait(false);
        }

        if (forced)
        {
            this.report(LiteralStrings.GetString394() + this.ForceAfter.TotalDays + LiteralStrings.GetString395());
        }

        // The file is verified after the wait, which can last hours, so a change on disk in that
        // time is caught. A null path fails File.Exists. A size mismatch skips hashing, and Sha256
        // is non-null because the switch excluded null.
        if (!File.Exists(file) || new FileInfo(file).Length != manifest.Size || !Matches(file, manifest.Sha256!))
        {
            try
            {
                // Deletion failures are ignored so the failure status is still returned.
                if (file is not null) File.Delete(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
            this.report(LiteralStrings.GetString396());
            return LiteralStrings.GetString388();
        }

        this.report(LiteralStrings.GetString397() + manifest.Version.ToString(3));
        this.runInstaller(file, LiteralStrings.GetString398());
        return LiteralStrings.GetString399();
    }

    /// <summary>Hex comparison of the file's SHA-256.</summary>
    private static bool Matches(string path, string expected)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1048576, FileOptions.SequentialScan);
        // Convert.ToHexString yields upper-case hex, and the case-insensitive comparison also
        // accepts lower-case manifest hashes.
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lies under the machine-wide application data folder, so every user session and the service
    /// resolve the same path.
    /// </summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        LiteralStrings.GetString3(), LiteralStrings.GetString4(), LiteralStrings.GetString5());

    /// <summary>Creates the staging directory below <see cref="Root"/>; a root that is not owned
    /// by LocalSystem or Administrators is deleted first.</summary>
    public static string GetStagingDirectory()
    {
        string root = Root;
        UpdateService.EnsureRoot(root);
        if (Directory.Exists(root))
        {
            // If the existing root's owner is neither LocalSystem nor the Administrators group, or
            // cannot be read as a SID, the whole tree is removed before it is reused. Errors from
            // the owner lookup or the delete propagate.
            SecurityIdentifier? owner = new DirectoryInfo(root)
                .GetAccessControl(AccessControlSections.Owner)
                .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner is null ||
                (!owner.IsWellKnown(WellKnownSidType.LocalSystemSid) &&
                 !owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
            {
                Directory.Delete(root, recursive: true);
            }
        }
        UpdateService.EnsureCleanTree(root);
        string dir = Path.Combine(root, LiteralStrings.GetString6());
        UpdateService.EnsureRoot(dir);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void AppendLog(string message)
    {
        try
        {
            string path = Path.Combine(Root, LiteralStrings.GetString7());
            // Keeping the last 299 lines and appending one caps the log at 300. For example, 500
            // lines become 299, then 300.
            List<string> lines = File.Exists(path) ? [.. File.ReadAllLines(path).TakeLast(299)] : [];
            lines.Add(DateTime.Now.ToString(LiteralStrings.GetString8())
                + LiteralStrings.GetString9() + message);
            File.WriteAllLines(path, lines);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static bool IsAutoUpdateEnabled()
    {
        try
        {
            using RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = view.OpenSubKey(LiteralStrings.GetString10());
            // Only an integer value of 0 disables updates. A missing key, a missing value, a
            // non-integer value or a read error all count as enabled.
            return key?.GetValue(LiteralStrings.GetString11()) is not int value || value != 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return true;
        }
    }

    public static bool IsInstalledAt(string expected)
    {
        try
        {
            using RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = view.OpenSubKey(LiteralStrings.GetString10());
            string? value = key?.GetValue(LiteralStrings.GetString12()) as string;
            // Both paths are made absolute and lose trailing backslashes before a case-insensitive
            // compare, so "C:\App\" equals "c:\app". A missing or empty value gives false.
            return value is { Length: > 0 }
                   && string.Equals(Path.GetFullPath(value).TrimEnd('\\'), Path.GetFullPath(expected).TrimEnd('\\'),
                       StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    public static bool IsProcessRunning()
    {
        // Each Process is disposed at once; only the count is needed.
        Process[] processes = Process.GetProcessesByName(LiteralStrings.GetString13());
        foreach (Process process in processes)
        {
            process.Dispose();
        }
        return processes.Length != 0;
    }

    public static string GetSessionEventName(int sessionId)
    {
        return LiteralStrings.GetString14() + sessionId.ToString();
    }

    /// <summary>True when a process in another user session has no idle signal, or its signal is
    /// not set.</summary>
    public static bool IsOtherSessionBusy()
    {
        foreach (Process process in Process.GetProcessesByName(LiteralStrings.GetString15()))
        {
            using (process)
            {
                // Processes in session 0 are skipped.
                if (process.SessionId == 0)
                {
                    continue;
                }
                try
                {
                    // Any doubt counts as busy. A missing event, an unset event or an access error
                    // all return true, so false means every matching process outside session 0 has
                    // its idle event set.
                    if (!EventWaitHandle.TryOpenExisting(GetSessionEventName(process.SessionId), out EventWaitHandle? idle))
                    {
                        return true;
                    }
                    using (idle)
                    {
                        if (!idle.WaitOne(0))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception e) when (e is UnauthorizedAccessException or IOException)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Publishes this session's idle state every 30 seconds; null if the signal cannot
    /// be created.</summary>
    public static IDisposable? StartIdleMonitor()
    {
        IdleMonitor monitor = new();
        try
        {
            // Created unsignaled, so the session reads as busy until the first timer tick finds it
            // idle.
            monitor.signal = new EventWaitHandle(false, EventResetMode.ManualReset,
                GetSessionEventName(Process.GetCurrentProcess().SessionId));
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            return null;
        }
        // The timer fires immediately, then every 30 seconds. The returned object owns both the
        // timer and the event.
        return new TimerHandles(
            new System.Threading.Timer(monitor.CheckIdleState, null, TimeSpan.Zero, TimeSpan.FromSeconds(30)),
            monitor.signal);
    }

    /// <summary>
    /// When this exact build was first seen; recorded on the first call, the current time if the
    /// record cannot be read or written.
    /// </summary>
    public static DateTimeOffset GetOrRecordSeenTime(UpdateInfo manifest)
    {
        string path = Path.Combine(Root, LiteralStrings.GetString16());
        // The record is keyed by the three-part version and the hash, so a rebuilt installer with
        // the same version restarts the clock.
        string value = manifest.Version.ToString(3) + LiteralStrings.GetString17() + manifest.Sha256;
        try
        {
            if (File.Exists(path))
            {
                string[]? parts = File.ReadAllText(path).Split('|');
                // A stored time is used only when the file has three fields, the first two match
                // the current build and the third parses as Unix seconds. Otherwise the current
                // time is recorded.
                if (parts is { Length: 3 } && parts[0] + LiteralStrings.GetString17() + parts[1] == value &&
                    long.TryParse(parts[2], out long seconds))
                {
                    return DateTimeOffset.FromUnixTimeSeconds(seconds);
                }
            }
            File.WriteAllText(path, value + LiteralStrings.GetString17() + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        // Reached after a new record is written or when the file cannot be read or written, so
        // such a build is never old enough to force.
        return DateTimeOffset.UtcNow;
    }

    private sealed class TimerHandles : IDisposable
    {
        private readonly IDisposable timer;
        private readonly IDisposable signal;

        public TimerHandles(IDisposable timer, IDisposable signal)
        {
            this.timer = timer;
            this.signal = signal;
        }

        public void Dispose()
        {
            // The timer is disposed first. A callback already running can still touch the disposed
            // event, which CheckIdleState tolerates.
            this.timer.Dispose();
            this.signal.Dispose();
        }
    }

    private sealed class IdleMonitor
    {
        /// <summary>
        /// Assigned by StartIdleMonitor before the timer that calls CheckIdleState is created.
        /// </summary>
        public EventWaitHandle signal = null!;

        internal void CheckIdleState(object? state)
        {
            LastInputInfo info = new() { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
            if (!GetLastInputInfo(ref info))
            {
                return;
            }
            // The unsigned subtraction survives tick-count wraparound. For example, Time
            // 4294967000 cast to int is -296; with TickCount 704 the difference is 1000, giving 1
            // second.
            TimeSpan idle = TimeSpan.FromMilliseconds((uint)(Environment.TickCount - (int)info.Time));
            try
            {
                if (idle >= UserIdleAfter)
                {
                    this.signal.Set();
                }
                else
                {
                    this.signal.Reset();
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Matches the Win32 LASTINPUTINFO layout. Size must hold the struct size before
    /// GetLastInputInfo is called, and Time is the tick count of the last input.
    /// </summary>
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }
}
