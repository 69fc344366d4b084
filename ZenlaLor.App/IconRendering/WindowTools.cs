/*
 * Drives the running app through a scripted smoke pass. One async method shows each window off
 * screen and renders it to a numbered PNG, scans generated files, then runs an engine update
 * against a loopback listener, writes a text log and shuts the shell down. Three nested classes
 * hold the shared state: a timing log fed by a background dispatcher timer and the model's scan
 * events, a recorder of property names and corpus files, and a TCP responder. Handlers are
 * attached before the work starts and detached in a finally block, before the log is written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AppData;
using ZenlaLor.App.ViewModels;

namespace IconRendering;

internal static class WindowTools
{
    /// <summary>
    /// The smoke flow: every window is shown off screen and captured into <paramref name="folder"/>,
    /// the character's sequences and stage are recorded, a stress corpus is scanned while the gaps
    /// between dispatcher ticks are timed, an engine update runs through a local responder posing as
    /// the proxy, and the log is written beside the captures before the app shuts down.
    /// </summary>
    internal static async Task RunSmokeFlowAsync(ShellController shell, string folder)
    {
        MainViewModel model = shell.Model;
        Directory.CreateDirectory(folder);
        FrameTimingLog timing = new() { clock = Stopwatch.StartNew(), gaps = new List<string>(), model = model };
        StressTestRunner stress = new() { corpus = Path.Combine(folder, "corpus"), refreshed = new HashSet<string>() };
        // Background priority lets ticks run only when the dispatcher has no higher-priority work,
        // so a long gap between ticks shows the UI thread was held.
        DispatcherTimer ticker = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
        ticker.Tick += timing.OnTimerTick;
        model.ScanStarted += timing.LogScanRequest;
        model.ScanCompleted += timing.LogScanSummary;
        model.PropertyChanged += stress.RecordPropertyChange;
        ticker.Start();
        // Shared by Capture and the character capture, so files sort in capture order: 01-panel,
        // 02 to 06 for the tool pages, 07-settings, 08-about, then character and scan.
        int shot = 0;
        async Task Capture(System.Windows.Window window, string name)
        {
            MoveOffScreen(window);
            window.Show();
            await CaptureAsync(window, Path.Combine(folder, $"{++shot:00}-{name}.png"));
            window.Hide();
        }
        try
        {
            // Waits up to a minute for the engine, as a scan handed over at start does.
            for (int attempt = 0; attempt < 240 && !model.Ready; attempt++)
            {
                await Task.Delay(250);
            }
            await Capture(shell.Panel, "panel");
            // The same Tool window is navigated before each capture, so every page gets its own
            // numbered image.
            foreach (string page in new[] { StringKeys.S(), StringKeys.BL(), StringKeys.Bl(), StringKeys.BM(), StringKeys.R() })
            {
                shell.Tool.NavigateTo(page);
                await Capture(shell.Tool, "tool");
            }
            // Loaded before the capture so the settings window shows current values.
            shell.SettingsView.LoadSettings();
            await Capture(shell.SettingsView, "settings");
            await Capture(new ZenlaLor.App.Views.AboutWindow(shell), "about");
            foreach (string key in new[] { StringKeys.az(), StringKeys.BA(), StringKeys.Ba(), StringKeys.BB(), StringKeys.Bb() })
            {
                // Animation lists go into the same gaps list, so they appear in the log among the
                // timing entries in the order they were added.
                timing.gaps.Add(key + ": " + timing.BuildAnimationText(key));
            }
            // When GetSheet yields null the character step is skipped, shot is not incremented,
            // and the scan image takes number 09 instead of 10.
            if (CharacterLookup.GetSheet(model.ActiveCharacter) is { } pack)
            {
                stress.stage = new CharacterWindow(pack);
                MoveOffScreen(stress.stage);
                stress.stage.Show();
                stress.ShowStatus();
                // The longer 1000 ms wait gives the step started by ShowStatus time to appear
                // before rendering.
                await CaptureAsync(stress.stage, Path.Combine(folder, $"{++shot:00}-character.png"), 1000);
                stress.stage.Close();
            }

            // The corpus is scanned as a folder the user picked, and the scan page captured after.
            Directory.CreateDirectory(stress.corpus);
            stress.WriteStressFiles();
            // Continuations run asynchronously so the awaiting code does not run inline inside the
            // ScanCompleted raise.
            TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<ZenlaLor.Core.ScanSummary> finished = _ => done.TrySetResult();
            // Subscribed before TryStartScan so a scan that completes at once is not missed.
            model.ScanCompleted += finished;
            if (model.TryStartScan(new ZenlaLor.Core.ScanRequest(stress.corpus, StringKeys.y(), null, StringKeys.Z(), null, 2, true, 128, false)))
            {
                // After five minutes the flow moves on without cancelling the scan; if the scan
                // never starts there is no wait at all.
                await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(5)));
            }
            model.ScanCompleted -= finished;
            shell.Tool.NavigateTo(StringKeys.S());
            await Capture(shell.Tool, "scan");

            // The responder asks every request for a proxy login; the settings are put back after.
            TcpResponder responder = new()
            {
                listener = new TcpListener(IPAddress.Loopback, 0),
                stop = new CancellationTokenSource(),
                answer = "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(),
            };
            // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
            responder.listener.Start();
            Task serving = responder.RunResponder();
            // The snapshot is taken before the proxy fields change, so ApplySettings can restore
            // them after the update.
            MainViewModel.SettingsSnapshot saved = model.CaptureSettings();
            model.ProxyHost = IPAddress.Loopback.ToString();
            // Invariant culture keeps the port as plain digits.
            model.ProxyPort = ((IPEndPoint)responder.listener.LocalEndpoint).Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.ProxyManual = true;
            bool updated = await model.RunServiceOperationAsync(StringKeys.ab());
            timing.gaps.Add("update through the proxy: " + updated + ", login needed: " + model.ProxyLoginNeeded + ", " + model.Notice);
            model.ApplySettings(saved);
            // Cancelling ends the pending accept and stopping closes the listener; RunResponder
            // swallows the resulting exceptions, so awaiting serving completes normally.
            responder.stop.Cancel();
            responder.listener.Stop();
            await serving;
        }
        finally
        {
            // Runs even if a step throws; the log write and shutdown below then do not run,
            // because the exception propagates.
            ticker.Stop();
            model.ScanStarted -= timing.LogScanRequest;
            model.ScanCompleted -= timing.LogScanSummary;
            model.PropertyChanged -= stress.RecordPropertyChange;
        }
        File.WriteAllLines(Path.Combine(folder, "smoke.txt"),
        [
            "ticks " + timing.ticks + ", longest gap " + timing.longest.ToString(StringKeys.bw()) + " ms, character sent away " + stress.sentAway,
            .. timing.gaps,
            "refreshed: " + string.Join(", ", stress.refreshed.Order()),
        ]);
        await shell.ShutdownAsync();
    }
    /// <summary>
    /// Moves the window far off screen and keeps it from taking focus when shown.
    /// </summary>
    private static void MoveOffScreen(System.Windows.Window window)
    {
        // Manual placement makes WPF use the Left and Top set here instead of a computed startup
        // position.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -30000d;
        window.Top = -30000d;
        window.ShowActivated = false;
    }
    /// <summary>
    /// Renders the window's visual tree to a PNG file.
    /// </summary>
    private static Task CaptureAsync(System.Windows.Window window, string path)
    {
        // Every ordinary capture waits 420 ms after idle; only the character capture passes its
        // own wait.
        return CaptureAsync(window, path, 420);
    }
    /// <summary>
    /// Same capture, after the dispatcher has gone idle and <paramref name="wait"/> milliseconds more.
    /// </summary>
    private static async Task CaptureAsync(System.Windows.Window window, string path, int wait = 0)
    {
        // ContextIdle is below layout and render priority, so awaiting an empty action there
        // returns after pending layout and rendering have run.
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        if (wait > 0)
        {
            await Task.Delay(wait);
        }
        // Makes ActualWidth and ActualHeight current before they size the bitmap.
        window.UpdateLayout();
        DpiScale dpi = VisualTreeHelper.GetDpi(window);
        // Pixel size is the size in device-independent units times the DPI scale, rounded up: a
        // 333-wide window at 1.25 scale gives 416.25, so 417 pixels at 120 DPI.
        RenderTargetBitmap bmp = new RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(window.ActualHeight * dpi.DpiScaleY), 96.0 * dpi.DpiScaleX, 96.0 * dpi.DpiScaleY, PixelFormats.Pbgra32);
        bmp.Render(window);
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }
    /// <summary>
    /// Records timer ticks that arrive more than 250 ms apart, and when scans start and end.
    /// </summary>
    private sealed class FrameTimingLog
    {
        public long ticks;
        public Stopwatch clock;
        /// <summary>
        /// Starts at zero, so the first gap is measured from when the clock started.
        /// </summary>
        public double last;
        public List<string> gaps;
        public MainViewModel model;
        public double longest;

        internal void OnTimerTick(object sender, EventArgs e)
        {
            ticks++;
            double now = clock.Elapsed.TotalMilliseconds;
            // 250 ms is five tick intervals: a tick at 1320 after one at 1000 logs a 320 ms gap;
            // longest is updated on every tick either way.
            if (now - last > 250d)
            {
                gaps.Add(now.ToString(StringKeys.bw()) + StringKeys.bX() + (now - last).ToString(StringKeys.bw()) + StringKeys.bx() + model.Busy + StringKeys.bY() + model.ScanView);
            }
            longest = Math.Max(longest, now - last);
            last = now;
        }
        internal void LogScanRequest(ZenlaLor.Core.ScanRequest request)
        {
            gaps.Add(clock.Elapsed.TotalMilliseconds.ToString(StringKeys.bw()) + StringKeys.by());
        }
        internal void LogScanSummary(ZenlaLor.Core.ScanSummary summary)
        {
            gaps.Add(clock.Elapsed.TotalMilliseconds.ToString(StringKeys.bw()) + StringKeys.bZ());
        }
        internal string BuildAnimationText(string key)
        {
            // Joins the Clip of each step that AlertController returns for the key at the model's
            // current animation level.
            return string.Join(StringKeys.bz(), AlertController.StepsFor(key, model.AnimationLevel).Select(step => step.Clip));
        }
    }
    private sealed class StressTestRunner
    {
        /// <summary>
        /// Set only by ShowStatus, so it stays false when no character window was shown.
        /// </summary>
        public bool sentAway;
        public CharacterWindow stage;
        public string corpus;
        public HashSet<string> refreshed;

        internal void ShowStatus()
        {
            sentAway = true;
            stage.View.Play(new AnimationStep[] { new AnimationStep(StringKeys.M(), 1) });
        }
        internal void WriteStressFiles()
        {
            // 160 files of 65536 'x' characters, one byte each in UTF-8, about 10 MiB in total.
            for (int j = 0; j < 160; j++)
            {
                File.WriteAllText(Path.Combine(corpus, StringKeys.CA() + j.ToString(StringKeys.Ca()) + StringKeys.CB()), new string('x', 65536));
            }
        }
        internal void RecordPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            // A null name, which signals that all properties changed, is not recorded.
            if (e.PropertyName != null)
            {
                refreshed.Add(e.PropertyName);
            }
        }
    }
    /// <summary>
    /// Accepts TCP connections until stopped; for each one that sends data, writes the fixed answer back and closes it.
    /// </summary>
    private sealed class TcpResponder
    {
        public TcpListener listener;
        public CancellationTokenSource stop;
        public byte[] answer;

        internal async Task RunResponder()
        {
            try
            {
                while (true)
                {
                    // The token makes a pending accept throw OperationCanceledException on Cancel,
                    // which the outer filter catches to end the loop.
                    TcpClient client = await listener.AcceptTcpClientAsync(stop.Token);
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        // One read of up to 8192 bytes; the request is not parsed, and any nonzero
                        // read triggers the answer.
                        byte[] head = new byte[8192];
                        if (await stream.ReadAsync(head, stop.Token) == 0)
                        {
                            // The finally block still runs, so a client that sends nothing is
                            // disposed too.
                            continue;
                        }
                        await stream.WriteAsync(answer, stop.Token);
                    }
                    catch (IOException)
                    {
                        // A client that resets or drops its connection ends only its own exchange.
                    }
                    finally
                    {
                        // Each connection is closed after at most one answer, in line with the
                        // Connection: close header.
                        client.Dispose();
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
            }
        }
    }
}
