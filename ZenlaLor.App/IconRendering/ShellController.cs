/*
 * Runs the tray side of the application: it owns the notification-area icon and its animation, the
 * USB scan pop-up, the alarm sound and the secondary windows, and reacts to the events and
 * property changes that MainViewModel raises. The constructor wires model events to handlers here.
 * StartAsync must then run once to hook device-change messages, create the tray icon (skipped in
 * smoke mode) and start the model. Most handlers end in RefreshTray, which derives the tray icon
 * and tooltip from the model's shield state and service activity. ShutdownAsync sets Exiting,
 * which the long-running async methods check so they stop early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AppData;
using ZenlaLor.App;
using ZenlaLor.App.ViewModels;
using ZenlaLor.App.Views;
using ZenlaLor.Core;

namespace IconRendering;

/// <summary>The background helper: tray shield, USB pop-up and the alarm.</summary>
public sealed class ShellController
    {
    public const string HomeUrl = "https://www.product.example/";
    public const string BuyUrl = "https://www.product.example/";
    public const string LabUrl = "https://www.product.example/virscan/";
    /// <summary>
    /// Windows device-change message number; MainWindowMessages watches for it to reschedule scans
    /// when drives come and go.
    /// </summary>
    private const int DeviceChangeMessage = 0x0219;
    private readonly MainViewModel _model;
    private readonly MainWindow _main;
    private readonly bool _smoke;
    private readonly AlertController _characters;
    /// <summary>
    /// Secondary windows are created lazily on first use and then reused, so their state survives
    /// being hidden and shown again.
    /// </summary>
    private ToolWindow? _toolWindow;
    private SettingsWindow? _settingsWindow;
    private UsbToast? _usbToast;
    private AboutWindow? _aboutWindow;
    private TrayMenuWindow? _trayMenu;
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    private StatusIconSet? _trayIcons;
    /// <summary>
    /// Index into _animationIcons of the frame currently shown; reset to 0 whenever a different
    /// frame set starts.
    /// </summary>
    private int _animationFrame;
    /// <summary>
    /// Re-entrancy guard for PromptThreatsAsync, so a second tray click or scan completion cannot
    /// open a second chain of threat dialogs.
    /// </summary>
    private bool _promptingThreats;
    /// <summary>
    /// Set only when ModelChanged raised the alert itself during a busy scan; while it is true
    /// ModelChanged does not end the alert even with no pending threats.
    /// </summary>
    private bool _alertRaised;
    /// <summary>
    /// Time of the last MarkToggleTime call, compared in TogglePanel to suppress an immediate
    /// reopen.
    /// </summary>
    private DateTime _mainHiddenAtUtc;
    private MediaPlayer? _siren;
    /// <summary>
    /// Cleared when a scan starts and set by PlayAlarm, so one scan sounds the alarm at most once
    /// from ModelChanged and ScanCompleted.
    /// </summary>
    private bool _alarmPlayed;
    /// <summary>
    /// Re-entrancy guard so only one update file is checked at a time.
    /// </summary>
    private bool _applyingUpdateFile;

    public ShellController(MainViewModel model, bool smoke)
        {
        _model = model;
        _smoke = smoke;
        // The main window and alert controller receive this instance so they can call back into
        // it.
        _characters = new AlertController(this);
        _main = new MainWindow(this);
        model.PickRequested += PickTarget;
        model.ExportRequested += ExportHistory;
        model.QuarantineRequested += QuarantineSelected;
        model.ServiceRequested += StartServiceOperation;
        model.ScanStarted += ScanStarted;
        model.ScanCompleted += ScanCompleted;
        model.PropertyChanged += ModelChanged;
        model.UsbMaintenance += UsbMaintenanceEvent;
        // Field initializers run before the constructor body, so _animationTimer already exists
        // here even though it is declared further down.
        _animationTimer.Tick += TickAnimation;
        }

    public MainViewModel Model => _model;
    public MainWindow Panel => _main;
    public bool Smoke => _smoke;
    public bool Exiting { get; private set; }
    public AlertController Characters => _characters;

    /// <summary>
    /// Render priority keeps frame changes ahead of ordinary dispatcher work; the interval comes
    /// from the icon set so the frame rate matches the artwork.
    /// </summary>
    private readonly DispatcherTimer _animationTimer = new(DispatcherPriority.Render)
                                                       { Interval = StatusIconSet.FrameInterval };

    private System.Drawing.Icon[] _animationIcons = Array.Empty<System.Drawing.Icon>();

    public async Task StartAsync(bool startHidden)
        {
        // EnsureHandle creates the native window without showing it, so device-change messages
        // arrive even when the app starts hidden.
        HwndSource.FromHwnd(new WindowInteropHelper(_main).EnsureHandle())?
            .AddHook(MainWindowMessages);
        if (!_smoke)
            {
            // Icons are built at the system small-icon size so the tray image is not rescaled.
            _trayIcons = new StatusIconSet(System.Windows.Forms.SystemInformation.SmallIconSize.Width);
            _notifyIcon = new System.Windows.Forms.NotifyIcon
                          {
                              Icon = _trayIcons.Safe, Text = "USB A/V", Visible = true,
                          };
            _characters.TrayIcon = _notifyIcon;
            _notifyIcon.MouseUp += TrayIconClicked;
            // When startHidden is true, the first view the user sees comes from a tray click.
            if (!startHidden) ShowPanel();
            }
        await _model.StartAsync(!_smoke).ConfigureAwait(true);
        // Only after the model has started does the shield state reflect real data, so the tray is
        // refreshed here and not before.
        RefreshTray();
        }

    private nint MainWindowMessages(
        nint windowHandle,
        int message,
        nint wordParameter,
        nint longParameter,
        ref bool handled)
        {
        // Only reschedules; returning zero and leaving handled false lets the message continue
        // through normal processing.
        if (message == DeviceChangeMessage) _model.RefreshScanScheduler();
        return IntPtr.Zero;
        }

    /// <summary>
    /// A click arriving within 350 ms of MarkToggleTime is ignored; for example, hiding at 10.000 s
    /// and clicking at 10.200 s leaves the panel closed, while a click at 10.400 s opens it.
    /// </summary>
    public void TogglePanel(ChromeWindow.POINT trayPoint)
        {
        if (_main.IsVisible) _main.Hide();
        else if ((DateTime.UtcNow - _mainHiddenAtUtc).TotalMilliseconds < 350)
            {
            return;
            }
        else ShowPanel(trayPoint);
        }
    /// <summary>
    /// Without a tray point the panel goes to the bottom-right corner with a margin of 12.
    /// </summary>
    public void ShowPanel(ChromeWindow.POINT? trayPoint = null)
        {
        if (trayPoint is { } point) _main.PlaceNearPoint(point);
        else _main.PositionBottomRight(12);
        _main.Show();
        // Placing again after Show uses the layout the window has once shown, so a first-time show
        // still lands next to the tray point.
        if (trayPoint is { } revised) _main.PlaceNearPoint(revised);
        _main.Activate();
        }

    internal void MarkToggleTime() => _mainHiddenAtUtc = DateTime.UtcNow;

    /// <summary>Left-click action: pending threats are offered first, a running USB
    /// pop-up is brought back next, otherwise the panel opens.</summary>
    internal void OnTrayActivated()
        {
        // Pending threats take precedence, but not while the model is busy, so prompting waits
        // until a scan or operation ends.
        if (_model.PendingThreats > 0 && !_model.Busy)
            {
            _ = PromptThreatsAsync();
            return;
            }
        if (_usbToast is { Running: true })
            {
            _usbToast.ShowToast();
            // Re-showing the pop-up also keeps the alert controller's tray update alive for
            // longer.
            _characters.ExtendTrayUpdate();
            return;
            }
        ShowPanel(_characters.LastTrayClick);
        }

    private void ShowTrayMenu(ChromeWindow.POINT trayPoint)
        {
        _trayMenu?.Close();
        // The menu is shown off-screen first so UpdateLayout can measure its real size;
        // PlaceNearPoint then positions it without a visible jump.
        _trayMenu = new TrayMenuWindow(this) { Left = -30_000, Top = -30_000 };
        _trayMenu.Show();
        _trayMenu.UpdateLayout();
        _trayMenu.PlaceNearPoint(trayPoint);
        _trayMenu.Activate();
        }

    /// <summary>
    /// Created on first access; later accesses return the same window.
    /// </summary>
    public ToolWindow Tool => _toolWindow ??= new ToolWindow(this);

    public void Navigate(string page)
        {
        // With a pro license the page StringKeys.R() is replaced by the settings section
        // StringKeys.r(); any other page hides the panel and opens in the tool window.
        if (page == StringKeys.R() && _model.IsProLicensed())
            {
            ShowSettings(StringKeys.r());
            return;
            }
        _main.Hide();
        Tool.NavigateTo(page);
        Tool.ShowAndActivate();
        }

    /// <summary>
    /// The scan starts only if the command allows it, but navigation to the scan page happens
    /// either way so the user sees the current scan state.
    /// </summary>
    public void RunQuickScan()
        {
        if (_model.QuickCommand.CanExecute(null))
            _model.QuickCommand.Execute(null);
        Navigate(StringKeys.S());
        }

    public void RunFullScan()
        {
        if (_model.FullCommand.CanExecute(null))
            _model.FullCommand.Execute(null);
        Navigate(StringKeys.S());
        }

    public SettingsWindow SettingsView => _settingsWindow ??= CreateSettingsWindow();

    private SettingsWindow CreateSettingsWindow() =>
        new(this);

    /// <summary>
    /// A hidden settings window reloads its settings for the section; an already visible one only
    /// switches section, so unsaved edits there are kept.
    /// </summary>
    public void ShowSettings(string section = "Protection")
        {
        _main.Hide();
        if (!SettingsView.IsVisible)
            SettingsView.LoadSettings(section);
        else
            SettingsView.SelectMode(section);
        SettingsView.ShowAndActivate();
        }

    public void ShowAbout()
        {
        _main.Hide();
        _aboutWindow ??= new AboutWindow(this);
        _aboutWindow.ShowAndActivate();
        }

    public void ShowHome() => Navigate(StringKeys.R());

    public void ShowAddKeyDialog(Window owner)
        {
        AddKeyWindow addKeyDialog = new(this)
                                    {
                                        Owner = owner,
                                    };
        // The thanks dialog appears only when the dialog returned true and a license was actually
        // activated; otherwise the proxy request can send the user to network settings.
        if (addKeyDialog.ShowDialog() == true && addKeyDialog.LicenseActivated)
            {
            ThanksWindow thanks = new(_model)
                                  {
                                      Owner = owner,
                                  };
            thanks.ShowDialog();
            return;
            }
        if (addKeyDialog.OpenProxy)
            {
            ShowSettings(SettingsSections.Network);
            }
        }

    /// <summary>
    /// Runs in up to two confirmed steps: StringKeys.bL() first, then, if a pro license is still
    /// present, StringKeys.bn(). A failed step, or a license that survives the second step, shows
    /// the model's notice and stops; otherwise a final notice is set and the tray refreshed.
    /// </summary>
    public async Task CheckLicenseAsync(Window owner)
        {
        Localizer strings = _model.Strings;
        if (!MessageDialog.Show(owner, strings[StringKeys.bj()], strings[StringKeys.bK()],
                strings[StringKeys.bk()], strings[StringKeys.BY()], StringKeys.X()))
            return;
        if (!await _model.RunServiceOperationAsync(StringKeys.bL(), null, null).ConfigureAwait(true))
            {
            ShowNoticeDialog(owner);
            return;
            }
        if (_model.IsProLicensed())
            {
            // The confirmation text depends on whether the license release equals StringKeys.bl().
            string message = _model.LicenseRelease == StringKeys.bl()
                ? strings[StringKeys.bm()]
                : strings[StringKeys.bM()];
            if (!MessageDialog.Show(owner, strings[StringKeys.bj()], message,
                    strings[StringKeys.bN()], strings[StringKeys.BY()], StringKeys.X()))
                return;
            if (!await _model.RunServiceOperationAsync(StringKeys.bn(), null, null).ConfigureAwait(true)
                || _model.IsProLicensed())
                {
                ShowNoticeDialog(owner);
                return;
                }
            }
        _model.Notice = strings[StringKeys.bO()];
        RefreshTray();
        }

    /// <summary>
    /// Shell execution hands the address to the system's default handler; any exception from
    /// starting it is ignored, so callers get no failure signal.
    /// </summary>
    public static void OpenUrl(string webAddress)
        {
        try
            {
            Process.Start(new ProcessStartInfo(webAddress) { UseShellExecute = true });
            }
        catch (Exception)
            {
            }
        }

    /// <summary>
    /// Dialog owner: the active window if any, else a visible tool window, else the main panel.
    /// </summary>
    private Window ActiveOwner =>
        Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) is { } window
            ? window
            : _toolWindow is
                { IsVisible: true } tool
                ? tool
                : _main;

    private void ScanStarted(ScanRequest request)
        {
        RefreshTray();
        // A new scan re-arms the alarm so it can sound once for this scan.
        _alarmPlayed = false;
        // Only scans whose origin is StringKeys.T() get the USB pop-up. The volume label is added
        // when the model knows the volume, matching roots case-insensitively; otherwise the raw
        // path is shown.
        if (request.Origin == StringKeys.T() && !Smoke)
            {
            var volume = _model.Volumes.FirstOrDefault(v => string.Equals(v.Root, request.Path, StringComparison.OrdinalIgnoreCase));
            string name = volume == null || string.IsNullOrWhiteSpace(volume.Label)
                ? request.Path
                : volume.Root + @" " + volume.Label;
            _usbToast ??= new UsbToast(this);
            // The last argument is true when the alert controller could not start its idle check.
            _usbToast.ShowScanning(request, name, !_characters.TryStartIdleCheck());
            }
        }

    private void ScanCompleted(ScanSummary summary)
        {
        RefreshTray();
        if (summary.Origin == StringKeys.T())
            _usbToast?.ShowSummary(summary);
        // Cleared so the alert state for the next scan is decided afresh.
        _alertRaised = false;
        // Alert handling: pending threats raise an alert, an active alert with no threats is
        // finished, and a clean USB scan without error or cancellation plays the idle steps.
        if (_model.PendingThreats > 0)
            _characters.TryRaiseAlert();
        else if (_characters.AlertActive)
            _characters.FinishAlert();
        else if (summary.Origin == StringKeys.T())
            {
            if (summary is { Error: null, Cancelled: false }) _characters.PlayIdleSteps();
            else _characters.FinishAlert();
            }
        // The alarm sounds here only if ModelChanged did not already play it during the scan.
        if (summary.Findings.Any(MainViewModel.IsThreatKind) && !_alarmPlayed && !Smoke)
            { PlayAlarm(); }
        // With auto-quarantine the threats are isolated first and any that remain are then offered
        // through PromptThreatsAsync, so the return skips the direct prompt below.
        if (_model.PendingThreats > 0 && _model.AutoQuarantine && !Smoke)
            {
            _ = ReportThreatsAsync(summary);
            return;
            }
        // No prompt while the tool window is already showing the scan.
        if (_model.PendingThreats > 0
            && _toolWindow?.ShowsScan != true && !Smoke)
            {
            _ = PromptThreatsAsync();
            }
        }

    private async Task ReportThreatsAsync(ScanSummary summary)
        {
        // Only findings of kind StringKeys.ap() are moved, stopping at the first failure. For
        // example, three such findings that all succeed give moved = 3, which is formatted into
        // the notice.
        int moved = 0;
        foreach (Finding finding in _model.PendingThreatList.Where(f => f.Kind == StringKeys.ap()))
            {
            if (!await _model.QuarantineThreatAsync(finding).ConfigureAwait(true)) break;
            moved++;
            }
        RefreshTray();
        if (moved > 0)
            {
            string note = _model.FormatCount(StringKeys.Bp(), moved);
            _model.Notice = note;
            // The USB pop-up text is updated only for USB-origin scans that still have threats
            // left.
            if (summary.Origin == StringKeys.T() && _model.PendingThreats > 0) _usbToast?.UpdateMessage(note);
            }
        if (_model.PendingThreats > 0 && _toolWindow?.ShowsScan != true)
            await PromptThreatsAsync().ConfigureAwait(true);
        }

    /// <summary>
    /// force plays the sound even when the model has the alarm muted.
    /// </summary>
    public void PlayAlarm(bool force = false)
        {
        if (!force && !_model.AlarmAudible) return;
        // Set before the file check, so a missing sound file still counts as played for this scan.
        _alarmPlayed = true;
        try
            {
            if (_siren == null)
                {
                string path = Path.Combine(AppContext.BaseDirectory,
                    "Resources", "Alarm", "Alarm1.mp3");
                // Without the sound file the method returns without creating a player, so the next
                // call looks for the file again.
                if (!File.Exists(path)) return;
                _siren = new MediaPlayer();
                _siren.Open(new Uri(path));
                }
            // Stopping first restarts the sound from the beginning if it is already playing.
            _siren.Stop();
            // The model's volume is read as a percentage; for example 40 becomes 0.4, the
            // MediaPlayer range.
            _siren.Volume = _model.AlarmVolume / 100.0;
            _siren.Play();
            }
        catch (Exception exception) when (exception is
            InvalidOperationException or
            NotSupportedException or
            UriFormatException or
            COMException)
            {
            // Dropping the player makes the next call open the file again instead of reusing a
            // failed player.
            _siren = null;
            }
        }

    /// <summary>Asks about each pending threat in turn; a "for all" answer is
    /// applied to the rest without asking again.</summary>
    public async Task PromptThreatsAsync()
        {
        if (_promptingThreats) return;
        _promptingThreats = true;
        try
            {
            // The list is read once, so the dialog's "n of total" numbering stays fixed even as
            // threats are resolved.
            IReadOnlyList<Finding> threats = _model.PendingThreatList;
            bool? answerForAll = null;
            for (int index = 0; index < threats.Count; index++)
                {
                Finding threat = threats[index];
                bool isolate;
                if (answerForAll.HasValue)
                    isolate = answerForAll.Value;
                else
                    {
                    DetectDialog dialog = new(_model, threat, index + 1, threats.Count);
                    // Closing the dialog without confirming stops the whole sequence and leaves
                    // the remaining threats pending.
                    if (dialog.ShowDialog() != true) break;
                    isolate = dialog.Isolate;
                    if (dialog.ForAll) answerForAll = isolate;
                    }
                if (!isolate)
                    {
                    // Declining isolation resolves the threat without moving it.
                    _model.ResolveThreat(threat);
                    continue;
                    }
                if (!await _model.QuarantineThreatAsync(threat).ConfigureAwait(true))
                    {
                    // A failed quarantine shows the model's notice and stops, as later threats
                    // would likely fail the same way.
                    MessageDialog.Show(null, _model.Strings[StringKeys.bo()], _model.Notice,
                        StringKeys.W(), _model.Strings[StringKeys.w()], StringKeys.X());
                    break;
                    }
                }
            }
        finally
            {
            _promptingThreats = false;
            RefreshTray();
            // Threats still pending after the loop finish the alert animation; they stay listed
            // for a later prompt.
            if (_model.PendingThreats > 0) _characters.FinishAlert();
            }
        }

    public async void QuarantineFindings(IReadOnlyList<Finding> findings)
        {
        foreach (Finding finding in findings)
            if (!await _model.QuarantineThreatAsync(finding).ConfigureAwait(true)) break;
        RefreshTray();
        }

    /// <summary>Isolates the findings in turn; the first failure shows the model's notice and
    /// stops the rest.</summary>
    public async Task QuarantineFindingsAsync(Window owner, IReadOnlyList<Finding> findings)
        {
        foreach (Finding finding in findings)
            if (!await _model.QuarantineThreatAsync(finding).ConfigureAwait(true))
                {
                ShowNoticeDialog(owner);
                break;
                }
        RefreshTray();
        }

    private void ShowNoticeDialog(Window owner)
        {
        Localizer strings = _model.Strings;
        MessageDialog.Show(owner, strings[StringKeys.v()], _model.Notice,
            StringKeys.W(), strings[StringKeys.w()], StringKeys.X());
        }

    /// <summary>
    /// folder chooses between a folder picker and a file picker; cancelling either leaves path null
    /// and nothing is scanned.
    /// </summary>
    private void PickTarget(bool folder)
        {
        string? path = null;
        Window owner = ActiveOwner;
        if (folder)
            {
            Microsoft.Win32.OpenFolderDialog dialog = new()
                                                      {
                                                          Title = _model.Strings[StringKeys.x()],
                                                      };
            if (dialog.ShowDialog(owner) == true)
                path = dialog.FolderName;
            }
        else
            {
            Microsoft.Win32.OpenFileDialog dialog = new()
                                                    {
                                                        Title = _model.Strings[StringKeys.Y()],
                                                        CheckFileExists = true,
                                                    };
            if (dialog.ShowDialog(owner) == true)
                path = dialog.FileName;
            }
        if (path == null) return;
        // Starts a scan of the chosen path with fixed request settings, then shows the scan page.
        _model.TryStartScan(new ScanRequest(path, StringKeys.y(), null, StringKeys.Z(), null, 2, true, 128, false));
        Navigate(StringKeys.S());
        }

    private async void ExportHistory()
        {
        // With no history there is nothing to export; otherwise the selected entry is used,
        // falling back to the first one.
        if (_model.History.Count == 0) return;
        ScanSummary summary = _model.SelectedHistory ?? _model.History[0];
        Microsoft.Win32.SaveFileDialog dialog = new()
                                                {
                                                    Title = _model.Strings[StringKeys.BS()],
                                                    Filter = StringKeys.Bs(),
                                                    FileName = StringKeys.BT() + summary.Started.ToString(StringKeys.Bt()),
                                                };
        if (dialog.ShowDialog(ActiveOwner) != true) return;
        try
            {
            // FilterIndex is one-based, so choosing the second filter writes HTML and any other
            // choice writes JSON.
            await File.WriteAllTextAsync(dialog.FileName,
                    dialog.FilterIndex == 2 ? ScanReportFormatter.ToHtml(summary, _model.Strings) : ScanReportFormatter.ToJson(summary))
                .ConfigureAwait(true);
            _model.Notice = _model.Strings[StringKeys.BU()];
            }
        catch (Exception exception)
            {
            // Write errors are reported through the model's notice and a dialog instead of being
            // thrown.
            _model.Notice = exception.Message;
            ShowNoticeDialog(ActiveOwner);
            }
        }

    /// <summary>
    /// Some operations first collect input: StringKeys.ab() requires a pro license, StringKeys.aC()
    /// asks for a file to open, StringKeys.bQ() asks for a save location, and StringKeys.bS() goes
    /// to the add-key dialog instead. Cancelling a file dialog abandons the operation.
    /// </summary>
    private async Task RunServiceAsync(string operation)
        {
        string? path = null;
        Window owner = ActiveOwner;
        if (operation == StringKeys.ab() && !_model.IsProLicensed())
            {
            Navigate(StringKeys.R());
            return;
            }
        if (operation == StringKeys.aC())
            {
            Microsoft.Win32.OpenFileDialog dialog = new()
                                                    {
                                                        Title = _model.Strings[StringKeys.bP()],
                                                        Filter = StringKeys.bp(),
                                                        CheckFileExists = true,
                                                    };
            if (dialog.ShowDialog(owner) != true) return;
            path = dialog.FileName;
            }
        else if (operation == StringKeys.bQ())
            {
            Microsoft.Win32.SaveFileDialog dialog = new()
                                                    {
                                                        Title = _model.Strings[StringKeys.bq()],
                                                        Filter = StringKeys.bR(),
                                                        FileName = StringKeys.br(),
                                                    };
            if (dialog.ShowDialog(owner) != true) return;
            path = dialog.FileName;
            }
        else if (operation == StringKeys.bS())
            {
            ShowAddKeyDialog(owner);
            return;
            }
        // A cancelled operation is not treated as a failure, so the user gets no error dialog for
        // their own cancel.
        bool failed = !await _model.RunServiceOperationAsync(operation, null, path).ConfigureAwait(true)
            && !_model.ServiceCancelled;
        // Only these three operations report failures; when a proxy login is needed the user can
        // jump to network settings instead of seeing the plain notice.
        if (failed && (operation == StringKeys.aC() || operation == StringKeys.bQ() || operation == StringKeys.ab()))
            {
            if (_model.ProxyLoginNeeded)
                {
                if (MessageDialog.Show(owner, _model.Strings[StringKeys.v()], _model.Notice,
                        _model.Strings[StringKeys.bs()], _model.Strings[StringKeys.BY()], StringKeys.By()))
                    ShowSettings(SettingsSections.Network);
                }
            else
                ShowNoticeDialog(owner);
            }
        }

    public async Task ApplyUpdateFileAsync(string path)
        {
        if (_applyingUpdateFile || Exiting) return;
        _applyingUpdateFile = true;
        try
            {
            MainViewModel.UpdateFileResult result =
                await _model.CheckUpdateFileAsync(path).ConfigureAwait(true);
            RefreshTray();
            // Exiting is checked again after the await because shutdown may have begun meanwhile;
            // smoke mode shows no dialogs.
            if (Exiting || Smoke) return;
            Localizer strings = _model.Strings;
            // Each result maps to its own message and style; NeedsPro navigates to the
            // StringKeys.R() page, and unknown results show the model's notice.
            switch (result)
                {
                case MainViewModel.UpdateFileResult.NeedsPro:
                    Navigate(StringKeys.R());
                    break;
                case MainViewModel.UpdateFileResult.Installed:
                    ShowMessage(strings[StringKeys.BZ()], _model.UpdateDateText, StringKeys.Bz());
                    break;
                case MainViewModel.UpdateFileResult.Current:
                    ShowMessage(strings[StringKeys.bA()], StringKeys.W(), StringKeys.By());
                    break;
                case MainViewModel.UpdateFileResult.Invalid:
                    ShowMessage(strings[StringKeys.ba()], StringKeys.W(), StringKeys.X());
                    break;
                case MainViewModel.UpdateFileResult.Blocked:
                    ShowMessage(strings[StringKeys.bB()], StringKeys.W(), StringKeys.X());
                    break;
                case MainViewModel.UpdateFileResult.Expired:
                    ShowMessage(strings[StringKeys.bb()], StringKeys.W(), StringKeys.By());
                    break;
                default:
                    ShowMessage(strings[StringKeys.v()], _model.Notice, StringKeys.X());
                    break;
                }
            }
        finally
            {
            _applyingUpdateFile = false;
            }
        }

    /// <summary>Waits (up to a minute) for the model to become ready, then scans the path.</summary>
    public async Task ScanPathWhenReadyAsync(string path)
        {
        // Polls up to 240 times at 250 ms, about one minute, stopping early once the model is
        // ready or the app is exiting.
        for (int attempt = 0; attempt < 240 && !_model.Ready && !Exiting; attempt++)
            await Task.Delay(250).ConfigureAwait(true);
        // If the model never became ready the scan is still attempted, but only when the path
        // exists as a file or a folder.
        if (Exiting || Smoke || !File.Exists(path) && !Directory.Exists(path)) return;
        _model.TryStartScan(new ScanRequest(path, StringKeys.y(), null, StringKeys.Z(), null, 2, true, 128, false));
        Navigate(StringKeys.S());
        }

    public async Task UpdateAppAsync(Window owner)
        {
        // When an in-place update is not possible, the new-version address is opened if the model
        // has one.
        if (!_model.CanUpdateApp)
            {
            string? url = _model.NewVersionUrl;
            if (url != null) OpenUrl(url);
            return;
            }
        string? installer = await _model.CheckForUpdateAsync().ConfigureAwait(true);
        if (Exiting) return;
        bool started = false;
        if (installer != null)
            {
            try
                {
                // The installer is started with the StringKeys.bT() argument; the returned process
                // object is disposed at once because it is not watched.
                Process.Start(new ProcessStartInfo(installer, StringKeys.bT()) { UseShellExecute = true })?.Dispose();
                started = true;
                }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
                {
                }
            }
        // An error is shown unless the installer started or the user cancelled the update.
        if (!started && !_model.AppUpdateCancelled)
            MessageDialog.Show(owner, _model.Strings[StringKeys.bt()], StringKeys.W(),
                StringKeys.W(), _model.Strings[StringKeys.w()], StringKeys.X());
        }

    internal void HideTrayIcon()
        {
        if (_notifyIcon != null) _notifyIcon.Visible = false;
        }

    private void ShowMessage(string title, string message, string style)
        {
        MessageDialog.Show(null, title, message, StringKeys.W(), _model.Strings[StringKeys.w()], style);
        }

    /// <summary>
    /// StringKeys.bC() isolates the selected finding after confirmation. For the other actions the
    /// targets are the multi-selection, else the single selected entry, else none; StringKeys.bc()
    /// deletes them and StringKeys.bf() restores them. Any other action does nothing.
    /// </summary>
    private async Task QuarantineActionAsync(string action)
        {
        Window owner = ActiveOwner;
        Localizer strings = _model.Strings;
        if (action == StringKeys.bC())
            {
            Finding? finding = _model.SelectedFinding;
            if (finding == null) return;
            if (!MessageDialog.Show(owner, strings[StringKeys.Bu()],
                    strings[StringKeys.Bv()] + StringKeys.BW() + finding.Path,
                    strings[StringKeys.Bu()], strings[StringKeys.BY()], StringKeys.By()))
                return;
            if (!await _model.QuarantineThreatAsync(finding).ConfigureAwait(true))
                ShowNoticeDialog(owner);
            return;
            }
        IReadOnlyList<QuarantineEntry> entries;
        if (_model.SelectedQuarantineItems.Count > 0)
            entries = _model.SelectedQuarantineItems;
        else if (_model.SelectedQuarantine is { } selected)
            entries = new SingleItemList<QuarantineEntry>(selected);
        else
            entries = Array.Empty<QuarantineEntry>();
        if (entries.Count == 0) return;
        string firstName = Path.GetFileName(entries[0].OriginalPath);
        if (action == StringKeys.bc())
            {
            // One entry is named in the question; several are given only as a count.
            string question = entries.Count == 1
                ? strings.TranslateFormat(StringKeys.bd(), new object[] { firstName })
                : strings.TranslateFormat(StringKeys.bD(), new object[] { entries.Count });
            if (!MessageDialog.Show(owner, strings[StringKeys.bE()], question,
                    strings[StringKeys.be()], strings[StringKeys.BY()], StringKeys.X()))
                return;
            string? error = (await _model.DeleteQuarantineAsync(entries).ConfigureAwait(true)).Item2;
            if (error != null)
                MessageDialog.Show(owner, strings[StringKeys.bF()], error,
                    StringKeys.W(), strings[StringKeys.w()], StringKeys.X());
            return;
            }
        if (action != StringKeys.bf()) return;
        string prompt = entries.Count == 1
            ? strings.TranslateFormat(StringKeys.bg(), new object[] { firstName })
            : strings.TranslateFormat(StringKeys.bG(), new object[] { entries.Count });
        if (!MessageDialog.Show(owner, strings[StringKeys.bH()], prompt,
                strings[StringKeys.bh()], strings[StringKeys.BY()], StringKeys.By()))
            return;
        List<(QuarantineEntry Entry, string Target)> targets = new();
        foreach (QuarantineEntry entry in entries)
            {
            string original = entry.OriginalPath;
            // An entry returns to its original path only if that path's folder still exists and
            // nothing occupies the path; otherwise the user picks a target, and cancelling that
            // dialog skips the entry.
            if (Directory.Exists(Path.GetDirectoryName(original))
                && !File.Exists(original) && !Directory.Exists(original))
                {
                targets.Add((entry, original));
                }
            else
                {
                Microsoft.Win32.SaveFileDialog dialog = new()
                                                        {
                                                            Title = strings.TranslateFormat(StringKeys.bI(), new object[] { Path.GetFileName(original) }),
                                                            FileName = Path.GetFileName(original),
                                                            OverwritePrompt = false,
                                                            InitialDirectory = ExistingFolderOf(original),
                                                        };
                if (dialog.ShowDialog(owner) == true)
                    targets.Add((entry, dialog.FileName));
                }
            }
        // If every entry was skipped, nothing is restored and no message is shown.
        if (targets.Count == 0) return;
        (int restored, string? failure) = await _model.RestoreQuarantineAsync(targets).ConfigureAwait(true);
        if (failure != null)
            MessageDialog.Show(owner, strings[StringKeys.bF()], failure,
                StringKeys.W(), strings[StringKeys.w()], StringKeys.X());
        else if (restored > 0)
            MessageDialog.Show(owner,
                restored == 1 ? strings[StringKeys.bJ()] : strings.TranslateFormat(StringKeys.bi(), new object[] { restored }),
                StringKeys.W(), StringKeys.W(), strings[StringKeys.w()], StringKeys.Bz());
        }

    /// <summary>The nearest existing folder above the path, or the desktop.</summary>
    private static string ExistingFolderOf(string path)
        {
        string? folder = Path.GetDirectoryName(path);
        while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            folder = Path.GetDirectoryName(folder);
        return !string.IsNullOrEmpty(folder)
            ? folder
            : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

    private void ModelChanged(object? sender, PropertyChangedEventArgs e)
        {
        // A null property name means all properties changed, so the tray is refreshed and the
        // alarm volume re-applied.
        if (e.PropertyName is
            nameof(MainViewModel.ShieldState)
            or nameof(MainViewModel.ServiceBusy)
            or nameof(MainViewModel.ServiceOperation)
            or null)
            RefreshTray();
        if (e.PropertyName == null)
            _characters.ApplyVolume();
        // Detections reported while a scan is still busy sound the alarm and raise the alert
        // early, before ScanCompleted runs.
        if (e.PropertyName == nameof(MainViewModel.Busy) && _model.Busy && _model.Detected > 0 && !_alarmPlayed && !Smoke)
            { PlayAlarm(); }
        if (e.PropertyName == nameof(MainViewModel.Busy) && _model.Busy
            && _model.Detected > 0 && !_characters.AlertActive && !Smoke)
            _alertRaised = _characters.TryRaiseAlert();
        // An alert that ModelChanged did not raise is ended once no threats are pending.
        if (_characters.AlertActive && !_alertRaised && _model.PendingThreats == 0)
            _characters.EndAlert();
        }

    private void RefreshTray()
        {
        // In smoke mode the tray is never created, so this returns early.
        if (_notifyIcon == null || _trayIcons == null) return;
        string shield = _model.ShieldState;
        // Update frames spin only for the StringKeys.ab() and StringKeys.aC() service operations;
        // the scanning shield state StringKeys.ac() takes precedence.
        bool spin = _model.ServiceBusy
            && (_model.ServiceOperation == StringKeys.ab() || _model.ServiceOperation == StringKeys.aC());
        System.Drawing.Icon[] frames = shield == StringKeys.ac()
            ? _trayIcons.Scan
            : spin ? _trayIcons.Update : Array.Empty<System.Drawing.Icon>();
        if (frames.Length > 0)
            {
            // Reference comparison: calling again with the same frame set keeps the current frame
            // and timer, and only a different set restarts at frame 0.
            if (_animationIcons != frames)
                {
                _animationIcons = frames;
                _animationFrame = 0;
                _notifyIcon.Icon = _animationIcons[0];
                }
            if (!_animationTimer.IsEnabled) _animationTimer.Start();
            }
        else
            {
            _animationTimer.Stop();
            _animationIcons = Array.Empty<System.Drawing.Icon>();
            // Static icons: threat for StringKeys.aD(), warning for StringKeys.ad() or
            // StringKeys.v(), safe for any other state.
            _notifyIcon.Icon = shield == StringKeys.aD()
                ? _trayIcons.Threat
                : shield == StringKeys.ad() || shield == StringKeys.v()
                    ? _trayIcons.Warning
                    : _trayIcons.Safe;
            }
        string display = "USB A/V — "
            + (spin && shield != StringKeys.ac()
                ? _model.Strings[StringKeys.ae()]
                : _model.ShieldText);
        // The tooltip is cut to 63 characters; a 70-character text keeps only its first 63.
        _notifyIcon.Text = display.Length <= 63 ? display : display[..63];
        }

    public async Task ConfirmExitAsync()
        {
        Localizer strings = _model.Strings;
        if (!MessageDialog.Show(null, strings[StringKeys.BQ()], strings[StringKeys.Bq()],
                strings[StringKeys.BR()], strings[StringKeys.Br()], StringKeys.X()))
            return;
        await ShutdownAsync().ConfigureAwait(true);
        }

    /// <summary>
    /// Order matters: Exiting is set first so pending async methods stop, windows are hidden before
    /// the model is disposed, the tray icon is hidden and disposed before the icon set it uses, and
    /// only then are windows closed and the application shut down. A second call returns at once.
    /// </summary>
    public async Task ShutdownAsync()
        {
        if (Exiting) return;
        Exiting = true;
        _animationTimer.Stop();
        _characters.ResetStage();
        // ToList copies the window collection because hiding or closing windows can change it
        // while it is being enumerated.
        foreach (Window window in Application.Current.Windows.OfType<Window>().ToList())
            window.Hide();
        await _model.DisposeAsync().ConfigureAwait(true);
        if (_notifyIcon != null) { _notifyIcon.Visible = false; _notifyIcon.Dispose(); }
        _trayIcons?.Dispose();
        foreach (Window window in Application.Current.Windows.OfType<Window>().ToList())
            window.Close();
        Application.Current.Shutdown();
        }

    /// <summary>
    /// The task is discarded; errors are reported inside QuarantineActionAsync through dialogs.
    /// </summary>
    private void QuarantineSelected(string action) => _ = QuarantineActionAsync(action);

    private void StartServiceOperation(string operation) => _ = RunServiceAsync(operation);

    private void UsbMaintenanceEvent(string action)
    {
        _usbToast?.UpdateMessage(action);
    }

    private void TickAnimation(object? sender, EventArgs e)
        {
        if (_notifyIcon == null || _animationIcons.Length == 0) return;
        // Wraps around the frame set; with 4 frames, frame 3 is followed by frame 0.
        _animationFrame = (_animationFrame + 1) % _animationIcons.Length;
        _notifyIcon.Icon = _animationIcons[_animationFrame];
        }

    private void TrayIconClicked(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
        // The cursor position is read on the tray callback; the reaction runs on the dispatcher.
        ChromeWindow.POINT click = ChromeWindow.GetCursorPosition();
        // Stored so OnTrayActivated can later open the panel next to the same click.
        _characters.LastTrayClick = click;
        // The reaction is queued to the main window's dispatcher; left click toggles the panel,
        // right click opens the tray menu, and other buttons do nothing.
        _ = _main.Dispatcher.BeginInvoke(() =>
        {
        if (e.Button == System.Windows.Forms.MouseButtons.Left) { TogglePanel(click); return; }
        if (e.Button == System.Windows.Forms.MouseButtons.Right) { ShowTrayMenu(click); }
        });
        }
    }
