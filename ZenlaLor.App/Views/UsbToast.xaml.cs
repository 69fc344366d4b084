/*
 * Drives a small toast window that shows a drive scan's progress and then its outcome, reading
 * from the shell's shared model. ShowScanning enters the scanning state and shows a running file
 * count, and ShowSummary ends it and remembers the summary id. When the model later switches to
 * its result view for that same id, OnModelPropertyChanged replaces the summary with the model's
 * own title and tone, once. A six-second timer hides the toast, but it is started only after clean
 * results and is paused while the pointer is over the toast.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using IconRendering;
using ZenlaLor.App.Localization;
using ZenlaLor.App.ViewModels;
using ZenlaLor.Core;

namespace ZenlaLor.App.Views;

public partial class UsbToast : ChromeWindow
{
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    private readonly ShellController _shell;
    private bool _isScanning;
    /// <summary>
    /// Holds the id of the summary last shown until the model's matching result is applied, so that
    /// result is applied at most once.
    /// </summary>
    private string? _scanId;
    /// <summary>
    /// Records whether a hide was pending when the pointer entered, so leaving restarts only a hide
    /// that was already counting down.
    /// </summary>
    private bool _hidePaused;

    public UsbToast(ShellController shell)
    {
        _shell = shell;
        InitializeComponent();
        DataContext = shell.Model;
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            Hide();
        };
        shell.Model.PropertyChanged += OnModelPropertyChanged;
        // Closing is cancelled and turned into Hide so the same instance is reused; only while the
        // shell is exiting does the window really close.
        Closing += (_, e) =>
        {
            if (!_shell.Exiting) { e.Cancel = true; Hide(); }
        };
        // While the pointer rests on the toast the auto-hide is paused, so a
        // result the user is about to read never vanishes mid-sentence; leaving resumes it.
        MouseEnter += (_, _) => { _hidePaused = _hideTimer.IsEnabled; _hideTimer.Stop(); };
        MouseLeave += (_, _) => { if (_hidePaused && IsVisible && !_isScanning) _hideTimer.Start(); _hidePaused = false; };
    }

    public bool Running
    {
        get { return _isScanning; }
    }

    public void ShowToast()
    {
        if (IsVisible)
        {
            return;
        }

        PositionBottomRight(12);
        Show();
    }

    public void ShowScanning(ScanRequest request, string driveName, bool reveal = true)
    {
        _isScanning = true;
        _hidePaused = false;
        // Stops a hide left over from an earlier result so it cannot close the toast mid-scan.
        _hideTimer.Stop();
        TitleText.Text = Strings.ToastScan;
        TitleText.Foreground = (Brush)FindResource(ThemeManager.DangerText);
        AccentBorder.Background = (Brush)FindResource(ThemeManager.DangerBrush);
        MessageText.Text = driveName;
        ProgressBar.Visibility = Visibility.Visible;
        ProgressBar.IsIndeterminate = true;
        UpdateCount();

        // With reveal false the content is still updated while the toast stays hidden.
        if (reveal)
        {
            ShowToast();
        }
        else
        {
            Hide();
        }
    }

    public void ShowSummary(ScanSummary summary)
    {
        _isScanning = false;
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Visibility = Visibility.Hidden;
        _scanId = summary.Id;

        Localizer loc = Localizer.Current;
        // Only findings classed as threats are counted.
        int count = summary.Findings.Count(MainViewModel.IsThreatKind);
        bool failed = summary.Error != null || summary.Cancelled;
        // Threats take priority over failure, so a cancelled scan that found 2 threats still shows
        // the danger result.
        if (count > 0)
        {
            ShowResult(Strings.BuiltInFindings, Strings.Danger,
                _shell.Model.FormatCount(MainViewModel.FindingsBase, count));
        }
        else if (failed)
        {
            // A scan that could not finish must never read as a clean sign-off.
            string reason = summary.Error != null ? loc[Strings.ScanFailed] : loc[Strings.ScanCancelled];
            ShowResult(Strings.Attention, Strings.Warn, reason);
        }
        else
        {
            ShowResult(Strings.Clean, Strings.Ok, loc[Strings.ClipboardReady]);
        }

        DetailText.Text = loc.TranslateFormat(Strings.ItemsExaminedFormat, summary.Examined.ToString("N0", loc.Culture));
        // The timer is armed only for a visible, finished scan with no threats.
        if (IsVisible && count == 0 && !failed)
        {
            _hideTimer.Start();
        }
    }

    public void UpdateMessage(string message)
    {
        // While scanning, DetailText holds the running count, so outside messages are dropped.
        if (_isScanning)
        {
            return;
        }

        DetailText.Text = message;
        DetailText.ToolTip = message;
        // Stop then Start restarts the full six seconds, but only when a hide was already pending.
        if (IsVisible && _hideTimer.IsEnabled)
        {
            _hideTimer.Stop();
            _hideTimer.Start();
        }
    }

    private void ShowResult(string title, string tone, string message)
    {
        TitleText.Text = title;
        TitleText.Foreground = (Brush)FindResource(tone);
        // Each tone needs both its text resource and a tone-plus-suffix brush resource, or
        // FindResource throws.
        AccentBorder.Background = (Brush)FindResource(tone + ThemeManager.BrushSuffix);
        MessageText.Text = message;
    }

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isScanning && e.PropertyName == nameof(MainViewModel.Examined))
        {
            UpdateCount();
        }

        MainViewModel model = _shell.Model;
        if (_isScanning || _scanId == null || e.PropertyName != nameof(MainViewModel.ScanView))
        {
            return;
        }

        // Events from another scan's result, or from non-result views, are ignored.
        if (model.ScanView != Strings.ScanViewResult || model.LastSummary?.Id != _scanId)
        {
            return;
        }

        bool clean = model.ScanTone == Strings.Ok;
        ShowResult(clean ? Strings.Clean : Strings.Attention, model.ScanTone, model.ScanTitle);
        _scanId = null;
        // Only a clean result earns the hold; a warning stays up for as long
        // as it takes to read.
        if (IsVisible && clean && !IsMouseOver)
        {
            _hideTimer.Start();
        }
    }

    private void UpdateCount()
    {
        Localizer loc = Localizer.Current;
        // With a count of 1024 under en-US this shows the prefix, the separator and 1,024.
        DetailText.Text = loc[Strings.FilesPrefix] + Strings.CountSeparator + _shell.Model.Examined.ToString("N0", loc.Culture);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        _hideTimer.Stop();
        Hide();
    }

    protected override void CloseWindow()
    {
        // Hides instead of closing, matching the Closing handler.
        Hide();
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        Hide();
        // The toast is hidden before the shell navigates to the Open command.
        _shell.Navigate(Tray.Command.Open);
    }
}
