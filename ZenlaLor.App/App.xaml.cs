using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using AppData;
using IconRendering;
using ZenlaLor.App.ViewModels;

namespace ZenlaLor.App;

public partial class App : Application
{
    private Mutex? _instanceMutex;
    private bool _restarting;            // Set while this process is coming down for a restart.
    private static readonly string ScanPrefix = StringKeys.f();
    private const string ShowEventName = @"Local\ZENLALOR-2027-Show";
    private const string OpenEventPrefix = "ZENLALOR-2027-Open-";
    private const string SystemUpdateArgument = "--prepare-update";
    private IDisposable? _idleMonitor;
    private readonly Stopwatch _uptime = Stopwatch.StartNew();
    private readonly List<EventWaitHandle> _signals = new(); // Events the signal listeners wait on.

    // Lets whichever process receives a request bring its window to the front.
    [return: MarshalAs(UnmanagedType.Bool)]
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    // Registers the command line the system uses to relaunch the application after a crash or an update.
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string? commandLineArgs, int flags);

    // Starts the shell, hands it a pending update file or scan, then opens the page the command
    // line asked for. A smoke-test folder goes through the main flow instead.
    private static async Task StartShellAsync(ShellController shell, string? smokeFolder, bool startHidden,
        string? page = null, string? update = null, string? scan = null)
    {
        try
        {
            // Any page, smoke folder or explicit request starts the shell hidden; the page is
            // shown by the navigation below.
            await shell.StartAsync(startHidden || smokeFolder != null || page != null);

            // Neither call is awaited, so their failures are not caught by the handler below.
            if (update != null) shell.ApplyUpdateFileAsync(update);
            if (scan != null) shell.ScanPathWhenReadyAsync(scan);

            if (smokeFolder == null && (page == StringKeys.S() || page == StringKeys.BL() || page == StringKeys.Bl() || page == StringKeys.BM() || page == StringKeys.R()))
                shell.Navigate(page);
            else if (smokeFolder == null && page != null && (page == StringKeys.Bm() || page.StartsWith(StringKeys.BN(), StringComparison.Ordinal)))
                shell.ShowSettings(page.Length > 9 ? page[9..] : StringKeys.Bn());

            if (smokeFolder != null) await WindowTools.RunSmokeFlowAsync(shell, smokeFolder);
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            // Any startup failure is shown and the application keeps running.
            MessageBox.Show(ex.Message, StringKeys.N(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
#pragma warning restore CA1031
    }

    // Shows the startup error and ends the application with exit code 1.
    private void ReportConflictAndExit()
    {
        MessageBox.Show(Localizer.Current[StringKeys.m()], StringKeys.N(), MessageBoxButton.OK, MessageBoxImage.Error);
        Shutdown(1);
    }

    // After the wait, looks through the application folder for a non-critical file the filter
    // accepts; finding one ends the application.
    private async Task CheckInstallFolderAsync(TimeSpan wait, Func<string, bool> files)
    {
        if (wait > TimeSpan.Zero) await Task.Delay(wait);

        string? found = await Task.Run<string>(() => IntegrityChecker.VerifyIntegrityFiltered(AppContext.BaseDirectory,
            entry => !entry.Critical && files(entry.Path), default));
        // Only critical entries are excluded, so any other accepted file, whatever it is, ends the
        // application.
        if (found != null) ReportConflictAndExit();
    }

    // The system updater's run ends with its exit code. Otherwise one instance runs per user: a
    // second start hands its scan path or update file over the pipe, or raises the show signal,
    // and ends; the first joins the helpers below and starts the shell.
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string[] args = e.Args;
        if (args.Contains(SystemUpdateArgument))
        {
            _ = RunSystemUpdateAsync().ContinueWith(ShutdownWhenDone, TaskScheduler.Default);
            return;
        }

        string? path = ParseScanPath(args);
        // The scan flag names a scan; a file found by its extension alone is an update package.
        string? scan = args.Contains(StringKeys.o()) ? path : null;
        string? update = scan == null ? path : null;
        string instance = OpenEventPrefix + Environment.UserName;
        _instanceMutex = new Mutex(true, instance, out bool first);
        if (!first)
        {
            if (path != null) SendToRunningInstance(instance, update ?? ScanPrefix + scan);
            else if (EventWaitHandle.TryOpenExisting(ShowEventName, out EventWaitHandle? show))
                using (show) show.Set();
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        _idleMonitor = UpdateDownloader.StartIdleMonitor();
        string? smokeFolder = ParseFolderArgument(args);
        ShellController shell = new(new MainViewModel(smokeFolder == null), smokeFolder != null);
        InstallCrashRecovery(shell, args);
        ListenForSignal(ShowEventName, shell.OnTrayActivated, false);
        ListenOnPipe(instance, message =>
        {
            if (message.StartsWith(ScanPrefix, StringComparison.Ordinal)) _ = shell.ScanPathWhenReadyAsync(message[ScanPrefix.Length..]);
            else _ = shell.ApplyUpdateFileAsync(message);
        });
        foreach (string id in ProductCatalog.All.Where(entry => entry.Pack != null).Select(entry => entry.Id).Distinct())
            CheckForExistingInstance(id);
        string? page = args.Length > 0 && !args[0].StartsWith(StringKeys.P(), StringComparison.Ordinal) ? args[0] : null;
        _ = StartShellAsync(shell, smokeFolder, args.Contains(StringKeys.n()), page, update, scan);
    }

    // The system updater: the newest installer staged in any profile is copied, verified, into the
    // staging folder and run once the sessions are idle, while the auto-update policy allows it and
    // this is the installed copy.
    private static async Task<int> RunSystemUpdateAsync()
    {
        if (!UpdateDownloader.IsAutoUpdateEnabled() || !UpdateDownloader.IsInstalledAt(AppContext.BaseDirectory)) return 0;
        Version running = typeof(App).Assembly.GetName().Version!;
        UpdateManager.UpdateCandidate? candidate = null;
        UpdateDownloader downloader = new(
            _ => Task.Run(() => (true, (candidate = UpdateManager.FindNewestCandidate(DataPaths.Profiles, running))?.Notice)),
            (_, target, _) => Task.Run<string?>(() => UpdateManager.CopyVerifiedInstaller(candidate!, target)),
            UpdateDownloader.IsOtherSessionBusy,
            UpdateDownloader.IsProcessRunning,
            UpdateDownloader.GetOrRecordSeenTime,
            (file, arguments) => Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })?.Dispose(),
            UpdateDownloader.AppendLog,
            UpdateDownloader.GetStagingDirectory());
        UpdateDownloader.AppendLog(await downloader.PrepareUpdateAsync(CancellationToken.None));
        return 0;
    }

    // Registers for a system restart and relaunches the application on an unhandled exception.
    private void InstallCrashRecovery(ShellController shell, string[] args)
    {
        // Flags 0 leaves the system's default restart conditions in place.
        RegisterApplicationRestart(StringKeys.n(), 0);
        DispatcherUnhandledException += (_, _) => RestartAfterCrash(shell);
        AppDomain.CurrentDomain.UnhandledException += (_, _) => RestartAfterCrash(null);
    }

    // Starts a fresh instance and ends this one, unless the shell is already exiting or the
    // application has run for less than a minute.
    private void RestartAfterCrash(ShellController? shell)
    {
        // Re-entry is blocked by _restarting, and a crash within the first minute of uptime never
        // relaunches, so a fault during startup cannot loop into endless restarts.
        if (_restarting || (shell != null && shell.Exiting) || _uptime.Elapsed < TimeSpan.FromSeconds(60))
            return;

        _restarting = true;
        try { shell?.HideTrayIcon(); }
#pragma warning disable CA1031
        catch (Exception) { }
#pragma warning restore CA1031

        // The mutex is released before the new process starts so the fresh instance can claim it;
        // ApplicationException covers the case where this thread does not own it.
        try { _instanceMutex?.ReleaseMutex(); }
        catch (Exception ex) when (ex is ApplicationException or ObjectDisposedException) { }

        try
        {
            ProcessStartInfo startInfo = new(Environment.ProcessPath!, StringKeys.n()) { UseShellExecute = false };
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }

        // Exit code 1 ends the process at once, skipping OnExit, so the idle monitor and mutex are
        // not disposed here.
        Environment.Exit(1);
    }

    // The folder named after the folder argument, as a full path.
    private static string? ParseFolderArgument(string[] args)
    {
        int index = Array.IndexOf(args, StringKeys.O());
        if (index < 0 || index + 1 >= args.Length) return null;
        string folder = args[index + 1].Trim().Trim('"');
        // A drive root given bare means that drive, not the process's working directory on it.
        if (folder.Length == 2 && folder[1] == ':') folder = folder + Path.DirectorySeparatorChar;
        if (folder.Length == 0) return null;
        try { return Path.GetFullPath(folder); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    // Listens on a named event; each signal runs the action on the interface thread.
    private void ListenForSignal(string name, Action action, bool once)
    {
        EventWaitHandle signal;
        try { signal = new EventWaitHandle(false, EventResetMode.AutoReset, name); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            // A name that cannot be created or opened leaves this signal with no listener and no
            // error.
            return;
        }
        // Kept in the list so the handle stays referenced while its listener thread waits on it.
        _signals.Add(signal);

        new Thread(() =>
        {
            try
            {
                do
                {
                    // With an auto-reset event each set wakes one wait, so signals that arrive
                    // while the action is still queued collapse into one.
                    signal.WaitOne();
                    Dispatcher.BeginInvoke(action);
                }
                while (!once);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or AbandonedMutexException or InvalidOperationException)
            {
                // The signal was closed; the listener ends.
            }
        })
        { IsBackground = true, Name = name }.Start();
    }

    // The path a scan command line argument names.
    private static string? ParseScanPath(string[] args)
    {
        string? path = null;
        for (int i = 0; i < args.Length && path == null; i++)
        {
            if (args[i] == StringKeys.o())
            {
                // The scan flag with nothing after it ends the search with no path, even if an
                // earlier argument matched the extension.
                if (i + 1 >= args.Length) break;
                path = args[i + 1];
                break;
            }

            // A later argument with the matching extension replaces nothing, since the loop stops
            // as soon as a path is set.
            if (!args[i].StartsWith(StringKeys.P(), StringComparison.Ordinal) &&
                args[i].EndsWith(StringKeys.p(), StringComparison.OrdinalIgnoreCase))
                path = args[i];
        }

        if (string.IsNullOrWhiteSpace(path)) return null;
        // A relative path would point somewhere else for the instance that receives it.
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    [STAThread]
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.12.0")]
    public static void Main()
    {
        App app = new App();
        app.InitializeComponent();
        app.Run();
    }

    // Sends one message to the already-open instance over its named pipe.
    private static void SendToRunningInstance(string pipeName, string message)
    {
        try
        {
            // -1 lets any process take the foreground, since the receiver's id is not known here.
            AllowSetForegroundWindow(-1); // Lets the receiving instance bring its window to the front.
            using NamedPipeClientStream pipe = new(StringKeys.Q(), pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to 5000 ms for the pipe; a timeout is swallowed, so the message is lost
            // without notice.
            pipe.Connect(5000);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(message);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The instance is not there after all; there is no one to report to.
        }
    }

    // Serves a current-user pipe; each message naming a full path is handed to the action on
    // the interface thread.
    private void ListenOnPipe(string name, Action<string> open)
    {
        new Thread(() =>
        {
            byte[] buffer = new byte[65536];
            while (true)
            {
                try
                {
                    using NamedPipeServerStream server = new(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                    server.WaitForConnection();
                    int length = 0;
                    int read;
                    // Reads until the client closes its end or 65536 bytes arrive; anything past
                    // the buffer is dropped, and the message is taken as what was read so far.
                    while (length < buffer.Length && (read = server.Read(buffer, length, buffer.Length - length)) > 0)
                        length += read;

                    string message = System.Text.Encoding.UTF8.GetString(buffer, 0, length).Trim();
                    string path = message.StartsWith(StringKeys.f(), StringComparison.Ordinal)
                        ? message.Substring(StringKeys.f().Length)
                        : message;
                    // Only the text after the optional prefix must be a fully qualified path, yet
                    // the whole message, prefix included, is passed on so the action can tell the
                    // kinds apart.
                    if (path.Length > 0 && Path.IsPathFullyQualified(path))
                        Dispatcher.BeginInvoke(new Action(() => open(message)));
                }
                catch (IOException)
                {
                    // An IOException, such as a client that disconnected mid-read, pauses half a
                    // second and serves again instead of ending the listener.
                    Thread.Sleep(500);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or ObjectDisposedException or InvalidOperationException)
                {
                    // These errors end the loop for good; the pipe is not served again in this
                    // process.
                    break;
                }
            }
        })
        { IsBackground = true, Name = name }.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _idleMonitor?.Dispose();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }

    // Ends the application with the task's result, or 1 when it did not complete successfully.
    private DispatcherOperation ShutdownWhenDone(Task<int> task)
    {
        // A faulted or cancelled task exits with 1 instead of rethrowing from Result.
        return Dispatcher.BeginInvoke(new Action(() => Shutdown(task.IsCompletedSuccessfully ? task.Result : 1)));
    }

    // Ends the application if its folder holds a file belonging to the given instance id.
    private void CheckForExistingInstance(string id)
    {
        // The check runs without being awaited; its result acts only through
        // ReportConflictAndExit.
        _ = CheckInstallFolderAsync(TimeSpan.Zero, path => IntegrityChecker.ExtractPackageId(path) == id);
    }
}
