/*
 * Backs the main window of a file-scanning app. It loads settings and scan history from a
 * DataStore, asks the ServiceClient engine for product status, queues ScanRequest objects on a
 * ScanQueue, and turns the queue's Started, Message and Completed events into bindable properties
 * on the dispatcher thread. Each settings change goes through SaveSettings, which replaces the
 * immutable settings record, raises a change and writes the file behind a one-slot semaphore.
 * Engine and quarantine operations set ServiceBusy while they run, and drives that arrive
 * meanwhile wait in pendingAttachments until FlushPendingVolumes runs at the end. A one-minute
 * DispatcherTimer runs the release check, base-age notice, scheduled and startup scans, licence
 * notices and update retries. Ready stays false until StartAsync gets a first status from the
 * engine, and DisposeAsync cancels the shared stopping token and waits for the last write.
 */
using AppData;
using IconRendering;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using ZenlaLor.Core;
using ZenlaLor.Infrastructure;

namespace ZenlaLor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    private readonly Dispatcher dispatcher;
    private readonly ServiceClient worker;
    private readonly DataStore store;
    private readonly ScanScheduler scheduler;
    private readonly ScanQueue queue;
    /// <summary>
    /// Allows one write at a time in RunExclusiveAsync, so settings and history saves run in the
    /// order they were queued. DisposeAsync takes it once to wait for the last write to finish.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled only in DisposeAsync. Update and service operations link their own sources to it,
    /// and their catch blocks check it to tell a user's cancel apart from shutdown.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private readonly DispatcherTimer schedule;
    /// <summary>
    /// Holds drives the watcher reported as newly added, keyed by root path with ordinal
    /// comparison. A drive reported twice before a flush is stored once, with the later UsbVolume.
    /// </summary>
    private readonly Dictionary<string, UsbVolume> pendingAttachments = new(StringComparer.Ordinal);
    private AppSettings settings;
    private ProductStatus? product;
    private SpeechService? speech;
    private bool ready;
    private bool busy;
    private bool serviceBusy;
    /// <summary>
    /// Holds the user-level autorun state read in StartAsync. It is used when no machine-level
    /// entry exists. startupReady is set only when StartAsync watches drives; until then the
    /// StartWithWindows setter does nothing.
    /// </summary>
    private bool startupValue;
    private bool startupReady;
    private string status;
    private string detail;
    private string currentPath;
    private string notice;
    private string email;
    private int tab;
    private long examined;
    private long detected;
    private long skipped;
    private Finding? selectedFinding;
    private QuarantineEntry? selectedQuarantine;
    private ScanSummary? selectedHistory;
    private readonly ObservableCollection<LocalizedItem> voices = [];
    private readonly ObservableCollection<UsbVolume> volumes = [];
    private readonly ObservableCollection<Finding> findings = [];
    private readonly ObservableCollection<QuarantineEntry> quarantine = [];
    private readonly ObservableCollection<ScanSummary> history = [];
    private readonly IReadOnlyList<Choice> animationLevels;
    private readonly IReadOnlyList<Choice> sensitivityLevels;
    private readonly IReadOnlyList<Choice> threatActions;
    private readonly IReadOnlyList<int> driveSizes;
    private readonly IReadOnlyList<int> startupDelays;
    private readonly IReadOnlyList<int> updateIntervals;
    private HttpClient? http;
    private ProxyOptions? proxyClientFor;
    /// <summary>
    /// Starts at the minimum value, so the first timer tick after start runs a release check.
    /// </summary>
    private DateTimeOffset nextAppCheck = DateTimeOffset.MinValue;
    private CancellationTokenSource? appUpdateCancel;
    private long appUpdatePercent;
    private bool appUpdateCancelled;
    private bool appUpdateNotified;
    private Action<string>? updateMessage;
    /// <summary>
    /// The engine base counts as outdated once its age passes this number of days. At 7 days it is
    /// still current; at 8 it is outdated.
    /// </summary>
    public const int RemindAfterDays = 7;
    /// <summary>
    /// The last BaseOutdated value the timer saw. The notice and the shield refresh happen only
    /// when the value flips, not on every tick.
    /// </summary>
    private bool baseStale;
    private string pendingNotice;
    /// <summary>
    /// Left at its default, which is earlier than any real time, so the first qualifying tick runs
    /// a licence check.
    /// </summary>
    private DateTimeOffset nextLicenseCheck;
    private bool localLicenseNoticeShown;
    private ScanRequest? currentRequest;
    private ScanSummary? lastSummary;
    private readonly ObservableCollection<Finding> threats = [];
    private bool engineDown;
    private Action<ScanRequest>? scanStarted;
    private Action<ScanSummary>? scanCompleted;
    private bool startupPolicyExists;
    private readonly RelayCommand folderCommand;
    private readonly RelayCommand fileCommand;
    private readonly RelayCommand quickCommand;
    private readonly RelayCommand fullCommand;
    private readonly RelayCommand cancelCommand;
    private readonly RelayCommand scanVolumeCommand;
    private readonly RelayCommand exportCommand;
    private readonly RelayCommand isolateCommand;
    private readonly RelayCommand restoreCommand;
    private readonly RelayCommand deleteCommand;
    private readonly RelayCommand refreshQuarantineCommand;
    private readonly RelayCommand updateCommand;
    private readonly RelayCommand cancelServiceCommand;
    private readonly RelayCommand activateCommand;
    private readonly RelayCommand importCommand;
    private readonly RelayCommand exportUpdateCommand;
    private readonly RelayCommand voiceTestCommand;
    private Action<bool>? pickRequested;
    private Action? exportRequested;
    private Action<string>? quarantineRequested;
    private Action<string>? serviceRequested;
    /// <summary>
    /// Set while a history save is waiting in QueueHistorySave. It stays set after a cancelled
    /// delay, so FlushHistoryAsync in DisposeAsync still writes that history.
    /// </summary>
    private bool historySavePending;
    private readonly IReadOnlyList<int> hours;
    /// <summary>
    /// The cancel source of the running service operation, or null when none runs. Progress
    /// callbacks compare themselves to it and drop reports from an earlier operation.
    /// </summary>
    private CancellationTokenSource? activationCancel;
    private long downloaded;
    private long downloadTotal;
    private bool serviceCancelled;
    private bool proxyLoginNeeded;
    private bool serviceRejected;
    private string? openReportId;
    private readonly RelayCommand reportDetailsCommand;
    private string serviceOperation = string.Empty;
    private IReadOnlyList<QuarantineEntry> selectedQuarantines = Array.Empty<QuarantineEntry>();
    /// <summary>
    /// Together with updateAttempts, this sets the backoff for automatic updates. RetryUpdateAsync
    /// moves it forward after each try, and a network reconnect can pull it closer.
    /// </summary>
    private DateTimeOffset nextUpdateAttempt;
    private int updateAttempts;
    private readonly bool watchesVolumes;
    /// <summary>
    /// Set once a startup scan was queued, or once the timer finds one already ran since boot.
    /// After that, the startup branch is skipped for the rest of the run.
    /// </summary>
    private bool startupScanDone;
    private UpdateInfo? newRelease;
    /// <summary>
    /// Null means the panel follows ActiveCharacter. StepBrowsedCharacter sets it to an entry id.
    /// </summary>
    private string? browsedCharacter;

    /// <summary>
    /// Joins the services: the data root's store, the engine host, the drive watcher and the scan
    /// queue on that engine. A request without a volume counts as always available; a drive's
    /// request only while the watcher still sees that drive. Only an instance that watches drives
    /// runs the startup scan.
    /// </summary>
    public MainViewModel(bool watchesVolumes = true)
    {
        this.watchesVolumes = watchesVolumes;
        dispatcher = Dispatcher.CurrentDispatcher;
        settings = new AppSettings();
        // Every text field starts non-null, so bindings and comparisons such as Notice ==
        // Strings[key] work before StartAsync.
        status = detail = currentPath = notice = email = pendingNotice = string.Empty;
        worker = new ServiceClient();
        // The returned root becomes store.Root, which is the data root passed to every scan,
        // service request and quarantine store.
        store = new DataStore(DataPaths.CreateDataDirectories());
        scheduler = new ScanScheduler();
        queue = new ScanQueue(worker, request => request.VolumeIdentity == null || scheduler.IsAttached(request));
        // Each queue handler goes through Dispatch, so the collections and properties change only
        // on the dispatcher that created this instance.
        queue.Started += request => Dispatch(() =>
        {
            CurrentRequest = request;
            // A new scan starts with an empty findings list and zero counters. ApplySummary fills
            // Findings again from the finished summary.
            Findings.Clear();
            Examined = Detected = Skipped = 0;
            CurrentPath = request.Path;
            SetBusy(true);
            scanStarted?.Invoke(request);
        });
        queue.Message += message => Dispatch(() =>
        {
            // Only messages that carry progress change the counters; any other message is ignored
            // here.
            if (message.Progress is { } progress)
            {
                Examined = progress.Examined;
                Detected = progress.Detected;
                Skipped = progress.Skipped;
                CurrentPath = progress.Current;
            }
        });
        queue.Completed += summary => Dispatch(() => HandleScanCompleted(summary));

        // Choice values are what the index bindings hold. AnimationLevel reads and writes 0 to 2,
        // HeuristicLevel 1 to 3, and ThreatActionIndex 0 to 1.
        animationLevels = [new(0, "SETTINGS:AnimationsNone"), new(1, "SETTINGS:AnimationsNormal"), new(2, "SETTINGS:AnimationsFew")];
        sensitivityLevels = [new(1, "SETTINGS:SensitivityLow"), new(2, "SETTINGS:SensitivityNormal"), new(3, "SETTINGS:SensitivityHigh")];
        threatActions = [new(0, "SETTINGS:ThreatAsk"), new(1, "SETTINGS:ThreatQuarantine")];
        // These lists only feed the pickers. The setters accept wider ranges: MaxUsbSizeGb any
        // value of 1 or more, StartupScanDelay 1 to 120, and UpdateHours 1 to 168.
        driveSizes = [8, 16, 32, 64, 128, 256, 512, 1024, 2048];
        startupDelays = [1, 2, 5, 10, 15, 30, 60, 120];
        updateIntervals = [1, 2, 4, 6, 12, 24, 48, 168];
        // Gives the 24 choices 0 to 23 that ScanHour clamps to.
        hours = Enumerable.Range(0, 24).ToList();

        // Busy is not part of this check, so the user can queue a further scan while one runs.
        // CanService, by contrast, also needs an empty queue.
        bool CanScan() => Ready && !ServiceBusy;
        // Restore and delete work with either a single SelectedQuarantine or a multi-selection
        // made through SetQuarantineSelection.
        bool QuarantineSelected() => CanService && (SelectedQuarantine != null || selectedQuarantines.Count > 0);
        folderCommand = new(_ => pickRequested?.Invoke(true), CanScan);
        fileCommand = new(_ => pickRequested?.Invoke(false), CanScan);
        // Quick: the system's inventory, as the scheduled scan reads it. Full: that, then every
        // ready fixed or removable drive.
        quickCommand = new(_ => TryStartScan(new ScanRequest(store.Root, StringKeys.y(), null, StringKeys.gs(), null, 2, true, 128, false)), CanScan);
        fullCommand = new(_ =>
        {
            // A full scan first queues the quick request and then one request per drive. Each
            // enqueue can be refused on its own, and Notice ends up showing the outcome of the
            // last one.
            quickCommand.Execute(null);
            // Drives that are not ready are skipped, and only fixed and removable drive types are
            // queued.
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable))
            {
                TryStartScan(new ScanRequest(drive.RootDirectory.FullName, StringKeys.y(), null, StringKeys.Z(), null, 2, true, 128, false));
            }
        }, CanScan);
        // Only Busy gates cancelling, and it goes to the queue's current scan. Requests still
        // waiting in the queue are not touched here.
        cancelCommand = new(_ => queue.CancelCurrent(), () => Busy);
        scanVolumeCommand = new(volume =>
        {
            // A parameter that is not a UsbVolume does nothing. The request carries the drive's
            // identity, so the queue's predicate drops it if the drive leaves.
            if (volume is UsbVolume usb)
            {
                TryStartScan(new ScanRequest(usb.Root, StringKeys.T(), usb.Identity, StringKeys.Z(), null, 2, true, 128, false));
            }
        }, CanScan);
        exportCommand = new(_ => exportRequested?.Invoke(), () => History.Count > 0);
        // The three quarantine commands only raise QuarantineRequested with an action key. A
        // subscriber is expected to call RunQuarantineActionAsync or a batch method.
        isolateCommand = new(_ => quarantineRequested?.Invoke(StringKeys.bC()), () => CanService && SelectedFinding != null);
        restoreCommand = new(_ => quarantineRequested?.Invoke(StringKeys.bf()), QuarantineSelected);
        deleteCommand = new(_ => quarantineRequested?.Invoke(StringKeys.bc()), QuarantineSelected);
        refreshQuarantineCommand = new(_ => _ = ReloadQuarantineAsync());
        // Update, activate, import and export-update only raise ServiceRequested with an operation
        // key. Nothing reaches the engine unless a subscriber acts on it.
        updateCommand = new(_ => serviceRequested?.Invoke(StringKeys.ab()), () => CanService);
        cancelServiceCommand = new(_ =>
        {
            // This only signals the token. ServiceBusy is cleared by the finally block of the
            // running operation once the worker stops.
            activationCancel?.Cancel();
            NotifyServiceOperation();
        }, () => CanCancelService);
        activateCommand = new(_ => serviceRequested?.Invoke(StringKeys.bS()), () => CanActivate);
        importCommand = new(_ => serviceRequested?.Invoke(StringKeys.aC()), () => CanService);
        // Exporting an update also needs a known engine whose sequence is above zero.
        exportUpdateCommand = new(_ => serviceRequested?.Invoke(StringKeys.bQ()), () => CanService && product is { Engine.Sequence: > 0 });
        voiceTestCommand = new(_ => _ = TestVoiceAsync());
        // Accepts either a ScanSummary or a ReportRow. For anything else, ShowReport receives null
        // and falls back to the selected or newest history entry.
        reportDetailsCommand = new(item => ShowReport(item as ScanSummary ?? (item as ReportRow)?.Summary));

        // The timer is created here but started only in StartAsync, and only when that call
        // watches drives.
        schedule = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMinutes(1) };
        schedule.Tick += async (_, _) => await OnTimerTickAsync();
    }

    public Localizer Strings => Localizer.Current;

    public IReadOnlyList<LanguageOption> Languages => Localizer.Languages;

    public ObservableCollection<LocalizedItem> Voices => voices;

    public ObservableCollection<UsbVolume> Volumes => volumes;

    public ObservableCollection<Finding> Findings => findings;

    public ObservableCollection<QuarantineEntry> Quarantine => quarantine;

    public ObservableCollection<ScanSummary> History => history;

    public bool Ready
    {
        get => ready;
        private set
        {
            SetProperty(ref ready, value, StringKeys.FT());
            // Ready, Busy and ServiceBusy feed CanScan, CanService and CanActivate. Each setter
            // therefore re-raises CanExecuteChanged, even when SetProperty found no change.
            OnCommandStates();
            NotifyUpdate();
        }
    }

    public bool Busy
    {
        get => busy;
        private set
        {
            SetProperty(ref busy, value, StringKeys.Ft());
            OnCommandStates();
            NotifyUpdate();
        }
    }

    public bool ServiceBusy
    {
        get => serviceBusy;
        private set
        {
            SetProperty(ref serviceBusy, value, StringKeys.aa());
            OnCommandStates();
        }
    }

    /// <summary>
    /// An empty queue is required as well, so quarantine and engine changes never start while a
    /// scan is running or waiting.
    /// </summary>
    public bool CanService => Ready && !Busy && !ServiceBusy && queue.Count == 0;

    /// <summary>
    /// Activation is checked without Busy, so it can run during a scan, unlike the operations gated
    /// by CanService.
    /// </summary>
    public bool CanActivate => Ready && !ServiceBusy;

    /// <summary>
    /// The two operation keys StringKeys.bS() and StringKeys.FU() are judged by CanActivate. Every
    /// other key is judged by CanService.
    /// </summary>
    private bool Gated(string operation) => operation == StringKeys.bS() || operation == StringKeys.FU() ? CanActivate : CanService;

    internal void SetBusy(bool value)
    {
        Busy = value;
    }

    public bool AutoScanUsb
    {
        get => settings.AutoScanUsb;
        set => SaveSettings(settings with { AutoScanUsb = value });
    }

    public bool CacheEnabled
    {
        get => settings.CacheEnabled;
        set => SaveSettings(settings with { CacheEnabled = value });
    }

    public bool HeuristicsEnabled
    {
        // Levels 2 and 3 both read as enabled. Setting true writes 2, so a stored 3 drops to 2;
        // setting false writes 1.
        get => settings.HeuristicLevel >= 2;
        set => SaveSettings(settings with { HeuristicLevel = value ? 2 : 1 });
    }

    public bool DailyUpdate
    {
        get => settings.DailyUpdate;
        set => SaveSettings(settings with { DailyUpdate = value });
    }

    public bool ProxyManual
    {
        get => settings.ProxyManual;
        set
        {
            // An unchanged value returns early. Without this, SaveSettings would still raise a
            // change for every property and write the file.
            if (value == settings.ProxyManual)
            {
                return;
            }

            SaveSettings(settings with { ProxyManual = value });
        }
    }

    public string ProxyHost
    {
        get => settings.ProxyHost;
        set
        {
            // Null becomes StringKeys.W() and the text is trimmed. A save happens only when the
            // trimmed text differs from the stored host.
            var trimmed = (value ?? StringKeys.W()).Trim();
            if (trimmed != settings.ProxyHost)
            {
                SaveSettings(settings with { ProxyHost = trimmed });
            }
        }
    }

    public string ProxyPort
    {
        get => settings.ProxyPort <= 0
            ? StringKeys.W()
            : settings.ProxyPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        set
        {
            var trimmed = (value ?? StringKeys.W()).Trim();
            // "8080" is stored as 8080. Text such as "0", "70000" or "abc" becomes 0, which the
            // getter shows as StringKeys.W().
            var port = int.TryParse(trimmed, out var number) && number is > 0 and <= 65535 ? number : 0;
            if (port != settings.ProxyPort)
            {
                SaveSettings(settings with { ProxyPort = port });
                return;
            }

            // Reached when the parsed port equals the stored one, for example typing "abc" while 0
            // is stored. No save happens, but the change lets the bound text re-read and show the
            // stored value.
            OnPropertyChanged(StringKeys.Fu());
        }
    }

    public string ProxyUser
    {
        get => settings.ProxyUser;
        set
        {
            var trimmed = (value ?? StringKeys.W()).Trim();
            if (trimmed != settings.ProxyUser)
            {
                SaveSettings(settings with { ProxyUser = trimmed });
            }
        }
    }

    public string ProxyPassword
    {
        get
        {
            // The stored value is base64 of DataProtector output, and a zero-length stored value
            // means no password.
            if (settings.ProxyPassword.Length == 0)
            {
                return StringKeys.W();
            }

            try
            {
                // A value that is not valid base64, or that DataProtector cannot unprotect, reads
                // as StringKeys.W() instead of throwing into the binding.
                return Encoding.UTF8.GetString(DataProtector.Unprotect(
                    Convert.FromBase64String(settings.ProxyPassword)));
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException
                or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return StringKeys.W();
            }
        }
        set
        {
            var clear = value ?? StringKeys.W();
            // The new text is compared with the decrypted current password, so typing the same
            // password again causes no re-protection and no save.
            if (clear == ProxyPassword)
            {
                return;
            }

            SaveSettings(settings with
            {
                ProxyPassword = clear.Length == 0
                    ? StringKeys.W()
                    : Convert.ToBase64String(DataProtector.Protect(Encoding.UTF8.GetBytes(clear)))
            });
        }
    }

    /// <summary>
    /// Returns null unless manual proxy is on. Client() compares this result with the options of
    /// its cached HttpClient.
    /// </summary>
    internal ProxyOptions? BuildProxyOptions()
    {
        if (!settings.ProxyManual)
        {
            return null;
        }

        return ProxyFactory.CreateOptions(settings.ProxyHost, settings.ProxyPort, settings.ProxyUser, ProxyPassword);
    }

    private void RefreshChoices()
    {
        // Choice.Name reads Localizer.Current on every access, so after a language switch each
        // choice must raise its own change to refresh its label.
        foreach (var choice in SensitivityLevels.Concat(ThreatActions).Concat(AnimationLevels))
        {
            choice.RaiseLabelChanged();
        }
    }

    public IReadOnlyList<Choice> AnimationLevels => animationLevels;

    public bool FewAnimations => AnimationLevel == 2;

    public int AnimationLevel
    {
        // Any stored string that is neither of the two known values reads as level 1.
        get => settings.CharacterAnimations == StringKeys.FV() ? 2
            : settings.CharacterAnimations == StringKeys.Fv() ? 0
            : 1;
        set
        {
            // Values outside 0 to 2, or equal to the current level, are ignored without a save.
            if (value is >= 0 and <= 2 && value != AnimationLevel)
            {
                var changed = settings with
                {
                    CharacterAnimations = value == 1 ? StringKeys.FW()
                        : value == 2 ? StringKeys.FV()
                        : StringKeys.Fv()
                };
                SaveSettings(changed);
            }
        }
    }

    public IReadOnlyList<Choice> SensitivityLevels => sensitivityLevels;

    public int HeuristicLevel
    {
        // Stored values outside 1 to 3 are clamped on read, so 0 reads as 1 and 5 as 3. The setter
        // compares with the raw stored value.
        get => Math.Clamp(settings.HeuristicLevel, 1, 3);
        set
        {
            if (value is >= 1 and <= 3 && value != settings.HeuristicLevel)
            {
                SaveSettings(settings with { HeuristicLevel = value });
            }
        }
    }

    public IReadOnlyList<Choice> ThreatActions => threatActions;

    public bool AutoQuarantine => settings.ThreatAction == StringKeys.BL();

    public int ThreatActionIndex
    {
        get => AutoQuarantine ? 1 : 0;
        set
        {
            if (value is 0 or 1 && value != ThreatActionIndex)
            {
                // Only index 1 maps to the StringKeys.BL() value that AutoQuarantine checks, and
                // index 0 writes StringKeys.Fw().
                SaveSettings(settings with { ThreatAction = value == 1 ? StringKeys.BL() : StringKeys.Fw() });
            }
        }
    }

    public bool UnhideUsb
    {
        get => settings.UnhideUsb;
        set => SaveSettings(settings with { UnhideUsb = value });
    }

    public bool UpdateFromUsb
    {
        get => settings.UpdateFromUsb;
        set => SaveSettings(settings with { UpdateFromUsb = value });
    }

    public bool CopyUpdateToUsb
    {
        get => settings.CopyUpdateToUsb;
        set => SaveSettings(settings with { CopyUpdateToUsb = value });
    }

    public bool ProDailyUpdate
    {
        // The three Pro options read false without a Pro licence, even when stored as true. The
        // setters write the underlying flag, so the choice is kept through a licence lapse.
        get => IsProLicensed() && DailyUpdate;
        set => DailyUpdate = value;
    }

    public bool ProUpdateFromUsb
    {
        get => IsProLicensed() && UpdateFromUsb;
        set => UpdateFromUsb = value;
    }

    public bool ProCopyUpdateToUsb
    {
        get => IsProLicensed() && CopyUpdateToUsb;
        set => CopyUpdateToUsb = value;
    }

    public bool LimitUsbSize
    {
        get => settings.LimitUsbSize;
        set => SaveSettings(settings with { LimitUsbSize = value });
    }

    public IReadOnlyList<int> DriveSizes => driveSizes;

    public int MaxUsbSizeGb
    {
        get => settings.MaxUsbSizeGb;
        set
        {
            // Only the lower bound is checked, so a size that is not in DriveSizes is also
            // accepted.
            if (value >= 1 && value != settings.MaxUsbSizeGb)
            {
                SaveSettings(settings with { MaxUsbSizeGb = value });
            }
        }
    }

    public bool StartupScan
    {
        get => settings.StartupScan;
        set => SaveSettings(settings with { StartupScan = value });
    }

    public IReadOnlyList<int> StartupDelays => startupDelays;

    public int StartupScanDelay
    {
        get => settings.StartupScanDelay;
        set
        {
            if (value is >= 1 and <= 120 && value != settings.StartupScanDelay)
            {
                SaveSettings(settings with { StartupScanDelay = value });
            }
        }
    }

    public IReadOnlyList<int> UpdateIntervals => updateIntervals;

    public int UpdateHours
    {
        get => settings.UpdateHours;
        set
        {
            if (value is >= 1 and <= 168 && value != settings.UpdateHours)
            {
                SaveSettings(settings with { UpdateHours = value });
            }
        }
    }

    public bool Alarm
    {
        get => settings.Alarm;
        set => SaveSettings(settings with { Alarm = value });
    }

    public int AlarmVolume
    {
        get => settings.AlarmVolume;
        set
        {
            // The volume is clamped before the comparison: 150 is stored as 100 and -5 as 0, and
            // an unchanged result causes no save.
            var clamped = Math.Clamp(value, 0, 100);
            if (clamped != settings.AlarmVolume)
            {
                SaveSettings(settings with { AlarmVolume = clamped });
            }
        }
    }

    /// <summary>
    /// The alarm is audible only when it is on and the active character either has no sound pack or
    /// has character sound turned off.
    /// </summary>
    public bool AlarmAudible => Alarm && (ActiveCharacter.Pack == null || !CharacterSound);
    public string LicenseAccount => product?.Account ?? StringKeys.W();

    private HttpClient Client()
    {
        // A new HttpClient with a 20-second timeout is built the first time, and again whenever
        // the proxy options compare as not equal to those of the cached client.
        var wanted = BuildProxyOptions();
        if (http == null || wanted != proxyClientFor)
        {
            proxyClientFor = wanted;
            http = new HttpClient(ProxyFactory.CreateHandler(wanted, true, true)) { Timeout = TimeSpan.FromSeconds(20) };
        }

        return http;
    }

    public bool HasNewVersion => newRelease != null;

    /// <summary>
    /// While an app update is downloading, the text also shows AppUpdatePercent formatted with the
    /// current culture.
    /// </summary>
    public string NewVersionText => newRelease is not { } release
        ? StringKeys.W()
        : !AppUpdating
            ? Strings.TranslateFormat(StringKeys.FX(), new object[] { release.Version.ToString(3) })
            : Strings.TranslateFormat(StringKeys.Fx(), new object[] { release.Version.ToString(3),
                AppUpdatePercent.ToString(StringKeys.es(), Strings.Culture) });

    public string NewVersionUrl => newRelease?.Url ?? string.Empty;

    public bool AppUpdating => appUpdateCancel != null;

    /// <summary>
    /// The button caption depends on CanUpdateApp, so the page-opening path and the self-update
    /// path get different texts.
    /// </summary>
    public string NewVersionButton => Strings[CanUpdateApp ? StringKeys.dn() : StringKeys.dm()];

    public long AppUpdatePercent => appUpdatePercent;

    /// <summary>
    /// The app updates itself only when the release names its installer with the hash and size to
    /// check it against; otherwise the release's page is opened instead.
    /// </summary>
    public bool CanUpdateApp => newRelease is { File: not null, Sha256: not null, Size: > 0 };

    /// <summary>
    /// Looks for a newer release at most every 12 hours, after removing staged installers that are
    /// not newer than this version; the first release found is shown as the notice. A failed look is
    /// tried again at the next check time.
    /// </summary>
    public async Task RefreshUpdatesAsync()
    {
        // The next check time is set before the attempt, so ticks that come during a slow check do
        // not start a second one.
        nextAppCheck = DateTimeOffset.Now.AddHours(12);
        var current = typeof(MainViewModel).Assembly.GetName().Version!;
        try
        {
            // Removing old installers reads the disk, so it runs on the thread pool.
            await Task.Run(() => UpdateManager.CleanOldInstallers(store.Root, current));
            var (available, release) = await UpdateClient.CheckForUpdateAsync(Client(), current, stopping.Token);
            newRelease = available ? release : null;
        }
        catch (Exception)
        {
            // A failure returns before NotifyApp, so the previous newRelease and the bound texts
            // stay as they were.
            return;
        }

        NotifyApp();
        // The new-version notice appears at most once per run, however many checks find the
        // release.
        if (newRelease != null && !appUpdateNotified)
        {
            appUpdateNotified = true;
            Notice = NewVersionText;
        }
    }

    /// <summary>
    /// Fetches the signed manifest, stages the release's installer in the data root with
    /// UpdateManager and returns a verified copy of it to run. Null when there is nothing to
    /// install, when the user cancelled (AppUpdateCancelled) or when it failed (the notice says
    /// why).
    /// </summary>
    public async Task<string?> CheckForUpdateAsync()
    {
        // A second call while one download runs returns null at once instead of starting another.
        if (AppUpdating)
        {
            return null;
        }

        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        // A non-null appUpdateCancel is what makes AppUpdating true. The finally block clears it
        // on every exit path.
        appUpdateCancel = cancel;
        AppUpdateCancelled = false;
        appUpdatePercent = 0;
        NotifyApp();
        try
        {
            var current = typeof(MainViewModel).Assembly.GetName().Version!;
            var (available, release, signed) = await UpdateClient.FetchManifestAsync(Client(), current, cancel.Token);
            newRelease = available ? release : null;
            // When there is no release, or the release lacks an installer, hash or size, the
            // method returns null; newRelease is already updated for the notice.
            if (newRelease is not { } notice || !CanUpdateApp)
            {
                return null;
            }

            var installer = Path.Combine(UpdateManager.GetUpdateFolder(store.Root), UpdateFiles.GetInstallerFileName(notice.Version));
            // The staging task is started but not awaited yet, so the loop below can poll its
            // progress.
            var staging = UpdateManager.DownloadAndVerifyAsync(store.Root, Client(), notice, signed, cancel.Token);
            // UpdateManager reports no progress, so the percentage is read from the partial
            // download beside the installer.
            while (await Task.WhenAny(staging, Task.Delay(250)) != staging)
            {
                var part = new FileInfo(installer + global::Localization.LiteralStrings.x());
                if (part.Exists)
                {
                    // CanUpdateApp guarantees Size > 0. For example, 30 MB written of 120 MB gives
                    // 25; a partial file larger than the declared size is capped at 100.
                    appUpdatePercent = Math.Min(100, part.Length * 100 / notice.Size);
                    NotifyApp();
                }
            }

            // Awaiting the finished task again rethrows any staging failure into the catch block
            // below.
            await staging;
            // The verified installer is copied to the installer name under UpdateFiles.Folder, and
            // that copy's path is what the caller receives to run.
            return await Task.Run(() => UpdateManager.CopyVerifiedInstaller(new UpdateManager.UpdateCandidate(notice, installer),
                Path.Combine(UpdateFiles.Folder, UpdateFiles.GetInstallerFileName(notice.Version))));
        }
        catch (Exception ex)
        {
            // Only the user's own cancel counts as cancelled; shutdown and errors leave a notice.
            AppUpdateCancelled = ex is OperationCanceledException && cancel.IsCancellationRequested
                && !stopping.IsCancellationRequested;
            if (!AppUpdateCancelled)
            {
                Notice = ex.Message;
            }

            return null;
        }
        finally
        {
            appUpdateCancel = null;
            NotifyApp();
        }
    }

    public bool AppUpdateCancelled
    {
        get => appUpdateCancelled;
        private set => appUpdateCancelled = value;
    }

    public void CancelAppUpdate() => appUpdateCancel?.Cancel();

    private void NotifyApp()
    {
        // Raises each property derived from the release state, such as the version text, button
        // caption, percentage and badge, after any change to newRelease or the download.
        foreach (var property in new[] { StringKeys.FY(), StringKeys.Fy(), StringKeys.FZ(), StringKeys.Fz(), StringKeys.fA(), StringKeys.fa(), StringKeys.fB() })
        {
            OnPropertyChanged(property);
        }
    }

    public bool UpdateBadge => BaseOutdated || HasNewVersion;

    private async Task RetryUpdateAsync()
    {
        // Pushed an hour ahead first, so timer ticks during the attempt do not start another one.
        nextUpdateAttempt = DateTimeOffset.Now.AddHours(1);
        if (await RunServiceOperationAsync(StringKeys.ab(), null, null))
        {
            // A success resets the backoff, so the next failure waits 5 minutes again.
            updateAttempts = 0;
            return;
        }

        // A user cancel keeps the one-hour wait and does not count as a failed attempt.
        if (ServiceCancelled)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        // Post-increment: consecutive failures wait 5, 15, 30, then 60 minutes. For example, the
        // third failure reads 2 and waits 30 minutes. A network reconnect can shorten this to 20
        // seconds.
        nextUpdateAttempt = now.AddMinutes(updateAttempts++ switch
        {
            0 => 5,
            1 => 15,
            2 => 30,
            _ => 60,
        });
    }

    public string? LicenseRelease => product?.Release;

    public bool HasLicenseAccount => IsProLicensed() && !string.IsNullOrEmpty(product?.Account);

    public event Action<string>? UsbMaintenance
    {
        // Raised with post-scan drive messages and licence notices, after the same text has been
        // put in Notice.
        add => updateMessage += value;
        remove => updateMessage -= value;
    }

    public bool ScheduledScan
    {
        get => settings.ScheduledScan;
        set => SaveSettings(settings with { ScheduledScan = value });
    }

    public int ScanHour
    {
        get => settings.ScanHour;
        set
        {
            // The value is clamped, so 25 is stored as 23, and it is saved even when unchanged.
            // The extra change covers a property that depends on the hour.
            SaveSettings(settings with { ScanHour = Math.Clamp(value, 0, 23) });
            OnPropertyChanged(StringKeys.fb());
        }
    }

    public string Language
    {
        get => settings.Language;
        set
        {
            if (value == settings.Language)
            {
                return;
            }

            // Before switching, this records which of four translated messages Notice shows, if
            // any, so the same message can be shown again in the new language.
            var wasHeard = new[] { StringKeys.fC(), StringKeys.BU(), StringKeys.fc(), StringKeys.em() }
                .FirstOrDefault(key => Notice == Strings[key]);
            // The base-age notice is formatted with a number, so it is matched as a whole and
            // rebuilt after the switch.
            var otherLanguageNotice = Notice == BaseNotice;
            var retargetPath = CurrentPath == Strings[StringKeys.fD()];
            // The order matters: the language is saved, then Localizer switches, then derived
            // texts and choice labels are raised, and only then are the remembered texts
            // retranslated.
            SaveSettings(settings with { Language = value });
            Strings.SetLanguage(value);
            Localize();
            RefreshChoices();
            if (wasHeard != null)
            {
                Notice = Strings[wasHeard];
            }
            else if (otherLanguageNotice)
            {
                Notice = BaseNotice;
            }

            if (retargetPath)
            {
                CurrentPath = Strings[StringKeys.fD()];
            }
        }
    }

    public bool Narrator
    {
        get => settings.Narrator;
        set
        {
            SaveSettings(settings with { Narrator = value });
            // Turning the narrator on loads the voices in the background. Turning it off stops any
            // speech in progress.
            if (value)
            {
                _ = LoadVoicesAsync();
                return;
            }

            speech?.Stop();
        }
    }

    public string Voice
    {
        get => settings.Voice;
        set => SaveSettings(settings with { Voice = value ?? StringKeys.W() });
    }

    public string Email
    {
        get => email;
        set => SetProperty(ref email, value, StringKeys.fd());
    }

    internal bool IsProLicensed() => product is { Pro: true };

    public bool IsPro => IsProLicensed();

    /// <summary>
    /// Remaining days round up. For example, 36 hours left is 1.5 days and shows 2; a past expiry
    /// shows 0. Without Pro, only the date is shown.
    /// </summary>
    public string LicenseExpiresText => product is { LicenseExpires: > 0 }
        ? !IsProLicensed()
            ? Strings.FormatUnixTime(product.LicenseExpires)
            : Strings.FormatUnixTime(product.LicenseExpires) + StringKeys.fE() + Strings.TranslateFormat(StringKeys.fe(), new object[]
            {
                Math.Max(0, (int)Math.Ceiling((product.LicenseExpires - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 86400d))
            })
        : StringKeys.W();

    public int BaseAgeDays => product == null
        ? 0
        : TimeConversions.DaysSince(product.Engine.Issued, DateTimeOffset.UtcNow);

    private string BaseDay => product == null
        ? StringKeys.W()
        : TimeConversions.ToLocalDate(product.Engine.Issued).ToString(StringKeys.fF(), Strings.Culture);

    /// <summary>
    /// Compares the whole-day age from TimeConversions.DaysSince with RemindAfterDays. With no
    /// product, the age is 0 and the base is not outdated.
    /// </summary>
    public bool BaseOutdated => BaseAgeDays > RemindAfterDays;

    private string BaseNotice => Strings.TranslateFormat(StringKeys.Cf(), new object[] { BaseAgeDays });

    /// <summary>
    /// Checked in order: engine failure, not ready, scanning, pending threats, outdated base, and
    /// otherwise the final state. An outdated base is shown only when none of the others apply.
    /// </summary>
    public string ShieldState => engineDown
        ? StringKeys.v()
        : !Ready ? StringKeys.ff()
        : Busy ? StringKeys.ac()
        : PendingThreats > 0 ? StringKeys.aD()
        : BaseOutdated ? StringKeys.ad()
        : StringKeys.CE();

    public string ShieldText
    {
        get
        {
            var state = ShieldState;
            return state == StringKeys.v() ? Strings[StringKeys.fG()]
                : state == StringKeys.ff() ? Strings[StringKeys.ff()]
                : state == StringKeys.ac() ? Strings[StringKeys.ac()]
                : state == StringKeys.aD() ? Strings[StringKeys.fg()]
                : state == StringKeys.ad() ? Strings[StringKeys.fH()]
                : Strings[StringKeys.fh()];
        }
    }

    public string ShieldDetail
    {
        get
        {
            var state = ShieldState;
            if (state == StringKeys.ac())
            {
                // While scanning, the detail shows the live Examined count formatted with the
                // culture's number format.
                return Strings[StringKeys.FS()] + StringKeys.CN() + Examined.ToString(StringKeys.FQ(), Strings.Culture);
            }

            if (state == StringKeys.aD())
            {
                return $"{Strings[StringKeys.fI()]}{StringKeys.CN()}{PendingThreats}";
            }

            return state == StringKeys.v() ? Detail : BaseText;
        }
    }

    private async Task CheckLicenseNoticeAsync()
    {
        // Runs at most hourly. The next time is set before the service call.
        nextLicenseCheck = DateTimeOffset.Now.AddHours(1);
        // The StringKeys.gx() operation refreshes product. A failure, or a licence that is now
        // Pro, ends the check without a notice.
        if (!await RunBackgroundServiceAsync(StringKeys.gx(), null) || IsProLicensed())
        {
            return;
        }

        string message;
        // The local-licence message is shown once per run. The other message is shown on every
        // hourly check that reaches it.
        if (product is { Local: true })
        {
            if (localLicenseNoticeShown)
            {
                return;
            }

            localLicenseNoticeShown = true;
            message = Strings[StringKeys.gY()];
        }
        else
        {
            message = Strings[StringKeys.gy()];
        }

        Notice = message;
        updateMessage?.Invoke(message);
    }

    public bool CharacterSound
    {
        get => settings.CharacterSound;
        set => SaveSettings(settings with { CharacterSound = value });
    }

    public int CharacterVolume
    {
        get => settings.CharacterVolume;
        set
        {
            var clamped = Math.Clamp(value, 0, 100);
            if (clamped != settings.CharacterVolume)
            {
                SaveSettings(settings with { CharacterVolume = clamped });
            }
        }
    }

    public bool NarratorMuted => ActiveCharacter.Pack != null;

    /// <summary>
    /// The chosen character; an entry that needs Pro reads as the first free one while the licence
    /// is not Pro.
    /// </summary>
    public ProductEntry ActiveCharacter
    {
        // Delegates to ProductCatalog with the current licence, so the value changes when the
        // licence does, with no settings change.
        get => ProductCatalog.FindAvailable(settings.Character, IsProLicensed());
        set => SaveSettings(settings with { Character = value.Id });
    }

    /// <summary>The entry the panel shows: the active one until the user steps through the catalog.</summary>
    public ProductEntry BrowsedCharacter => ProductCatalog.FindById(browsedCharacter ?? ActiveCharacter.Id);

    public void StepBrowsedCharacter(int offset)
    {
        // Moves through the catalog from the entry shown now. The null name raises every property,
        // because character texts and locks depend on it.
        browsedCharacter = ProductCatalog.FindOffset(BrowsedCharacter.Id, offset).Id;
        OnPropertyChanged(null);
    }

    /// <summary>Whether the entry can be chosen: a free one always, the others with a Pro licence.</summary>
    public bool A(ProductEntry entry) => !entry.RequiresPro || IsProLicensed();

    public bool CharacterLocked => BrowsedCharacter.RequiresPro && !IsProLicensed();

    public string CharacterName => Strings[BrowsedCharacter.NameKey];

    public void ClearPendingNotice()
    {
        // An empty pendingNotice returns early, so no refresh is raised.
        if (pendingNotice.Length == 0)
        {
            return;
        }

        pendingNotice = StringKeys.W();
        OnPropertyChanged(null);
    }

    public string TrayHeader =>
        ShieldState == StringKeys.CE()
            ? Strings[StringKeys.Et()]
            : ShieldText.ToUpper(Strings.Culture);

    /// <summary>
    /// An age of 1 uses the singular key, ages above 1 are formatted with the number, and 0 or a
    /// negative age uses the third key.
    /// </summary>
    public string UpdateAgeText => product is null
        ? Strings[StringKeys.ff()]
        : BaseAgeDays switch
        {
            1 => Strings[StringKeys.fJ()],
            > 0 and var days => Strings.TranslateFormat(StringKeys.fi(), new object[] { days }),
            _ => Strings[StringKeys.fj()],
        };

    public string UpdateDateText => product is null
        ? StringKeys.W()
        : Strings[StringKeys.fK()] + StringKeys.dI() + BaseDay + StringKeys.fk() + product.Engine.Sequence.ToString();

    public int QuarantineCount => Quarantine.Count;

    public string QuarantineFooter => Strings.TranslateFormat(StringKeys.fL(), new object[] { Quarantine.Count });

    public string HistoryFooter => Strings[StringKeys.fl()] + StringKeys.dI() + History.Count.ToString();

    public string VersionText => Strings.TranslateFormat(StringKeys.fM(), new object[] { typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? StringKeys.W() });

    public ScanRequest? CurrentRequest
    {
        get => currentRequest;
        private set => currentRequest = value;
    }

    public ScanSummary? LastSummary
    {
        get => lastSummary;
        private set => lastSummary = value;
    }

    public ObservableCollection<Finding> Threats => threats;

    /// <summary>
    /// This is an alias of Threats. Pending threats are the threat findings of finished scans that
    /// were not yet quarantined or resolved.
    /// </summary>
    private ObservableCollection<Finding> pendingThreats => Threats;

    public int PendingThreats => pendingThreats.Count;

    /// <summary>
    /// Returns a copy, so callers can iterate it while threats are removed.
    /// </summary>
    public IReadOnlyList<Finding> PendingThreatList => pendingThreats.ToList();

    /// <summary>
    /// Checked in order: scanning, no scan yet, threats still pending, a last scan whose threats
    /// are all handled, a clean finish, and otherwise an error or cancelled scan.
    /// </summary>
    public string ScanView => Busy
        ? StringKeys.ac()
        : LastSummary == null
            ? StringKeys.fN()
            : Threats.Count > 0 ? StringKeys.aD()
            : CountThreats().Threatened > 0 ? StringKeys.Dd()
            : LastSummary.Error == null && !LastSummary.Cancelled ? StringKeys.cP() : StringKeys.fm();

    /// <summary>
    /// Threatened is the larger of the threat findings listed and summary.Detected, capped at
    /// int.MaxValue. Resolved counts only the listed findings. Example: 3 listed, Detected 5, one
    /// quarantined, one still pending gives (5, 1, 1).
    /// </summary>
    private (int Threatened, int Quarantined, int Resolved) CountThreats()
    {
        if (LastSummary == null)
        {
            return default;
        }

        var initial = 0;
        var quarantined = 0;
        var undecided = 0;
        foreach (var finding in LastSummary.Findings.Where(IsThreatKind))
        {
            initial++;
            // Findings that carry the StringKeys.bU() action count as quarantined. Undecided ones
            // are those with no action that are still pending.
            if (finding.Action == StringKeys.bU())
            {
                quarantined++;
            }
            else if (finding.Action == null && pendingThreats.Any(x => Same(x, finding)))
            {
                undecided++;
            }
        }

        return ((int)Math.Min(int.MaxValue, Math.Max(initial, LastSummary.Detected)), quarantined, initial - quarantined - undecided);
    }

    public string ScanTone
    {
        get
        {
            var view = ScanView;
            // Both the error view and a partly handled threat view get the StringKeys.DE() tone.
            // The tone is StringKeys.Bz() only when every counted threat was quarantined.
            if (view == StringKeys.fm())
            {
                return StringKeys.DE();
            }

            if (view == StringKeys.Dd())
            {
                var counts = CountThreats();
                return counts.Quarantined == counts.Threatened ? StringKeys.Bz() : StringKeys.DE();
            }

            return StringKeys.Bz();
        }
    }

    public string ScanTitle
    {
        get
        {
            var view = ScanView;
            return view == StringKeys.ac() ? Strings[StringKeys.ac()]
                : view == StringKeys.aD() ? FormatCount(StringKeys.BX(), Threats.Count)
                : view == StringKeys.Dd() ? Clean()
                : view == StringKeys.cP() ? Strings[StringKeys.cp()]
                : view == StringKeys.fm() ? Strings[LastSummary?.Error != null ? StringKeys.aw() : StringKeys.aX()]
                : Strings[StringKeys.fn()];
        }
    }

    public string ScanSubtitle
    {
        get
        {
            var view = ScanView;
            if (view == StringKeys.ac())
            {
                // Shows the last path segment of the current target. For a drive root such as
                // "C:\" the trim leaves "C:", GetFileName returns nothing, and the full path is
                // shown.
                var leaf = Path.GetFileName(CurrentPath.TrimEnd('\\'));
                return leaf is { Length: > 0 } ? leaf : CurrentPath;
            }

            if (view == StringKeys.fN())
            {
                return Strings[StringKeys.fO()];
            }

            if (view == StringKeys.Dd())
            {
                var counts = CountThreats();
                // When not every threat was quarantined, the subtitle lists the quarantined and
                // resolved counts, joined by StringKeys.fE().
                if (counts.Quarantined != counts.Threatened)
                {
                    var parts = new List<string>();
                    if (counts.Quarantined > 0)
                    {
                        parts.Add(Strings.TranslateFormat(StringKeys.fo(), new object[] { counts.Quarantined }));
                    }

                    if (counts.Resolved > 0)
                    {
                        parts.Add(FormatCount(StringKeys.De(), counts.Resolved));
                    }

                    // When both counts are zero, this falls through to the examined-count
                    // subtitle.
                    if (parts.Count > 0)
                    {
                        return string.Join(StringKeys.fE(), parts);
                    }
                }
            }

            return Strings.TranslateFormat(StringKeys.Fp(), new object[] { (LastSummary?.Examined ?? 0L).ToString(StringKeys.FQ(), Strings.Culture) });
        }
    }

    private string Clean()
    {
        var (threatened, quarantined, _) = CountThreats();
        // The wording key depends on whether every counted threat was quarantined. The number
        // shown is the threatened count either way.
        return FormatCount(threatened == quarantined ? StringKeys.Bp() : StringKeys.BX(), threatened);
    }

    public string FormatCount(string key, long count)
    {
        // For a count of 1, the key with StringKeys.fP() appended is tried. A lookup that returns
        // the key itself counts as missing, and the formatted plural is used instead.
        if (count == 1)
        {
            var single = Strings[key + StringKeys.fP()];
            if (single != key + StringKeys.fP())
            {
                return single;
            }
        }

        return Strings.TranslateFormat(key, new object[] { count });
    }

    public string ExaminedText => Examined.ToString(StringKeys.FQ(), Strings.Culture);

    private void LocalizeScan()
    {
        foreach (var property in new[]
        {
            StringKeys.Fr(), StringKeys.fp(), StringKeys.fQ(), StringKeys.fq(), StringKeys.fR(),
        })
        {
            OnPropertyChanged(property);
        }
    }

    internal void HandleScanCompleted(ScanSummary summary)
    {
        ApplySummary(summary);
    }

    /// <summary>The count key of found threats, as the scan title uses it.</summary>
    public static string FindingsBase => StringKeys.BX();

    /// <summary>
    /// Only findings of these two kinds count as threats for pending lists, counts, report rows and
    /// history marks.
    /// </summary>
    public static bool IsThreatKind(Finding finding) => finding.Kind == StringKeys.ap() || finding.Kind == StringKeys.aq();

    public event Action<ScanRequest>? ScanStarted
    {
        add => scanStarted += value;
        remove => scanStarted -= value;
    }

    public event Action<ScanSummary>? ScanCompleted
    {
        add => scanCompleted += value;
        remove => scanCompleted -= value;
    }

    public string LicenseText => IsProLicensed()
        ? Strings.TranslateFormat(StringKeys.fS(), new object[] { Strings.FormatUnixTime(product!.LicenseExpires) })
        : Strings[StringKeys.fr()];

    public string BaseText => product == null
        ? Strings[StringKeys.ff()]
        : Strings.TranslateFormat(StringKeys.fs(), new object[] { BaseDay });

    public string Status
    {
        get => status;
        private set => SetProperty(ref status, value, StringKeys.fT());
    }

    public string Detail
    {
        get => detail;
        private set => SetProperty(ref detail, value, StringKeys.ft());
    }

    public string CurrentPath
    {
        get => currentPath;
        private set
        {
            // Only a real change of the path also refreshes the scan subtitle property.
            if (SetProperty(ref currentPath, value, StringKeys.fU()))
            {
                OnPropertyChanged(StringKeys.fq());
            }
        }
    }

    public string Notice
    {
        get => notice;
        set => SetProperty(ref notice, value, StringKeys.fu());
    }

    public long Examined
    {
        get => examined;
        private set => SetProperty(ref examined, value, StringKeys.FR());
    }

    public long Detected
    {
        get => detected;
        private set => SetProperty(ref detected, value, StringKeys.aB());
    }

    public long Skipped
    {
        get => skipped;
        private set => SetProperty(ref skipped, value, StringKeys.fV());
    }

    public int SelectedTab
    {
        get => tab;
        set
        {
            SetProperty(ref tab, value, StringKeys.fv());
            // Opening tab 4 loads the voice list.
            if (value == 4)
            {
                _ = LoadVoicesAsync();
            }
        }
    }

    public Finding? SelectedFinding
    {
        get => selectedFinding;
        set
        {
            SetProperty(ref selectedFinding, value, StringKeys.fW());
            OnCommandStates();
        }
    }

    public QuarantineEntry? SelectedQuarantine
    {
        get => selectedQuarantine;
        set
        {
            SetProperty(ref selectedQuarantine, value, StringKeys.fw());
            OnCommandStates();
        }
    }

    public ScanSummary? SelectedHistory
    {
        get => selectedHistory;
        set
        {
            // Only a real selection change also raises the dependent report property.
            if (SetProperty(ref selectedHistory, value, StringKeys.fX()))
            {
                OnPropertyChanged(StringKeys.fx());
            }
        }
    }

    public string QueueText => queue.Count > 0
        ? Strings.TranslateFormat(StringKeys.fy(), new object[] { queue.Count })
        : Strings[StringKeys.fY()];

    public string UsbText => Volumes.Count != 0
        ? Strings.TranslateFormat(StringKeys.fZ(), new object[] { Volumes.Count })
        : Strings[StringKeys.fz()];

    public string DataPath => store.Root;

    public bool StartWithWindows
    {
        // When a machine-level autorun entry exists, the checkbox reflects a stored setting
        // instead of the registry. Otherwise it reflects the user-level autorun entry.
        get => startupPolicyExists ? settings.StartWithWindows : startupValue;
        set
        {
            try
            {
                // Ignored until StartAsync has run with drive watching. Instances without it never
                // touch autorun.
                if (!startupReady)
                {
                    return;
                }

                if (startupPolicyExists)
                {
                    if (value != settings.StartWithWindows)
                    {
                        SaveSettings(settings with { StartWithWindows = value });
                    }

                    return;
                }

                var executable = Environment.ProcessPath;
                // The registry is written before the property changes. A failure leaves
                // startupValue as it was.
                AutorunRegistry.SetUserAutorun(executable, value);
                SetProperty(ref startupValue, value, StringKeys.GA());
            }
            catch (Exception ex)
            {
                Notice = ex.Message;
                // After a failure, the change lets the bound checkbox read back the value that was
                // kept.
                OnPropertyChanged(StringKeys.GA());
            }
        }
    }

    public RelayCommand FolderCommand => folderCommand;

    public RelayCommand FileCommand => fileCommand;

    public RelayCommand QuickCommand => quickCommand;

    public RelayCommand FullCommand => fullCommand;

    public RelayCommand CancelCommand => cancelCommand;

    public RelayCommand ScanVolumeCommand => scanVolumeCommand;

    public RelayCommand ExportCommand => exportCommand;

    public RelayCommand IsolateCommand => isolateCommand;

    public RelayCommand RestoreCommand => restoreCommand;

    public RelayCommand DeleteCommand => deleteCommand;

    public RelayCommand RefreshQuarantineCommand => refreshQuarantineCommand;

    public RelayCommand UpdateCommand => updateCommand;

    public RelayCommand CancelServiceCommand => cancelServiceCommand;

    public RelayCommand ActivateCommand => activateCommand;

    public RelayCommand ImportCommand => importCommand;

    public RelayCommand ExportUpdateCommand => exportUpdateCommand;

    public RelayCommand VoiceTestCommand => voiceTestCommand;

    public event Action<bool>? PickRequested
    {
        add => pickRequested += value;
        remove => pickRequested -= value;
    }

    public event Action? ExportRequested
    {
        add => exportRequested += value;
        remove => exportRequested -= value;
    }

    public event Action<string>? QuarantineRequested
    {
        add => quarantineRequested += value;
        remove => quarantineRequested -= value;
    }

    public event Action<string>? ServiceRequested
    {
        add => serviceRequested += value;
        remove => serviceRequested -= value;
    }

    public async Task StartAsync(bool watchUsb = true)
    {
        startupReady = watchUsb;
        if (watchUsb)
        {
            try
            {
                var executable = Environment.ProcessPath;
                startupPolicyExists = AutorunRegistry.IsMachineAutorunEnabled(executable);
                startupValue = AutorunRegistry.IsUserAutorunEnabled(executable);
                // When both entries exist, the user-level entry is removed, so only the
                // machine-level one remains.
                if (startupPolicyExists && startupValue)
                {
                    AutorunRegistry.SetUserAutorun(executable, false);
                    startupValue = false;
                }

                OnPropertyChanged(StringKeys.GA());
            }
            catch (Exception ex)
            {
                Notice = ex.Message;
            }
        }

        try
        {
            // Settings and history are read together on the thread pool. A failure leaves the
            // default settings and puts the error in Notice.
            var (loaded, saved) = await Task.Run(() => (store.LoadSettings(), store.LoadHistory()));
            settings = loaded;
            Strings.SetLanguage(settings.Language);
            // The null name raises every property, since every settings-backed value may have
            // changed.
            OnPropertyChanged(null);
            RefreshChoices();
            // Only the first 20 stored entries are kept, the same cap ApplySummary enforces.
            foreach (var summary in saved.Take(20))
            {
                History.Add(summary);
            }

            ExportCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
        }

        try
        {
            // The first StringKeys.gZ() status call. Only its success sets Ready, which enables
            // scans and service operations.
            product = await worker.RunAsync(new ServiceRequest(StringKeys.gZ(), store.Root, null, null, null, null), stopping.Token, null);
            Ready = true;
            Localize();
            baseStale = BaseOutdated;
            if (baseStale)
            {
                Notice = BaseNotice;
            }
        }
        catch (Exception ex)
        {
            // engineDown stays set for the rest of the run. ShieldState shows it ahead of every
            // other state, and service refusals show Detail as the reason.
            engineDown = true;
            Status = Strings[StringKeys.fG()];
            Detail = TranslateServiceError(ex.Message);
            NotifyUpdate();
        }

        // The quarantine is read from the data root even when the engine failed to start.
        await ReloadQuarantineAsync();

        if (watchUsb)
        {
            // The watcher loop runs unawaited until stopping is cancelled.
            _ = Task.Run(WatchVolumes);
        }

        // The timers, the network hook and the voice loading are started only for an instance that
        // watches drives.
        if (watchUsb)
        {
            scheduler.Start();
            schedule.Start();
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            if (Narrator)
            {
                await LoadVoicesAsync();
            }
        }
    }

    public bool TryStartScan(ScanRequest request)
    {
        // The same check as CanScan. Callers such as the timer or FlushPendingVolumes get false
        // and may retry later.
        if (!Ready || ServiceBusy)
        {
            return false;
        }

        try
        {
            // Every queued request takes its data root, cache, heuristic level and depth from the
            // current settings, whatever the caller set.
            request = request with
            {
                DataRoot = store.Root,
                CacheEnabled = settings.CacheEnabled,
                HeuristicLevel = settings.HeuristicLevel,
                Depth = settings.Depth
            };
            // A refused request shows the StringKeys.em() message, and an accepted one shows a
            // notice naming its path.
            var accepted = queue.TryEnqueue(request);
            Notice = accepted ? Strings.TranslateFormat(StringKeys.Gd(), new object[] { request.Path }) : Strings[StringKeys.em()];
            OnPropertyChanged(StringKeys.GE());
            OnCommandStates();
            return accepted;
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            return false;
        }
    }

    private void ApplySummary(ScanSummary summary)
    {
        // The summary arrives from queue.Completed through Dispatch. Busy goes false here even if
        // more requests are still queued; the next Started sets it again.
        Busy = false;
        Status = SummaryStatus(summary);
        Examined = summary.Examined;
        Detected = summary.Detected;
        Skipped = summary.Skipped;
        Detail = Strings.TranslateFormat(StringKeys.Ge(), new object[] { summary.Seconds, summary.Origin, summary.CacheHits, summary.Observations });
        CurrentPath = summary.Path;
        Notice = summary.Error is { } error ? TranslateServiceError(error)
            : summary.OmittedDetails > 0 ? Strings.TranslateFormat(StringKeys.GF(), new object[] { summary.OmittedDetails })
            : Strings[StringKeys.fC()];
        Findings.Clear();
        foreach (var item in summary.Findings)
        {
            Findings.Add(item);
        }

        // The newest summary goes first and the oldest is dropped beyond 20. For example, the 21st
        // scan removes the entry that was at the end.
        History.Insert(0, summary);
        while (History.Count > 20)
        {
            History.RemoveAt(History.Count - 1);
        }

        SelectedHistory = summary;
        // The snapshot is taken on the dispatcher thread, so the background save does not read
        // History while it changes.
        var snapshot = History.ToList();
        _ = RunExclusiveAsync(() => store.SaveHistory(snapshot));
        // Each threat path is added to the pending list once, compared case-insensitively. A path
        // already pending is not added twice.
        foreach (var finding in summary.Findings.Where(IsThreatKind))
        {
            if (!pendingThreats.Any(x => Same(x, finding)))
            {
                pendingThreats.Add(finding);
            }
        }

        LastSummary = summary;
        OnPropertyChanged(StringKeys.Gf());
        OnPropertyChanged(StringKeys.GG());
        NotifyReports();
        OnCommandStates();
        OnPropertyChanged(StringKeys.GE());
        NotifyUpdate();
        Speak(ScanStatusText.Describe(summary, Strings));
        // Read before ScanCompleted subscribers run. CurrentRequest still holds the finished
        // request until the next Started replaces it.
        var identity = CurrentRequest?.VolumeIdentity;
        scanCompleted?.Invoke(summary);
        // Only StringKeys.T() scans, the origin that drive scans carry, get the unhide and
        // update-by-drive steps.
        if (summary.Origin == StringKeys.T())
        {
            _ = RunPostScanActionsAsync(summary, identity);
        }
    }

    private static bool Same(Finding a, Finding b) => string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);

    public void ResolveThreat(Finding finding)
    {
        // Removes every pending entry with the same path, then marks the undecided matching
        // findings in history with the StringKeys.bV() action.
        Forget(finding);
        NoteRecord(finding, StringKeys.bV());
        NotifyUpdate();
    }

    public void ResolveAllPendingThreats()
    {
        // The list is copied before clearing, so NoteRecord can run for each former pending
        // threat.
        var snapshot = pendingThreats.ToList();
        pendingThreats.Clear();
        foreach (var item in snapshot)
        {
            NoteRecord(item, StringKeys.bV());
        }

        NotifyUpdate();
    }

    private void Forget(Finding finding)
    {
        foreach (var item in pendingThreats.Where(x => Same(x, finding)).ToList())
        {
            pendingThreats.Remove(item);
        }
    }

    public async Task<bool> QuarantineThreatAsync(Finding finding)
    {
        // RunQuarantineActionAsync reads SelectedFinding, so the finding is selected before the
        // call.
        SelectedFinding = finding;
        var done = await RunQuarantineActionAsync(StringKeys.bC(), null);
        if (done)
        {
            // The finding leaves the pending list only after a successful quarantine. A failure
            // keeps it pending.
            Forget(finding);
            NoteRecord(finding, StringKeys.bU());
            NotifyUpdate();
        }

        return done;
    }

    private void NoteRecord(Finding finding, string action)
    {
        // Only threat findings without an action and with the same path are marked, so earlier
        // decisions in history are not overwritten.
        bool Matches(Finding x) => x.Action == null && IsThreatKind(x) && Same(x, finding);

        var changed = false;
        for (var index = 0; index < History.Count; index++)
        {
            var summary = History[index];
            if (summary.Findings.Any(Matches))
            {
                // Summaries are records, so a changed copy replaces the entry in History instead
                // of the entry being changed in place.
                var updated = summary with
                {
                    Findings = summary.Findings.Select(x => Matches(x) ? x with { Action = action } : x).ToList()
                };
                History[index] = updated;
                changed = true;
                // LastSummary and the selected history entry are moved to the new record, so later
                // reference checks and views still find it.
                if (ReferenceEquals(LastSummary, summary))
                {
                    LastSummary = updated;
                    OnPropertyChanged(StringKeys.Gf());
                }

                if (ReferenceEquals(selectedHistory, summary))
                {
                    // The field is set directly without raising a change. NotifyReports below
                    // raises the report properties instead.
                    selectedHistory = updated;
                }
            }
        }

        if (!changed)
        {
            return;
        }

        NotifyReports();
        QueueHistorySave();
    }

    private async void QueueHistorySave()
    {
        // While a save is waiting, further calls return. Changes in the 400 ms window go out as
        // one save, since the snapshot is taken when the delay ends.
        if (historySavePending)
        {
            return;
        }

        historySavePending = true;
        try
        {
            await Task.Delay(400, stopping.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            // On shutdown the delay is cancelled but historySavePending stays set, so
            // DisposeAsync's FlushHistoryAsync still writes.
            return;
        }

        await FlushHistoryAsync();
    }

    private Task FlushHistoryAsync()
    {
        if (!historySavePending)
        {
            return Task.CompletedTask;
        }

        // Clearing the flag first makes a second flush a no-op until another save is queued.
        historySavePending = false;
        var snapshot = History.ToList();
        return RunExclusiveAsync(() => store.SaveHistory(snapshot));
    }

    public SettingsSnapshot CaptureSettings() => new(settings, StartWithWindows);

    internal void SetLastUpdate(DateTimeOffset at) => SaveSettings(settings with { LastUpdate = at });

    public void ApplySettings(SettingsSnapshot saved)
    {
        var changedLanguage = saved.Settings.Language != settings.Language;
        // Startup is applied first through the property, so its registry or policy handling runs
        // as for a user change.
        if (StartWithWindows != saved.Startup)
        {
            StartWithWindows = saved.Startup;
        }

        // The snapshot's choices replace the current ones, but timestamps and Revision keep their
        // current values, so restoring does not undo scans or updates done since the snapshot.
        SaveSettings(saved.Settings with
        {
            LastUpdate = settings.LastUpdate,
            LastScheduledScan = settings.LastScheduledScan,
            LastStartupScan = settings.LastStartupScan,
            Revision = settings.Revision
        });
        if (changedLanguage)
        {
            Strings.SetLanguage(saved.Settings.Language);
            Localize();
            RefreshChoices();
        }

        if (!saved.Settings.Narrator)
        {
            speech?.Stop();
        }
    }

    public IReadOnlyList<int> Hours => hours;

    private void NotifyUpdate()
    {
        LocalizeScan();
        foreach (var property in new[]
        {
            StringKeys.z(), StringKeys.aA(), StringKeys.Gg(), StringKeys.GH(), StringKeys.Gh(), StringKeys.Cf(),
            StringKeys.fB(), StringKeys.Fy(), StringKeys.DB(), StringKeys.Db(), StringKeys.GI(), StringKeys.Gi(),
            StringKeys.GJ(), StringKeys.Gj(), StringKeys.GK(), StringKeys.Gk(), StringKeys.GG(), StringKeys.GL()
        })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// Checked in order: error, cancelled, skipped files, detections, observations, and otherwise
    /// the last key.
    /// </summary>
    private string SummaryStatus(ScanSummary summary) => Strings[
        summary.Error != null ? StringKeys.aw()
        : summary.Cancelled ? StringKeys.aX()
        : summary.Skipped > 0 ? StringKeys.ax()
        : summary.Detected > 0 ? StringKeys.aY()
        : summary.Observations > 0 ? StringKeys.ay()
        : StringKeys.aZ()];

    private void Localize()
    {
        // The character key is taken only from a Pro licence, and only a valid base64 key of
        // exactly 32 bytes is kept. Any other value clears SpriteSheet.ProKey.
        byte[]? key = null;
        if (IsProLicensed())
        {
            var encoded = product?.CharacterKey;
            if (encoded is { Length: > 0 })
            {
                try
                {
                    key = Convert.FromBase64String(encoded);
                }
                catch (FormatException)
                {
                }
            }
        }

        // Assigns only when the key differs from the one set now, or when either is null, so an
        // unchanged key is not reassigned.
        if (key == null || SpriteSheet.ProKey == null || !key.AsSpan().SequenceEqual(SpriteSheet.ProKey))
        {
            SpriteSheet.ProKey = key is { Length: 32 } ? key : null;
        }

        // The account fills Email only while Email is empty, so text the user typed is kept.
        if (Email.Length == 0)
        {
            var account = product?.Account;
            if (account is { Length: > 0 })
            {
                Email = account;
            }
        }

        OnPropertyChanged(StringKeys.Gl());
        OnPropertyChanged(StringKeys.GM());
        OnPropertyChanged(StringKeys.Gm());
        OnPropertyChanged(StringKeys.GN());
        OnPropertyChanged(StringKeys.Gn());
        NotifyReports();
        OnPropertyChanged(StringKeys.GO());
        OnPropertyChanged(StringKeys.Go());
        OnPropertyChanged(StringKeys.GE());
        OnPropertyChanged(StringKeys.GP());
        // While idle, Status and Detail are reset to the newest history entry's status and the
        // idle detail. During a scan, the queue keeps them.
        if (!Busy)
        {
            Status = History.Count > 0 ? SummaryStatus(History[0]) : Strings[StringKeys.FT()];
            Detail = Strings[StringKeys.Gp()];
        }

        NotifyUpdate();
    }

    public bool ServiceCancelled
    {
        get => serviceCancelled;
        private set => serviceCancelled = value;
    }

    /// <summary>
    /// Only an operation with the StringKeys.ab() key can be cancelled, and only until a cancel has
    /// been requested.
    /// </summary>
    public bool CanCancelService => ServiceBusy && ServiceOperation == StringKeys.ab() &&
        activationCancel is { IsCancellationRequested: false };

    /// <summary>
    /// For example, 3 MB received of 12 MB gives 25. An unknown total of 0 or less gives 0, and
    /// DownloadIndeterminate is then true while busy.
    /// </summary>
    public double DownloadPercent => downloadTotal <= 0
        ? 0
        : Math.Clamp(100d * downloaded / downloadTotal, 0, 100);

    public bool DownloadIndeterminate => ServiceBusy && downloadTotal <= 0;

    /// <summary>
    /// After a cancel request, the text switches to the StringKeys.dJ() message even if progress
    /// reports keep arriving.
    /// </summary>
    public string DownloadText => activationCancel?.IsCancellationRequested == true
        ? Strings[StringKeys.dJ()]
        : downloadTotal <= 0
            ? Strings[StringKeys.ae()]
            : Strings[StringKeys.ae()] + StringKeys.dI() + DownloadPercent.ToString(StringKeys.es()) + StringKeys.GQ();

    private void NotifyServiceOperation()
    {
        foreach (var name in new[] { StringKeys.Gq(), StringKeys.GR(), StringKeys.Gr(), StringKeys.GS() })
        {
            OnPropertyChanged(name);
        }

        CancelServiceCommand.RaiseCanExecuteChanged();
    }

    internal void BeginServiceOperation(long received, long total)
    {
        // Marks a StringKeys.ab() operation as busy for a caller outside RunServiceOperationAsync.
        // ??= keeps an existing cancel source, so a running cancel token is not replaced.
        ServiceOperation = StringKeys.ab();
        downloaded = received;
        downloadTotal = total;
        activationCancel ??= new CancellationTokenSource();
        ServiceBusy = true;
        NotifyServiceOperation();
    }

    internal void EndServiceOperation()
    {
        // Must follow BeginServiceOperation. Unlike the other paths it does not flush pending
        // drives.
        activationCancel = null;
        downloaded = downloadTotal = 0;
        ServiceBusy = false;
        NotifyServiceOperation();
    }

    public bool ProxyLoginNeeded
    {
        get => proxyLoginNeeded;
        private set => proxyLoginNeeded = value;
    }

    public bool EngineDown => engineDown;

    internal string TranslateServiceError(string message)
    {
        // Only messages that start with the StringKeys.ep() prefix are translated. Every other
        // message is returned unchanged.
        if (!message.StartsWith(StringKeys.ep(), StringComparison.Ordinal))
        {
            return message;
        }

        var reason = message.Substring(StringKeys.ep().Length).Trim();
        // A prefix with nothing after it gives the translated StringKeys.eo() text alone.
        // Otherwise the reason is placed between StringKeys.Gs() and StringKeys.CJ().
        if (reason.Length <= 0)
        {
            return Strings[StringKeys.eo()];
        }

        return string.Concat(Strings[StringKeys.eo()], StringKeys.Gs(), reason, StringKeys.CJ());
    }

    public bool ServiceRejected
    {
        get => serviceRejected;
        private set => serviceRejected = value;
    }

    public async Task<bool> WaitUntilActivatableAsync(TimeSpan limit, CancellationToken token = default)
    {
        // Uses the tick count, so clock changes do not move the deadline.
        var deadline = Environment.TickCount64 + (long)limit.TotalMilliseconds;
        // Polls every 250 ms. The loop stops early if the engine failed or a token is cancelled,
        // and the result is whatever CanActivate is then.
        while (!CanActivate && !engineDown && Environment.TickCount64 < deadline
            && !token.IsCancellationRequested && !stopping.IsCancellationRequested)
        {
            await Task.Delay(250);
        }

        return CanActivate;
    }

    public async Task<bool> RunServiceOperationAsync(string operation, string? code = null, string? file = null)
    {
        // Set only when the gate is closed while the engine is up. An engine failure is reported
        // through Notice instead.
        ServiceRejected = !Gated(operation) && !engineDown;
        if (!Gated(operation))
        {
            Notice = engineDown ? Detail : Strings[StringKeys.em()];
            return false;
        }

        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        try
        {
            // Storing the linked source lets cancelServiceCommand cancel it and lets progress
            // callbacks recognise it.
            activationCancel = cancel;
            ServiceCancelled = false;
            ProxyLoginNeeded = false;
            downloaded = downloadTotal = 0;
            ServiceOperation = operation;
            ServiceBusy = true;
            Notice = Strings[StringKeys.fc()];
            NotifyServiceOperation();
            try
            {
                product = await worker.RunAsync(
                    new ServiceRequest(operation, store.Root, code, Email, file, BuildProxyOptions()),
                    cancel.Token,
                    (received, total) => Dispatch(() =>
                    {
                        // Progress that arrives after this operation has ended, or from a
                        // different one, is ignored.
                        if (activationCancel != cancel)
                        {
                            return;
                        }

                        downloaded = received;
                        downloadTotal = total;
                        NotifyServiceOperation();
                    }));
                if (operation == StringKeys.ab())
                {
                    // Only a successful StringKeys.ab() operation records LastUpdate, which the
                    // timer's daily-update interval is measured from.
                    SaveSettings(settings with { LastUpdate = DateTimeOffset.Now });
                }

                Notice = Strings[StringKeys.BU()];
                Localize();
                return true;
            }
            catch (Exception ex)
            {
                // Counts as cancelled only when this operation's token was cancelled and the app
                // is not shutting down.
                ServiceCancelled = ex is OperationCanceledException && cancel.IsCancellationRequested
                    && !stopping.IsCancellationRequested;
                // The proxy-login flag is set only for a non-cancel failure whose message equals
                // StringKeys.Ha().
                ProxyLoginNeeded = !ServiceCancelled && ex.Message == StringKeys.Ha();
                Notice = ServiceCancelled ? Strings[StringKeys.aX()]
                    : ex.Message == StringKeys.HB() ? Strings[StringKeys.gj()]
                    : ProxyLoginNeeded ? Strings[StringKeys.ei()]
                    : TranslateServiceError(ex.Message);
            }

            try
            {
                // After a failure the status is read again, so product and the texts match the
                // engine's real state. Errors from this second call are ignored.
                product = await worker.RunAsync(new ServiceRequest(StringKeys.gZ(), store.Root, null, null, null, null), stopping.Token, null);
                Localize();
            }
            catch
            {
            }

            return false;
        }
        finally
        {
            activationCancel = null;
            ServiceBusy = false;
            NotifyServiceOperation();
            // Drives that arrived during the operation are queued for scanning now that
            // ServiceBusy is false.
            FlushPendingVolumes();
        }
    }

    public async Task ReloadQuarantineAsync()
    {
        try
        {
            // A new QuarantineStore on the data root is read on the thread pool. On failure the
            // previous list stays and Notice shows the error.
            var entries = await Task.Run(() => new QuarantineStore(store.Root).Entries());
            Quarantine.Clear();
            foreach (var entry in entries)
            {
                Quarantine.Add(entry);
            }
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
        }

        OnPropertyChanged(StringKeys.GK());
        OnPropertyChanged(StringKeys.Gk());
        OnPropertyChanged(StringKeys.gC());
        // The open report's threat rows depend on the quarantine contents, so they are refreshed
        // when a report is open.
        if (ReportOpen)
        {
            OnPropertyChanged(StringKeys.gA());
        }
    }

    public IReadOnlyList<ReportRow> ReportRows => History.Select(BuildReportRow).ToList();

    public ReportRow? SelectedReport
    {
        get => SelectedHistory is { } summary ? BuildReportRow(summary) : null;
        set
        {
            if (value != null)
            {
                SelectedHistory = value.Summary;
            }
        }
    }

    private ReportRow BuildReportRow(ScanSummary summary)
    {
        string glyph;
        string title;
        // Scans of the data root show their origin as the title. Drive scans show the
        // StringKeys.Gt() label followed by the path.
        if (SamePath(summary.Path, store.Root))
        {
            glyph = StringKeys.GT();
            title = summary.Origin;
        }
        else if (summary.Origin == StringKeys.T())
        {
            glyph = StringKeys.FO();
            title = Strings[StringKeys.Gt()] + StringKeys.t() + summary.Path;
        }
        else if (Path.HasExtension(summary.Path) && !Directory.Exists(summary.Path))
        {
            glyph = StringKeys.GU();
            title = Path.GetFileName(summary.Path);
        }
        else
        {
            glyph = StringKeys.Gu();
            var leaf = Path.GetFileName(summary.Path.TrimEnd('\\'));
            title = leaf is { Length: > 0 } ? leaf : summary.Path;
        }

        var started = summary.Started.ToLocalTime();
        // Scans from today and yesterday use the two day words. Older ones show their local date.
        var day = started.Date == DateTime.Today
            ? Strings[StringKeys.Gv()]
            : started.Date == DateTime.Today.AddDays(-1)
                ? Strings[StringKeys.GV()]
                : started.ToString(StringKeys.fF(), Strings.Culture);
        var subtitle = day + StringKeys.CH() + started.ToString(StringKeys.GW()) + StringKeys.fE()
            + Strings.TranslateFormat(StringKeys.Fp(), new object[] { summary.Examined.ToString(StringKeys.FQ(), Strings.Culture) });

        string result;
        string tone;
        // Checked in order: error, cancelled, detections, and otherwise the clean result with its
        // tone.
        if (summary.Error != null)
        {
            result = Strings[StringKeys.aw()];
            tone = StringKeys.DE();
        }
        else if (summary.Cancelled)
        {
            result = Strings[StringKeys.aX()];
            tone = StringKeys.GX();
        }
        else if (summary.Detected > 0)
        {
            result = FormatCount(StringKeys.Do(), summary.Detected);
            tone = StringKeys.X();
        }
        else
        {
            result = Strings[StringKeys.Gw()];
            tone = StringKeys.Bz();
        }

        return new ReportRow(summary, glyph, title, subtitle, result, tone);
    }

    /// <summary>
    /// The report is found by Id, so it stays open after NoteRecord replaces the summary record. If
    /// the entry drops out of History, the report reads as closed.
    /// </summary>
    private ScanSummary? OpenSummary => openReportId != null
        ? History.FirstOrDefault(x => x.Id == openReportId)
        : null;

    public bool ReportOpen => OpenSummary != null;

    public ReportRow? OpenReport => OpenSummary is { } summary ? BuildReportRow(summary) : null;

    public IReadOnlyList<ThreatRow> OpenReportThreats => OpenSummary is { } summary
        ? summary.Findings.Where(IsThreatKind).Select(BuildThreatRow).ToList()
        : new List<ThreatRow>();

    public string OpenReportEmptyText
    {
        get
        {
            if (OpenSummary is not { } summary)
            {
                return StringKeys.W();
            }

            if (summary.Detected > 0)
            {
                return FormatCount(StringKeys.BX(), summary.Detected);
            }

            return summary.Error != null ? Strings[StringKeys.aw()]
                : summary.Cancelled ? Strings[StringKeys.aX()]
                : Strings[StringKeys.cp()];
        }
    }

    public RelayCommand ReportDetailsCommand => reportDetailsCommand;

    public void ShowReport(ScanSummary? summary)
    {
        summary ??= SelectedHistory ?? History.FirstOrDefault();
        if (summary == null)
        {
            return;
        }

        // Selects the History record with the same Id when there is one, so the selection points
        // at the current record.
        SelectedHistory = History.FirstOrDefault(x => x.Id == summary.Id) ?? summary;
        openReportId = summary.Id;
        NotifyReports();
    }

    public void CloseReport()
    {
        if (openReportId == null)
        {
            return;
        }

        openReportId = null;
        NotifyReports();
    }

    private ThreatRow BuildThreatRow(Finding finding)
    {
        string state;
        // A recorded action wins. Otherwise the row reads as pending, or as quarantined when an
        // entry has the same original path and, if the finding has a hash, the same hash.
        if (finding.Action == StringKeys.bU())
        {
            state = StringKeys.bU();
        }
        else if (finding.Action == StringKeys.bV())
        {
            state = StringKeys.bV();
        }
        else
        {
            state = pendingThreats.Any(x => Same(x, finding))
                ? StringKeys.Gx()
                : Quarantine.Any(x => string.Equals(x.OriginalPath, finding.Path, StringComparison.OrdinalIgnoreCase)
                    && (finding.Sha256 == null || string.Equals(x.Sha256, finding.Sha256, StringComparison.OrdinalIgnoreCase)))
                    ? StringKeys.bU()
                    : StringKeys.W();
        }

        // Any other state gets an empty StateText. Non-empty states are translated with the key
        // StringKeys.GY() plus the state.
        return new ThreatRow(finding, state, state.Length == 0 ? StringKeys.W() : Strings[StringKeys.GY() + state]);
    }

    private void NotifyReports()
    {
        foreach (var property in new[] { StringKeys.Gy(), StringKeys.fx(), StringKeys.GZ(), StringKeys.Gz(), StringKeys.gA(), StringKeys.ga() })
        {
            OnPropertyChanged(property);
        }
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            // Both paths are made full and trailing backslashes are dropped, so "C:\Data\" matches
            // "c:\data". A path that cannot be resolved compares as different.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public string ServiceOperation
    {
        get => serviceOperation;
        private set => serviceOperation = value;
    }

    public IReadOnlyList<QuarantineEntry> SelectedQuarantineItems => selectedQuarantines;

    public int SelectedQuarantineCount => selectedQuarantines.Count;

    public string QuarantineSelectionText => selectedQuarantines.Count > 0
        ? Strings.TranslateFormat(StringKeys.cW(), new object[] { selectedQuarantines.Count })
        : QuarantineFooter;

    public void SetQuarantineSelection(IEnumerable<QuarantineEntry> items)
    {
        // The list is copied, and the first item becomes SelectedQuarantine, so single-item
        // commands act on it.
        selectedQuarantines = items.ToList();
        SelectedQuarantine = selectedQuarantines.FirstOrDefault();
        OnPropertyChanged(StringKeys.gB());
        OnPropertyChanged(StringKeys.gb());
        OnPropertyChanged(StringKeys.gC());
        OnCommandStates();
    }

    public Task<(int Done, string? Error)> RestoreQuarantineAsync(IReadOnlyList<(QuarantineEntry Item, string Folder)> items)
    {
        // Each item is restored to its own folder in one batch.
        return RunBatchAsync(items.Count, (quarantine, index) => quarantine.Restore(items[index].Item.Id, items[index].Folder));
    }

    public Task<(int Done, string? Error)> DeleteQuarantineAsync(IReadOnlyList<QuarantineEntry> items)
    {
        return RunBatchAsync(items.Count, (quarantine, index) => quarantine.Delete(items[index].Id));
    }

    private async Task<(int Done, string? Error)> RunBatchAsync(int count, Action<QuarantineStore, int> action)
    {
        // Refused while anything else runs. The returned error is the refusal notice.
        if (!CanService)
        {
            Notice = Strings[StringKeys.em()];
            return (0, Notice);
        }

        ServiceBusy = true;
        string? error = null;
        var done = 0;
        try
        {
            await Task.Run(() =>
            {
                var quarantine = new QuarantineStore(store.Root);
                // Keeps going after a failed item. For example, if item 2 of 5 fails, the result
                // is (4, that item's message).
                for (var index = 0; index < count; index++)
                {
                    try
                    {
                        action(quarantine, index);
                        ++done;
                    }
                    catch (Exception ex)
                    {
                        error ??= ex.Message;
                    }
                }
            });
            // The list is re-read after the batch, whatever succeeded. Notice shows the first
            // error, or the success text.
            await ReloadQuarantineAsync();
            Notice = error ?? Strings[StringKeys.BU()];
            return (done, error);
        }
        finally
        {
            ServiceBusy = false;
            FlushPendingVolumes();
        }
    }

    /// <summary>
    /// Captures the selection before any wait for a running operation, so later UI changes cannot
    /// redirect the action. Quarantining needs SelectedFinding, while restore and delete need
    /// SelectedQuarantine.
    /// </summary>
    public async Task<bool> RunQuarantineActionAsync(string action, string? destination = null)
    {
        var finding = SelectedFinding;
        var item = SelectedQuarantine;
        // Waits at most about 60 seconds for a running operation. If something is still busy
        // afterwards, the action is refused.
        if (ServiceBusy)
        {
            await WaitForServiceAsync();
        }

        if (!CanService)
        {
            Notice = Strings[StringKeys.em()];
            return false;
        }

        ServiceBusy = true;
        try
        {
            try
            {
                await Task.Run(() =>
                {
                    var quarantine = new QuarantineStore(store.Root);
                    if (action == StringKeys.bC())
                    {
                        // Quarantining without a selected finding throws inside the task, and the
                        // catch block reports it in Notice.
                        quarantine.Add(finding ?? throw new InvalidOperationException());
                    }
                    else if (action == StringKeys.bf())
                    {
                        quarantine.Restore(item!.Id, destination);
                    }
                    else if (action == StringKeys.bc())
                    {
                        quarantine.Delete(item!.Id);
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                });
                await ReloadQuarantineAsync();
                Notice = Strings[StringKeys.BU()];
                if (action == StringKeys.bC())
                {
                    // After quarantining, the view switches to tab 1.
                    SelectedTab = 1;
                }

                return true;
            }
            catch (Exception ex)
            {
                Notice = ex.Message;
                // The list is re-read after a failure too.
                await ReloadQuarantineAsync();
                return false;
            }
        }
        finally
        {
            ServiceBusy = false;
            FlushPendingVolumes();
        }
    }

    private void FlushPendingVolumes()
    {
        // Cleared before the AutoScanUsb check, so drives inserted while it is off are not scanned
        // later when it is turned on.
        var found = pendingAttachments.Values.ToList();
        pendingAttachments.Clear();
        if (!AutoScanUsb)
        {
            return;
        }

        foreach (var volume in found)
        {
            // Each drive is queued only if the scheduler still sees it and it is within the size
            // limit.
            if (scheduler.IsAttached(new ScanRequest(volume.Root, StringKeys.T(), volume.Identity, StringKeys.Z(), null, 2, true, 128, false)) && !ExceedsSizeLimit(volume))
            {
                TryStartScan(new ScanRequest(volume.Root, StringKeys.T(), volume.Identity, StringKeys.Z(), null, 2, true, 128, true));
            }
        }
    }

    private bool ExceedsSizeLimit(UsbVolume volume)
    {
        // For example, with a 64 GB limit, a 128 GB drive is skipped and named in Notice by root
        // and label. With the limit off, no size is read.
        if (!settings.LimitUsbSize || FileSystemHelper.SizeInGb(volume.Root) <= settings.MaxUsbSizeGb)
        {
            return false;
        }

        Notice = Strings.TranslateFormat(StringKeys.gc(), new object[]
        {
            string.IsNullOrWhiteSpace(volume.Label) ? volume.Root : volume.Root + StringKeys.dI() + volume.Label
        });
        return true;
    }

    private async Task RunPostScanActionsAsync(ScanSummary summary, string? identity)
    {
        // Failed or cancelled drive scans get no follow-up steps.
        if (summary.Error != null || summary.Cancelled)
        {
            return;
        }

        var root = summary.Path;
        var messages = new List<string>();

        // A request without an identity counts as attached. Each step checks again, since the
        // drive can be removed between steps.
        bool StillAttached() => identity == null
            || scheduler.IsAttached(new ScanRequest(root, StringKeys.T(), identity, StringKeys.Z(), null, 2, true, 128, false));

        try
        {
            if (settings.UnhideUsb && StillAttached())
            {
                // Threat paths from the scan are passed as the keep list for unhiding.
                var keep = summary.Findings.Where(IsThreatKind).Select(x => x.Path).ToList();
                var unhidden = await Task.Run(() => FileSystemHelper.UnhideEntries(root, keep, stopping.Token, 200000, true));
                if (unhidden > 0)
                {
                    messages.Add(Strings.TranslateFormat(StringKeys.gV(), new object[] { unhidden }));
                }
            }

            // Needs Pro, one of the two drive update options, and the drive still attached. Then
            // it waits for any running service operation before touching the engine.
            var allowed = IsProLicensed() && (settings.UpdateFromUsb || settings.CopyUpdateToUsb) && StillAttached();
            if (allowed)
            {
                allowed = await WaitForServiceAsync();
            }

            if (allowed)
            {
                if (settings.UpdateFromUsb)
                {
                    // Only packages newer than the installed sequence are tried, with 0 used when
                    // no product is known.
                    ulong installed = product?.Engine.Sequence ?? 0;
                    var packages = await Task.Run(() => FileSystemHelper.FindNewerPackages(root, installed, 64));
                    foreach (var package in packages)
                    {
                        if (!StillAttached())
                        {
                            break;
                        }

                        // Stops at the first package that raises the sequence. If the licence is
                        // no longer Pro after a failed import, it stops with the matching message;
                        // otherwise it tries the next package.
                        if (await RunBackgroundServiceAsync(StringKeys.aC(), package.Path) && product!.Engine.Sequence > installed)
                        {
                            messages.Add(Strings[StringKeys.gv()]);
                            break;
                        }

                        if (!IsProLicensed())
                        {
                            messages.Add(Strings[product is { Expired: true } ? StringKeys.bb() : StringKeys.bB()]);
                            break;
                        }
                    }
                }

                if (settings.CopyUpdateToUsb && IsProLicensed() && StillAttached())
                {
                    var target = Path.Combine(root, StringKeys.br());
                    var revoked = Path.Combine(store.Root, StringKeys.gW(), StringKeys.gw());
                    // NeedsNoCopy compares the target with the installed package hash and the file
                    // under the data root. The export runs only when a copy is needed.
                    var copied = !await Task.Run(() => FileSystemHelper.NeedsNoCopy(target, product?.PackageHash, revoked));
                    if (copied)
                    {
                        copied = await RunBackgroundServiceAsync(StringKeys.bQ(), target);
                    }

                    if (copied)
                    {
                        messages.Add(Strings[StringKeys.gX()]);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (messages.Count > 0)
        {
            var text = string.Join(StringKeys.fE(), messages);
            Notice = text;
            updateMessage?.Invoke(text);
        }
    }

    private async Task<bool> WaitForServiceAsync()
    {
        // Waits at most 240 × 250 ms, about 60 seconds. The result is CanService at the end, which
        // can still be false if a scan is running or queued.
        for (var attempt = 0; attempt < 240 && ServiceBusy && !stopping.IsCancellationRequested; attempt++)
        {
            await Task.Delay(250);
        }

        return CanService;
    }

    /// <summary>
    /// Unlike RunServiceOperationAsync, this sets no Notice, takes no user cancel and uses only the
    /// stopping token. A cancellation propagates, but the finally block still clears ServiceBusy.
    /// </summary>
    private async Task<bool> RunBackgroundServiceAsync(string operation, string? file)
    {
        if (!CanService)
        {
            return false;
        }

        ServiceOperation = operation;
        ServiceBusy = true;
        try
        {
            try
            {
                product = await worker.RunAsync(new ServiceRequest(operation, store.Root, null, null, file, BuildProxyOptions()), stopping.Token, null);
                Localize();
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                try
                {
                    product = await worker.RunAsync(new ServiceRequest(StringKeys.gZ(), store.Root, null, null, null, null), stopping.Token, null);
                    Localize();
                }
                catch (Exception)
                {
                }

                return false;
            }
        }
        finally
        {
            ServiceBusy = false;
            FlushPendingVolumes();
        }
    }

    public async Task<UpdateFileResult> CheckUpdateFileAsync(string path)
    {
        // Waits up to about 60 seconds for the engine's first status. An engine failure ends the
        // wait early.
        for (var attempt = 0; attempt < 240 && !Ready && !engineDown && !stopping.IsCancellationRequested; attempt++)
        {
            await Task.Delay(250);
        }

        if (!Ready || product == null)
        {
            Notice = engineDown ? Detail : Strings[StringKeys.em()];
            return UpdateFileResult.Failed;
        }

        var package = await Task.Run(() => UpdatePackageLoader.Load(path));
        if (package == null)
        {
            return UpdateFileResult.Invalid;
        }

        if (!IsProLicensed())
        {
            return UpdateFileResult.NeedsPro;
        }

        // A package whose sequence is not above the installed one is reported as current, without
        // running anything.
        if (package.Sequence <= product.Engine.Sequence)
        {
            return UpdateFileResult.Current;
        }

        // Waits up to 2400 × 250 ms, about 10 minutes, for scans and other operations to finish.
        // RunServiceOperationAsync refuses if they have not.
        for (var attempt = 0; attempt < 2400 && !CanService && !stopping.IsCancellationRequested; attempt++)
        {
            await Task.Delay(250);
        }

        var before = product.Engine.Sequence;
        if (!await RunServiceOperationAsync(StringKeys.aC(), null, path))
        {
            // After a failure, the licence state read back by RunServiceOperationAsync decides
            // between Failed, Expired and Blocked.
            return IsProLicensed()
                ? UpdateFileResult.Failed
                : product is { Expired: true } ? UpdateFileResult.Expired : UpdateFileResult.Blocked;
        }

        // Compares sequences from before and after, so an import that changed nothing reads as
        // Current.
        return product.Engine.Sequence > before ? UpdateFileResult.Installed : UpdateFileResult.Current;
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Only a network coming back matters. Loss events are ignored.
        if (!e.IsAvailable)
        {
            return;
        }

        // The handler can run off the dispatcher, so the backoff fields are changed through
        // Dispatch.
        Dispatch(() =>
        {
            var soon = DateTimeOffset.Now.AddSeconds(20);
            // Only after a failed attempt, a retry more than 20 seconds away is pulled in to 20
            // seconds. For example, a 60-minute wait becomes 20 seconds.
            if (updateAttempts > 0 && nextUpdateAttempt > soon)
            {
                nextUpdateAttempt = soon;
            }
        });
    }

    private async Task OnTimerTickAsync()
    {
        var now = DateTimeOffset.Now;
        if (now > nextAppCheck)
        {
            // The release check runs unawaited, so it does not delay the rest of the tick.
            _ = RefreshUpdatesAsync();
        }

        if (BaseOutdated != baseStale)
        {
            baseStale = BaseOutdated;
            if (baseStale)
            {
                Notice = BaseNotice;
            }

            NotifyUpdate();
        }

        OnPropertyChanged(StringKeys.Go());
        OnCommandStates();
        // The steps below run only when nothing else is running or queued. Each step that acts
        // returns, so at most one of them starts per tick.
        if (!CanService)
        {
            return;
        }

        // Runs once per local date, once the hour reaches ScanHour. For example, with ScanHour 14,
        // a 15:03 tick with the last scan yesterday starts it. LastScheduledScan is saved only if
        // the queue accepted the request, so a refusal retries next minute.
        if (settings.ScheduledScan && now.Hour >= settings.ScanHour
            && settings.LastScheduledScan?.LocalDateTime.Date != now.Date)
        {
            if (TryStartScan(new ScanRequest(store.Root, Strings[StringKeys.gz()], null, StringKeys.gs(), null, 2, true, 128, true)))
            {
                SaveSettings(settings with { LastScheduledScan = now });
            }

            return;
        }

        if (!IsProLicensed() && product is { Local: true } && now > nextLicenseCheck)
        {
            await CheckLicenseNoticeAsync();
            return;
        }

        if (settings.StartupScan && watchesVolumes && !startupScanDone)
        {
            var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
            // A startup scan after boot time (now minus uptime) means this boot was already
            // covered. For example, with 3 hours of uptime and the last scan 2 hours ago, nothing
            // runs.
            if (settings.LastStartupScan is { } last && last > now - uptime)
            {
                startupScanDone = true;
            }
            else if (uptime >= TimeSpan.FromMinutes(settings.StartupScanDelay))
            {
                if (TryStartScan(new ScanRequest(store.Root, Strings[StringKeys.HA()], null, StringKeys.gs(), null, 2, true, 128, true)))
                {
                    startupScanDone = true;
                    SaveSettings(settings with { LastStartupScan = now });
                }

                return;
            }
        }

        // The interval is clamped to 1 to 168 hours. A missing LastUpdate, or one in the future
        // after a clock change, also triggers it, but only after nextUpdateAttempt.
        if (settings.DailyUpdate && IsProLicensed()
            && (settings.LastUpdate is not { } updated || updated > now
                || now - updated >= TimeSpan.FromHours(Math.Clamp(settings.UpdateHours, 1, 168)))
            && now > nextUpdateAttempt)
        {
            await RetryUpdateAsync();
        }
    }

    public async Task LoadVoicesAsync()
    {
        if (speech == null)
        {
            speech = new SpeechService();
        }

        var installed = await speech.Voices;
        // The list is filled only once, and later calls reuse it.
        if (Voices.Count == 0)
        {
            foreach (var item in installed)
            {
                Voices.Add(item);
            }
        }

        if (Voices.Count > 0 && !Voices.Any(x => x.Id == Voice))
        {
            // When the stored voice is not installed, the first voice whose culture starts with
            // the language value is picked, such as "de-DE" for "de", or else the first voice. The
            // pick is saved.
            Voice = Voices.FirstOrDefault(x => x.Culture.StartsWith(Language, StringComparison.OrdinalIgnoreCase))?.Id ?? Voices[0].Id;
        }
    }

    private async Task TestVoiceAsync()
    {
        await LoadVoicesAsync();
        // With no voices installed, the StringKeys.fG() text is shown instead of speaking.
        if (Voices.Count == 0)
        {
            Notice = Strings[StringKeys.fG()];
        }
        else
        {
            speech?.Speak(Strings[StringKeys.Hb()], Voice);
        }
    }

    private void Speak(string text)
    {
        // Speech is skipped while a character pack is active, since NarratorMuted is then true.
        if (Narrator && !NarratorMuted)
        {
            speech?.Speak(text, Voice);
        }
    }

    private void SaveSettings(AppSettings value)
    {
        // The new record takes effect in memory and in bindings at once. The write follows in the
        // background, and a failed write only reaches Notice.
        settings = value;
        OnPropertyChanged(null);
        _ = RunExclusiveAsync(() => store.SaveSettings(value));
    }

    private async Task RunExclusiveAsync(Action action)
    {
        await gate.WaitAsync();
        try
        {
            try
            {
                // Exceptions are caught here, so callers that fire and forget never see a faulted
                // task.
                await Task.Run(action);
            }
            catch (Exception ex)
            {
                Notice = ex.Message;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private void Dispatch(Action action)
    {
        // Once the dispatcher starts shutting down, actions are dropped instead of queued.
        if (!dispatcher.HasShutdownStarted)
        {
            dispatcher.BeginInvoke(action);
        }
    }

    private void OnCommandStates()
    {
        OnPropertyChanged(StringKeys.gD());
        foreach (var command in new[]
        {
            FolderCommand, FileCommand, QuickCommand, FullCommand, CancelCommand, ScanVolumeCommand, ExportCommand,
            ReportDetailsCommand, IsolateCommand, RestoreCommand, DeleteCommand, RefreshQuarantineCommand, UpdateCommand,
            CancelServiceCommand, ActivateCommand, ImportCommand, ExportUpdateCommand
        })
        {
            // The null check covers commands that are not assigned yet, since setters reached
            // during construction call this.
            command?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Follows the drive watcher until shutdown: the running scan of a drive that left is cancelled,
    /// the attached drives become Volumes, and new ones go through FlushPendingVolumes to the scan
    /// queue; while a service operation runs they are held back, and its end flushes them.
    /// </summary>
    private async Task WatchVolumes()
    {
        try
        {
            // Each change carries the full list of attached drives and the ones just added. The
            // loop ends when stopping is cancelled.
            await foreach (var (attached, added) in scheduler.Changes.ReadAllAsync(stopping.Token))
            {
                // A drive's scan ends once its drive is gone.
                queue.CancelCurrentIfRejected();
                Dispatch(() =>
                {
                    // Volumes is rebuilt from the full attached list on each change.
                    Volumes.Clear();
                    foreach (var volume in attached)
                    {
                        Volumes.Add(volume);
                    }

                    foreach (var volume in added)
                    {
                        // Added drives wait here by root. A running service operation flushes them
                        // when it finishes.
                        pendingAttachments[volume.Root] = volume;
                    }

                    OnPropertyChanged(nameof(UsbText));
                    if (!ServiceBusy)
                    {
                        FlushPendingVolumes();
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void RefreshScanScheduler()
    {
        scheduler.Refresh();
    }

    public async ValueTask DisposeAsync()
    {
        // The order matters. Stopping the timer and cancelling stopping ends the watcher, pending
        // delays and waits; then the queued history save is written, and the gate is taken once so
        // the last write finishes before the token source is disposed.
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        schedule.Stop();
        stopping.Cancel();
        await FlushHistoryAsync();
        await scheduler.DisposeAsync();
        await queue.DisposeAsync();
        // Speech is disposed on the thread pool, off the dispatcher.
        await Task.Run(() => speech?.Dispose());
        await gate.WaitAsync();
        gate.Release();
        stopping.Dispose();
    }

    public sealed class Choice : ObservableObject
    {
        /// <summary>
        /// Holds a localizer key, not text, so Name follows language changes when RaiseLabelChanged
        /// is called.
        /// </summary>
        private string nameKey;

        public Choice(int value, string nameKey)
        {
            this.nameKey = nameKey;
            Value = value;
        }

        public int Value { get; }

        public string Name => Localizer.Current[nameKey];

        internal void RaiseLabelChanged()
        {
            OnPropertyChanged(StringKeys.gk());
        }
    }

    public sealed record SettingsSnapshot(AppSettings Settings, bool Startup);

    public sealed record ReportRow(ScanSummary Summary, string Glyph, string Title, string Subtitle, string Result, string Tone);

    public sealed record ThreatRow(Finding Finding, string State, string StateText);

    /// <summary>
    /// Returned by CheckUpdateFileAsync. Installed means the engine sequence rose; Current covers
    /// both an old package and an import that changed nothing.
    /// </summary>
    public enum UpdateFileResult
    {
        Installed,
        Current,
        Invalid,
        NeedsPro,
        Failed,
        Blocked,
        Expired,
    }
}
