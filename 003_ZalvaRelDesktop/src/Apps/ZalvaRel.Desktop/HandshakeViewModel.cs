/*
 * Turns a live sampling session or a loaded export package into bindable WPF state: device and
 * package pickers, metric chart sections, screenshot frames, chart visibility checkboxes, device
 * info rows and button enablement. RefreshFrom and LoadOfflinePackage pass timelines to
 * UpdateApplicationViewModel, which either keeps the existing charts when nothing grew or calls
 * ReplaceTimelineProjection to update the sections in place or rebuild them, along with
 * screenshots and the visibility catalog. Visibility choices live in two dictionaries keyed by
 * section and chart title, and they survive rebuilds while the key stays in the catalog. Progress
 * flags are plain fields read by computed properties, so each method that changes them raises the
 * dependent notifications itself. Chart property changes are mirrored across all charts behind
 * reentrancy guard flags.
 */
namespace ZalvaRel.Desktop;

using global::App.Resources;
using global::JsonContexts;
using global::ZalvaRel.Application.Sessions;
using global::ZalvaRel.Contracts.Devices;
using global::ZalvaRel.Contracts.Messages;
using global::ZalvaRel.Contracts.Resources;
using global::ZalvaRel.Contracts.Sessions;
using global::ZalvaRel.Infrastructure.Android.Adb;
using global::SessionExport;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SessionPhase = global::ZalvaRel.Contracts.Sessions.SessionState;

public sealed class HandshakeViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Base chart catalog of section title, chart title and default visibility.
    /// BuildChartVisibilityCatalog always puts these entries first, so their default flags win over
    /// any later entry with the same key. IsBuiltInChartVisibleByDefault checks them before its
    /// section rules. The constructor applies this list so the visibility checkboxes exist before
    /// any device or timeline is known.
    /// </summary>
    private static readonly ChartCatalogEntry[] CpuMemoryChartDescriptors =
    [
        new(ClientTextResourceRuntime.GetSourceText(455679676), ClientTextResourceRuntime.GetSourceText(152220873), true),
        new(ClientTextResourceRuntime.GetSourceText(264861619), ClientTextResourceRuntime.GetSourceText(165618468), true),
        new(ClientTextResourceRuntime.GetSourceText(264861619), ClientTextResourceRuntime.GetSourceText(132064599), true),
        new(ClientTextResourceRuntime.GetSourceText(264861619), ClientTextResourceRuntime.GetSourceText(226116067), true),
        new(ClientTextResourceRuntime.GetSourceText(335190244), ClientTextResourceRuntime.GetSourceText(190282690), true),
        new(ClientTextResourceRuntime.GetSourceText(335190244), ClientTextResourceRuntime.GetSourceText(279454537), true),
        new(ClientTextResourceRuntime.GetSourceText(335190244), ClientTextResourceRuntime.GetSourceText(170883704), false),
        new(ClientTextResourceRuntime.GetSourceText(335190244), ClientTextResourceRuntime.GetSourceText(385137583), false),
        new(ClientTextResourceRuntime.GetSourceText(127702920), ClientTextResourceRuntime.GetSourceText(127702920), true),
        new(ClientTextResourceRuntime.GetSourceText(425548377), ClientTextResourceRuntime.GetSourceText(229566445), true),
        new(ClientTextResourceRuntime.GetSourceText(425548377), ClientTextResourceRuntime.GetSourceText(330682898), true),
    ];

    /// <summary>
    /// Extra catalog entries merged in only when BuildChartVisibilityCatalog is asked for
    /// DevicePlatform.Apple. An entry whose key already appears in CpuMemoryChartDescriptors is
    /// skipped, so the base entry's default flag stays in force.
    /// </summary>
    private static readonly ChartCatalogEntry[] IosCpuMemoryChartDescriptors =
    [
        new(ClientTextResourceRuntime.GetSourceText(455679676), ClientTextResourceRuntime.GetSourceText(328415610), false),
        new(ClientTextResourceRuntime.GetSourceText(264861619), ClientTextResourceRuntime.GetSourceText(129596558), false),
        new(ClientTextResourceRuntime.GetSourceText(425548377), ClientTextResourceRuntime.GetSourceText(243596548), true),
        new(ClientTextResourceRuntime.GetSourceText(494504840), ClientTextResourceRuntime.GetSourceText(346285612), true),
        new(ClientTextResourceRuntime.GetSourceText(494504840), ClientTextResourceRuntime.GetSourceText(222325043), true),
        new(ClientTextResourceRuntime.GetSourceText(494504840), ClientTextResourceRuntime.GetSourceText(155878834), false),
        new(ClientTextResourceRuntime.GetSourceText(494504840), ClientTextResourceRuntime.GetSourceText(151255512), true),
        new(ClientTextResourceRuntime.GetSourceText(494504840), ClientTextResourceRuntime.GetSourceText(126023183), true),
        new(ClientTextResourceRuntime.GetSourceText(494504840), ClientTextResourceRuntime.GetSourceText(472080863), false),
        new(ClientTextResourceRuntime.GetSourceText(494504840), ClientTextResourceRuntime.GetSourceText(328425398), false),
        new(ClientTextResourceRuntime.GetSourceText(494504840), ClientTextResourceRuntime.GetSourceText(244565649), false),
        new(ClientTextResourceRuntime.GetSourceText(494504840), ClientTextResourceRuntime.GetSourceText(163086982), false),
        new(ClientTextResourceRuntime.GetSourceText(494504840), ClientTextResourceRuntime.GetSourceText(116494299), false),
    ];

    /// <summary>
    /// Group names that BuildGpuMilestoneGroups turns into SemanticMetricGroup values, all under
    /// one shared category. This happens when the provider gives no groups and the device's GpuInfo
    /// contains the matching marker text.
    /// </summary>
    private static readonly string[] D3dKnownGroups =
    [
        ClientTextResourceRuntime.GetSourceText(367441449),
        ClientTextResourceRuntime.GetSourceText(290249688),
        ClientTextResourceRuntime.GetSourceText(256010785),
        ClientTextResourceRuntime.GetSourceText(156964366),
        ClientTextResourceRuntime.GetSourceText(337927060),
        ClientTextResourceRuntime.GetSourceText(184649213),
        ClientTextResourceRuntime.GetSourceText(443756793),
        ClientTextResourceRuntime.GetSourceText(161736108),
        ClientTextResourceRuntime.GetSourceText(103920283),
        ClientTextResourceRuntime.GetSourceText(320675059),
        ClientTextResourceRuntime.GetSourceText(272252554),
        ClientTextResourceRuntime.GetSourceText(417704585),
        ClientTextResourceRuntime.GetSourceText(368619418),
        ClientTextResourceRuntime.GetSourceText(327273195),
        ClientTextResourceRuntime.GetSourceText(240314455),
        ClientTextResourceRuntime.GetSourceText(227457734),
        ClientTextResourceRuntime.GetSourceText(177026358),
        ClientTextResourceRuntime.GetSourceText(354389824),
        ClientTextResourceRuntime.GetSourceText(291526259),
        ClientTextResourceRuntime.GetSourceText(331808051),
        ClientTextResourceRuntime.GetSourceText(214101965),
        ClientTextResourceRuntime.GetSourceText(227988452),
        ClientTextResourceRuntime.GetSourceText(198548164),
        ClientTextResourceRuntime.GetSourceText(416205567),
        ClientTextResourceRuntime.GetSourceText(206047753),
        ClientTextResourceRuntime.GetSourceText(211583476),
    ];

    /// <summary>
    /// Badge brushes are created once, frozen, and shared by every instance. A frozen WPF brush is
    /// read-only and usable from any thread. SessionStatusBackgroundBrush and
    /// SessionStatusForegroundBrush pick among them by sessionPhase.
    /// </summary>
    private static readonly Brush MutedSessionBadgeBrush = CreateFrozenBrush(Color.FromRgb(239, 244, 248));
    private static readonly Brush RunningSessionBadgeBrush = CreateFrozenBrush(Color.FromRgb(225, 245, 238));
    private static readonly Brush WarningSessionBadgeBrush = CreateFrozenBrush(Color.FromRgb(255, 240, 227));
    private static readonly Brush ErrorSessionBadgeBrush = CreateFrozenBrush(Color.FromRgb(254, 226, 226));
    private static readonly Brush MutedSessionBadgeTextBrush = CreateFrozenBrush(Color.FromRgb(72, 85, 99));
    private static readonly Brush RunningSessionBadgeTextBrush = CreateFrozenBrush(Color.FromRgb(18, 107, 65));
    private static readonly Brush WarningSessionBadgeTextBrush = CreateFrozenBrush(Color.FromRgb(154, 82, 24));
    private static readonly Brush ErrorSessionBadgeTextBrush = CreateFrozenBrush(Color.FromRgb(153, 27, 27));

    /// <summary>
    /// Supplies GPU semantic groups for a connected device in SetConnectedDeviceDetails. The
    /// parameterless constructor passes EmptySemanticMetricProvider.Instance here.
    /// </summary>
    private readonly ISemanticMetricProvider semanticMetricProvider;
    private string deviceSerial = string.Empty;
    /// <summary>
    /// Shown until the first RefreshFrom, which replaces it with the SessionPhase name, or until
    /// LoadOfflinePackage, which sets its own text.
    /// </summary>
    private string sessionState = ClientInvariantResourceRuntime.Get(1301767048);
    private string targetPackage = string.Empty;
    private string? targetProcessName;
    private ConnectedDeviceDetails? connectedDeviceDetails;
    private string sceneName = string.Empty;
    /// <summary>
    /// Starts at the shared empty sentinel. HasGpuCounterDetails is false exactly while the text
    /// equals that sentinel by ordinal comparison.
    /// </summary>
    private string gpuCounterDetailsText = GpuDiagnostics.EmptyGpuCounterDetailsText;
    private IReadOnlyList<DeviceOption> deviceOptions = Array.Empty<DeviceOption>();
    private IReadOnlyList<PackageOption> packageOptions = Array.Empty<PackageOption>();
    private IReadOnlyList<InfoRow> deviceInfoRows = Array.Empty<InfoRow>();
    private DeviceOption? selectedDevice;
    private PackageOption? selectedPackageOption;

    private InstalledProcess? selectedProcessOption;

    /// <summary>
    /// Start and Refresh begin enabled and Stop begins disabled. UpdateButtons recomputes all three
    /// from the flags below and is the only code that writes them through their private setters.
    /// </summary>
    private bool startEnabled = true;
    private bool refreshEnabled = true;
    private bool stopEnabled;
    private bool hasSamplingEntitlement = true;
    private string samplingEntitlementMessage = string.Empty;
    private string samplingStartStatusMessage = ClientTextResourceRuntime.GetSourceText(214030104);
    private string samplingStartStatusDetail = string.Empty;
    /// <summary>
    /// These flags are read by the computed enablement, loading and overlay properties, which have
    /// no change notification of their own. Each method that flips a flag therefore raises those
    /// dependent property names itself.
    /// </summary>
    private bool isStartInFlight;
    private bool isOfflineSession;
    private bool isPackageRefreshInFlight;
    private bool isSelectedPackagePresentationInFlight;
    private bool isRefreshInFlight;
    private bool isIosSamplingHandshakePending;
    private bool hasActiveSession;
    /// <summary>
    /// True while ReplaceTimelineProjection runs, so visible-range changes caused by rebuilding
    /// charts are not mirrored onto other charts.
    /// </summary>
    private bool isReplacingTimelineProjection;
    /// <summary>
    /// Reentrancy guards, set while this view model pushes a time range or a selection into other
    /// charts. They stop the PropertyChanged events caused by those pushes from being handled as
    /// new user actions.
    /// </summary>
    private bool isSynchronizingChartTimeRange;
    private bool isSynchronizingChartSelection;
    private bool isRecording;
    /// <summary>
    /// Timeline seconds where the current recording began and ended. The end stays null while
    /// recording, and HasRecordingRange needs the end to be strictly after the start.
    /// </summary>
    private double? recordingStartSeconds;
    private double? recordingEndSeconds;
    private SessionPhase sessionPhase = SessionPhase.Idle;
    private ScreenshotFrameViewModel? selectedScreenshotFrame;
    private ScreenshotFrameViewModel? screenshotFrameToBringIntoView;
    /// <summary>
    /// Cursor of the last timeline projected in full; -1 means nothing has been seen yet. No sample
    /// count equals -1, so the first HasTimelineGrown check always reports growth.
    /// </summary>
    private int observedTimelineCount = -1;
    private long observedTimelineLastTimestampUnixMs = -1;
    private long observedTimelineLastRelativeMilliseconds = -1;
    /// <summary>
    /// Semantic groups for the current device, passed to MetricChartViewModel.BuildSections and to
    /// every catalog rebuild. SelectedDevice clears it when the device selection changes, and
    /// SetConnectedDeviceDetails refills it.
    /// </summary>
    private IReadOnlyList<SemanticMetricGroup> gpuSemanticGroups = Array.Empty<SemanticMetricGroup>();

    /// <summary>
    /// One shared list of start and end markers, handed to each chart by SetRecordingMarkers.
    /// BeginRecording and EndRecording append to it, ClearRecording empties it, and rebuilt charts
    /// receive it again.
    /// </summary>
    private readonly List<MetricChartViewModel.RecordingMarker> recordingMarkers = [];
    /// <summary>
    /// Checked state per chart key, read whenever a chart is built or shown. It outlives section
    /// rebuilds, but ApplyChartVisibilityOptions drops a key once it leaves the catalog, so a chart
    /// that later returns starts from its default.
    /// </summary>
    private readonly Dictionary<ChartKey, bool> chartVisibilityByKey = [];
    /// <summary>
    /// One option view model per key, kept in step with the ChartVisibilityOptions collection that
    /// the view binds to.
    /// </summary>
    private readonly Dictionary<ChartKey, ChartVisibilityOptionViewModel> chartVisibilityOptionsByKey = [];

    private readonly ObservableCollection<MetricChartSectionViewModel> metricChartSections = [];
    private readonly ObservableCollection<ScreenshotFrameViewModel> screenshotFrames = [];
    private readonly ObservableCollection<ChartVisibilityOptionViewModel> chartVisibilityOptions = [];

    public event PropertyChangedEventHandler? PropertyChanged;

    public HandshakeViewModel()
        : this(EmptySemanticMetricProvider.Instance)
    {
    }

    /// <summary>
    /// A null provider throws ArgumentNullException. The base catalog is applied at once, so
    /// ChartVisibilityOptions is populated and CreateSamplingSelection has checked keys before any
    /// device or timeline arrives.
    /// </summary>
    internal HandshakeViewModel(ISemanticMetricProvider semanticMetricProvider)
    {
        this.semanticMetricProvider = semanticMetricProvider ?? throw new ArgumentNullException(nameof(semanticMetricProvider));
        ApplyChartVisibilityOptions(CpuMemoryChartDescriptors);
    }

    /// <summary>
    /// IsSelectedDevice compares options against this serial, so its value decides which option
    /// SetDevices reselects after a refresh.
    /// </summary>
    public string DeviceSerial
    {
        get => deviceSerial;
        set
        {
            _ = SetProperty(ref deviceSerial, value);
        }
    }

    public IReadOnlyList<DeviceOption> Devices
    {
        get => deviceOptions;
        private set => SetProperty(ref deviceOptions, value);
    }

    /// <summary>
    /// Device selection drives the chart catalog. Selection compares only serial and platform, so
    /// switching between the USB option and the wireless-candidate option of one device keeps the
    /// GPU groups, while picking another device drops them. Null clears the serial and rebuilds the
    /// catalog with the default Android platform. Example: options X-USB and X-candidate differ as
    /// records, so deviceChanged is true. selectionChanged is false, though, and DeviceSerial is
    /// set to the same X.
    /// </summary>
    public DeviceOption? SelectedDevice
    {
        get => selectedDevice;
        set
        {
            var previousSelection = selectedDevice?.Selection;
            var deviceChanged = SetProperty(ref selectedDevice, value);
            var selectionChanged = previousSelection != value?.Selection;
            if (value is null)
            {
                DeviceSerial = string.Empty;
                gpuSemanticGroups = Array.Empty<SemanticMetricGroup>();
                ApplyChartVisibilityOptions(BuildChartVisibilityCatalog(MetricChartSections));
                UpdateChartVisibilityOptions();
                return;
            }

            if (selectionChanged)
            {
                gpuSemanticGroups = Array.Empty<SemanticMetricGroup>();
            }

            ApplyChartVisibilityOptions(BuildChartVisibilityCatalog(MetricChartSections, value.Platform, gpuSemanticCatalog: null, additionalSemanticGroups: gpuSemanticGroups));
            UpdateChartVisibilityOptions();

            // Nothing more to do when the same option was set again and the serial already
            // matches.
            if (!deviceChanged && string.Equals(DeviceSerial, value.Serial, StringComparison.Ordinal))
            {
                return;
            }

            DeviceSerial = value.Serial;
        }
    }

    public string SessionState
    {
        get => sessionState;
        private set => SetProperty(ref sessionState, value);
    }

    public string TargetPackage
    {
        get => targetPackage;
        set
        {
            // An unchanged value returns early and leaves the process selection intact.
            if (!SetProperty(ref targetPackage, value))
            {
                return;
            }

            // selectedPackageOption is realigned by an ordinal name match and becomes null when no
            // option has that name. The field is written directly, not through the
            // SelectedPackageOption setter, which would assign TargetPackage again, so its change
            // is raised by hand. Any chosen process belonged to the old package and is cleared.
            selectedPackageOption = PackageOptions.FirstOrDefault(packageOption => string.Equals(packageOption.PackageName, value, StringComparison.Ordinal));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedPackageOption)));
            ClearProcessSelection();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentTargetDisplay)));
        }
    }

    public string? TargetProcessName
    {
        get => targetProcessName;
        private set
        {
            if (SetProperty(ref targetProcessName, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentTargetDisplay)));
            }
        }
    }

    public InstalledProcess? SelectedProcessOption
    {
        get => selectedProcessOption;
        private set => SetProperty(ref selectedProcessOption, value);
    }


    /// <summary>
    /// Shows the package alone when no process is chosen, otherwise a localized format of package
    /// and process. The TargetPackage and TargetProcessName setters raise its change.
    /// </summary>
    public string CurrentTargetDisplay =>
        string.IsNullOrWhiteSpace(TargetProcessName)
            ? TargetPackage
            : Localizer.Service.Format(463066805, new object[] { TargetPackage, TargetProcessName! });

    public string SceneName
    {
        get => sceneName;
        private set
        {
            if (!SetProperty(ref sceneName, value))
            {
                return;
            }

            // SceneNameDisplay and HasSceneName derive from SceneName, so both are notified after
            // a real change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SceneNameDisplay)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSceneName)));
        }
    }

    public IReadOnlyList<PackageOption> PackageOptions
    {
        get => packageOptions;
        private set => SetProperty(ref packageOptions, value);
    }

    public IReadOnlyList<InfoRow> DeviceInfoRows
    {
        get => deviceInfoRows;
        private set => SetProperty(ref deviceInfoRows, value);
    }

    public ObservableCollection<MetricChartSectionViewModel> MetricChartSections => metricChartSections;

    public ObservableCollection<ScreenshotFrameViewModel> ScreenshotFrames => screenshotFrames;

    public ObservableCollection<ChartVisibilityOptionViewModel> ChartVisibilityOptions => chartVisibilityOptions;

    public ScreenshotFrameViewModel? SelectedScreenshotFrame
    {
        get => selectedScreenshotFrame;
        set => SetProperty(ref selectedScreenshotFrame, value);
    }

    public ScreenshotFrameViewModel? ScreenshotFrameToBringIntoView
    {
        get => screenshotFrameToBringIntoView;
        private set => SetProperty(ref screenshotFrameToBringIntoView, value);
    }

    /// <summary>
    /// Builds the sampling flags from the checked chart options. Only the chart title is matched,
    /// so a title maps to the same flag in any section. Several titles share a flag, and an
    /// unmatched title in a section that IsGpuMetricSectionTitle accepts adds GfxInfo. Example:
    /// with only the chart titled StringTable.ResourceString231() checked, the loop yields Fps and
    /// the result is Fps | SystemMetrics | MemoryUsed.
    /// </summary>
    public SamplingSelection CreateSamplingSelection()
    {
        var selection = SamplingSelection.None;
        foreach (var key in GetCheckedChartKeys())
        {
            selection |= key.ChartTitle switch
            {
                var title when title == StringTable.ResourceString231() => SamplingSelection.Fps,
                var title when title == StringTable.ResourceString232() => SamplingSelection.CpuTotal,
                var title when title == StringTable.ResourceString233() => SamplingSelection.GfxInfo,
                var title when title == StringTable.ResourceString234() => SamplingSelection.CpuCores,
                var title when title == StringTable.ResourceString235() => SamplingSelection.MemoryUsed,
                var title when title == StringTable.ResourceString236() => SamplingSelection.SystemMetrics,
                var title when title == StringTable.ResourceString237() => SamplingSelection.GpuBusy,
                var title when title == StringTable.ResourceString238() => SamplingSelection.GpuFrequency,
                var title when title == StringTable.ResourceString239() => SamplingSelection.MemoryUsed,
                var title when title == StringTable.ResourceString240() => SamplingSelection.Battery | SamplingSelection.Temperature,
                var title when title == StringTable.ResourceString241() => SamplingSelection.NetDelay,
                var title when title == StringTable.ResourceString242() => SamplingSelection.CpuTotal,
                var title when title == StringTable.ResourceString243() => SamplingSelection.Battery,
                _ when IsGpuMetricSectionTitle(key.SectionTitle) => SamplingSelection.GfxInfo,
                _ => SamplingSelection.None,
            };
        }

        // Any requested flag also brings in SystemMetrics and MemoryUsed. When no checked chart
        // maps to a flag, including when nothing is checked at all, every metric is sampled
        // through SamplingSelection.All.
        if (selection != SamplingSelection.None)
        {
            return selection | SamplingSelection.SystemMetrics | SamplingSelection.MemoryUsed;
        }

        return SamplingSelection.All;
    }

    /// <summary>
    /// Each checked key is formatted by FormatChartKey. The ordinal set collapses keys that format
    /// to the same text.
    /// </summary>
    public IReadOnlySet<string> CreateSelectedChartExportPaths()
    {
        return GetCheckedChartKeys()
            .Select(key => FormatChartKey(key.SectionTitle, key.ChartTitle))
            .ToHashSet(StringComparer.Ordinal);
    }

    public DevicePlatform CurrentTimelinePlatform => GetCurrentTimelinePlatform();

    /// <summary>
    /// The process selection is cleared first, even when the same package is set again. A non-null
    /// package whose name differs from TargetPackage goes through the TargetPackage setter, which
    /// finds this option again by name. Null leaves TargetPackage untouched.
    /// </summary>
    public PackageOption? SelectedPackageOption
    {
        get => selectedPackageOption;
        set
        {
            ClearProcessSelection();
            if (!SetProperty(ref selectedPackageOption, value))
            {
                return;
            }

            if (value is not null)
            {
                TargetPackage = value.PackageName;
            }
        }
    }

    public string GpuCounterDetailsText
    {
        get => gpuCounterDetailsText;
        private set
        {
            if (!SetProperty(ref gpuCounterDetailsText, value))
            {
                return;
            }

            // HasGpuCounterDetails depends on this text and is notified only after a real change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasGpuCounterDetails)));
        }
    }

    public bool HasGpuCounterDetails =>
        !string.Equals(
            gpuCounterDetailsText,
            GpuDiagnostics.EmptyGpuCounterDetailsText,
            StringComparison.Ordinal);

    public bool IsStartEnabled
    {
        get => startEnabled;
        private set => SetProperty(ref startEnabled, value);
    }

    public bool IsRefreshEnabled
    {
        get => refreshEnabled;
        private set => SetProperty(ref refreshEnabled, value);
    }

    public bool IsStopEnabled
    {
        get => stopEnabled;
        private set => SetProperty(ref stopEnabled, value);
    }

    public bool HasSamplingEntitlement
    {
        get => hasSamplingEntitlement;
        private set
        {
            // Only a real change notifies dependants and recomputes the buttons.
            // SetSamplingEntitlement raises the same names again regardless.
            if (!SetProperty(ref hasSamplingEntitlement, value))
            {
                return;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDeviceSelectionEnabled)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPackageSelectionEnabled)));
            UpdateButtons();
        }
    }

    public string SamplingEntitlementMessage
    {
        get => samplingEntitlementMessage;
        private set => SetProperty(ref samplingEntitlementMessage, value);
    }

    public string SamplingStartStatusMessage
    {
        get => samplingStartStatusMessage;
        private set => SetProperty(ref samplingStartStatusMessage, value);
    }

    public string SamplingStartStatusDetail
    {
        get => samplingStartStatusDetail;
        private set => SetProperty(ref samplingStartStatusDetail, value);
    }

    public bool IsOfflineSession
    {
        get => isOfflineSession;
        private set => SetProperty(ref isOfflineSession, value);
    }

    public bool IsPackageRefreshInFlight
    {
        get => isPackageRefreshInFlight;
        private set => SetProperty(ref isPackageRefreshInFlight, value);
    }

    public bool IsSelectedPackagePresentationInFlight
    {
        get => isSelectedPackagePresentationInFlight;
        private set => SetProperty(ref isSelectedPackagePresentationInFlight, value);
    }

    /// <summary>
    /// Has no setter of its own; SetRefreshInFlight raises its change.
    /// </summary>
    public bool IsDeviceRefreshInFlight => isRefreshInFlight;

    /// <summary>
    /// True while a package refresh, a package presentation load or a session start is running.
    /// </summary>
    public bool IsPackageSelectionLoading => isPackageRefreshInFlight || isSelectedPackagePresentationInFlight || isStartInFlight;

    /// <summary>
    /// Device picking needs entitlement and no start, device refresh or package refresh in
    /// progress. Package picking on the next line ignores a device refresh.
    /// </summary>
    public bool IsDeviceSelectionEnabled => hasSamplingEntitlement && !isStartInFlight && !isRefreshInFlight && !isPackageRefreshInFlight;

    public bool IsPackageSelectionEnabled => hasSamplingEntitlement && !isPackageRefreshInFlight && !isStartInFlight;

    /// <summary>
    /// The overlay shows during a start, during a pending iOS handshake, or in Starting while no
    /// chart has a single point. HasEmptyMetricSeries is also true when there are no sections.
    /// </summary>
    public bool IsChartLoadingOverlayVisible => isStartInFlight || isIosSamplingHandshakePending || (sessionPhase == SessionPhase.Starting && HasEmptyMetricSeries());

    /// <summary>
    /// Screenshots are possible only in a live Streaming or Recovering session that is not offline
    /// and is not waiting on a start or the iOS handshake.
    /// </summary>
    public bool IsScreenshotEnabled =>
        !isStartInFlight &&
        !isIosSamplingHandshakePending &&
        !isOfflineSession &&
        sessionPhase is SessionPhase.Streaming or SessionPhase.Recovering;

    /// <summary>
    /// True once chart points span at least one second. NotifyChartSeriesChanged raises it after
    /// chart data or a chart maximum changes.
    /// </summary>
    public bool IsSceneEnabled => HasChartPointDurationReachedAtLeastOneSecond();

    /// <summary>
    /// Shown only for an active live session, so an offline package never shows it.
    /// </summary>
    public bool IsRecordingButtonVisible =>
        !isStartInFlight &&
        !isIosSamplingHandshakePending &&
        hasActiveSession &&
        !isOfflineSession;

    public bool IsRecording => isRecording;

    /// <summary>
    /// Example: start 4.0 and end 4.0 give false, so a zero-length recording has no range; an end
    /// of 6.5 gives true.
    /// </summary>
    public bool HasRecordingRange =>
        recordingStartSeconds.HasValue &&
        recordingEndSeconds.HasValue &&
        recordingEndSeconds.Value > recordingStartSeconds.Value;

    public double? RecordingStartSeconds => recordingStartSeconds;

    public double? RecordingEndSeconds => recordingEndSeconds;

    public bool HasSceneName => !string.IsNullOrWhiteSpace(SceneName);

    public string SceneNameDisplay =>
        HasSceneName
            ? SceneName
            : Localizer.Service.Get(267497882);

    /// <summary>
    /// Recovering and the four startup phases share the warning colours. Idle and every phase not
    /// listed fall back to the muted pair.
    /// </summary>
    public Brush SessionStatusBackgroundBrush =>
        sessionPhase switch
        {
            SessionPhase.Streaming => RunningSessionBadgeBrush,
            SessionPhase.Recovering => WarningSessionBadgeBrush,
            SessionPhase.Error => ErrorSessionBadgeBrush,
            SessionPhase.Connecting or SessionPhase.Handshaking or SessionPhase.Preparing or SessionPhase.Starting => WarningSessionBadgeBrush,
            _ => MutedSessionBadgeBrush,
        };

    public Brush SessionStatusForegroundBrush =>
        sessionPhase switch
        {
            SessionPhase.Streaming => RunningSessionBadgeTextBrush,
            SessionPhase.Recovering => WarningSessionBadgeTextBrush,
            SessionPhase.Error => ErrorSessionBadgeTextBrush,
            SessionPhase.Connecting or SessionPhase.Handshaking or SessionPhase.Preparing or SessionPhase.Starting => WarningSessionBadgeTextBrush,
            _ => MutedSessionBadgeTextBrush,
        };

    /// <summary>
    /// Projects a live SessionStore. Phase and active flag are stored before anything else because
    /// SessionState, the incremental check, UpdateButtons and the computed properties all read
    /// them. An idle store with no active session leaves TargetPackage alone, so the user's pending
    /// choice is not overwritten by the store's value.
    /// </summary>
    public void RefreshFrom(SessionStore sessionStore, bool hasActiveSession)
    {
        ArgumentNullException.ThrowIfNull(sessionStore);

        sessionPhase = sessionStore.State;
        this.hasActiveSession = hasActiveSession;
        SessionState = sessionPhase.ToString();
        SceneName = sessionStore.SceneName ?? string.Empty;
        if (ShouldUpdateTargetFromSessionStore(sessionStore, hasActiveSession))
        {
            TargetPackage = sessionStore.TargetPackage ?? string.Empty;
        }
        GpuCounterDetailsText = GpuDiagnostics.DescribeSessionStore(sessionStore);
        IsOfflineSession = false;
        // The handshake wait ends once the session is gone, idle or failed, and the handshake part
        // of the overlay ends with it.
        if (!hasActiveSession || sessionPhase is SessionPhase.Idle or SessionPhase.Error)
        {
            CompleteIosSamplingHandshake();
        }
        // Only Streaming and Recovering allow the incremental path; every other phase goes
        // straight to ReplaceTimelineProjection.
        UpdateApplicationViewModel(sessionStore, sessionPhase is SessionPhase.Streaming or SessionPhase.Recovering);
        UpdateButtons();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChartLoadingOverlayVisible)));
    }

    /// <summary>
    /// Shows a saved export instead of a live session. The phase becomes Idle with no active
    /// session, and recording markers and any handshake wait are dropped. IsOfflineSession then
    /// keeps Start, Stop, screenshots and recording off. The timeline is always replaced in full,
    /// never updated incrementally.
    /// </summary>
    public void LoadOfflinePackage(SessionExportPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        sessionPhase = SessionPhase.Idle;
        hasActiveSession = false;
        ClearRecording();
        CompleteIosSamplingHandshake();
        SessionState = ClientInvariantResourceRuntime.Get(1405575207);
        TargetPackage = package.TargetPackage ?? string.Empty;
        SceneName = package.SceneName ?? string.Empty;
        GpuCounterDetailsText = GpuDiagnostics.EmptyGpuCounterDetailsText;
        IsOfflineSession = true;
        UpdateApplicationViewModel(package);
        UpdateButtons();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChartLoadingOverlayVisible)));
    }

    /// <summary>
    /// Writes the field directly, so every call raises the dependent names even when the value is
    /// unchanged. Ending a start resets the status message to the default localized text and clears
    /// its detail.
    /// </summary>
    public void SetStartInFlight(bool isStartInFlight)
    {
        this.isStartInFlight = isStartInFlight;
        if (!isStartInFlight)
        {
            SamplingStartStatusMessage = Localizer.Service.Get(446058416);
            SamplingStartStatusDetail = string.Empty;
        }
        UpdateButtons();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChartLoadingOverlayVisible)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPackageSelectionLoading)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPackageSelectionEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDeviceSelectionEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsScreenshotEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRecordingButtonVisible)));
    }

    public void SetSamplingStartStatus(string message)
    {
        SetSamplingStartStatus(message, string.Empty);
    }

    /// <summary>
    /// A blank message falls back to the default localized text, and a null detail becomes empty.
    /// </summary>
    public void SetSamplingStartStatus(string message, string detail)
    {
        SamplingStartStatusMessage = string.IsNullOrWhiteSpace(message) ? Localizer.Service.Get(446058416) : message;
        SamplingStartStatusDetail = detail ?? string.Empty;
    }

    /// <summary>
    /// Like SetStartInFlight, the value is not compared, so the notifications always fire.
    /// </summary>
    public void SetRefreshInFlight(bool isRefreshInFlight)
    {
        this.isRefreshInFlight = isRefreshInFlight;
        UpdateButtons();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDeviceRefreshInFlight)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDeviceSelectionEnabled)));
    }

    /// <summary>
    /// SetProperty raises IsPackageRefreshInFlight and returns false for an unchanged value. That
    /// skips the rest, so repeated calls cause no extra notifications.
    /// </summary>
    public void SetPackageRefreshInFlight(bool isPackageRefreshInFlight)
    {
        if (!SetProperty(ref this.isPackageRefreshInFlight, isPackageRefreshInFlight))
        {
            return;
        }

        UpdateButtons();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPackageSelectionLoading)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPackageSelectionEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDeviceSelectionEnabled)));
    }

    /// <summary>
    /// The entitlement setter acts only on a change, while the raises and UpdateButtons here run on
    /// every call. A null message becomes empty.
    /// </summary>
    public void SetSamplingEntitlement(bool isAvailable, string message)
    {
        HasSamplingEntitlement = isAvailable;
        SamplingEntitlementMessage = message ?? string.Empty;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDeviceSelectionEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPackageSelectionEnabled)));
        UpdateButtons();
    }

    /// <summary>
    /// Among the computed properties, only IsPackageSelectionLoading depends on this flag, so
    /// package selection stays enabled while a presentation loads.
    /// </summary>
    public void SetSelectedPackagePresentationInFlight(bool isSelectedPackagePresentationInFlight)
    {
        if (!SetProperty(ref this.isSelectedPackagePresentationInFlight, isSelectedPackagePresentationInFlight))
        {
            return;
        }

        UpdateButtons();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPackageSelectionLoading)));
    }

    /// <summary>
    /// Starts a range at startSeconds and appends a Start marker. Earlier markers stay, so several
    /// recording segments remain visible on the charts until ClearRecording. The end is reset to
    /// null, which keeps HasRecordingRange false until EndRecording.
    /// </summary>
    public void BeginRecording(double startSeconds)
    {
        isRecording = true;
        recordingStartSeconds = startSeconds;
        recordingEndSeconds = null;
        recordingMarkers.Add(new MetricChartViewModel.RecordingMarker(startSeconds, MetricChartViewModel.RecordingMarkerKind.Start));
        UpdateRecordingOverlays();
        NotifyRecordingStateChanged();
    }

    /// <summary>
    /// Ignored when no start is known, for example after ClearRecording or before any
    /// BeginRecording. Otherwise the End marker joins the shared list and every chart is handed the
    /// list again.
    /// </summary>
    public void EndRecording(double endSeconds)
    {
        if (!recordingStartSeconds.HasValue)
        {
            return;
        }

        isRecording = false;
        recordingEndSeconds = endSeconds;
        recordingMarkers.Add(new MetricChartViewModel.RecordingMarker(endSeconds, MetricChartViewModel.RecordingMarkerKind.End));
        UpdateRecordingOverlays();
        NotifyRecordingStateChanged();
    }

    /// <summary>
    /// Resets the range and markers and pushes the empty list to all charts. LoadOfflinePackage
    /// calls it so markers from a live run do not carry over.
    /// </summary>
    public void ClearRecording()
    {
        isRecording = false;
        recordingStartSeconds = null;
        recordingEndSeconds = null;
        recordingMarkers.Clear();
        UpdateRecordingOverlays();
        NotifyRecordingStateChanged();
    }

    /// <summary>
    /// Readies the charts for an iOS start. The catalog is rebuilt with the Apple entries, and the
    /// projection is replaced by an empty timeline, which removes old points and screenshot frames.
    /// Only then is the pending flag set, so the overlay stays up until
    /// CompleteIosSamplingHandshake. RefreshFrom calls that method once the session is idle, failed
    /// or inactive.
    /// </summary>
    public void PrepareForIosSamplingHandshake()
    {
        ApplyChartVisibilityOptions(BuildChartVisibilityCatalog(MetricChartSections, DevicePlatform.Apple));
        ReplaceTimelineProjection(SessionTimeline.Empty);
        isIosSamplingHandshakePending = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChartLoadingOverlayVisible)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsScreenshotEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRecordingButtonVisible)));
    }

    /// <summary>
    /// Returns at once when no handshake is pending, so repeated calls raise nothing.
    /// </summary>
    public void CompleteIosSamplingHandshake()
    {
        if (!isIosSamplingHandshakePending)
        {
            return;
        }

        isIosSamplingHandshakePending = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChartLoadingOverlayVisible)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsScreenshotEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRecordingButtonVisible)));
    }

    /// <summary>
    /// Builds Android options from raw serials, choosing the wireless or USB kind by
    /// AdbDeviceParser.IsWirelessAdbSerial and offering no wireless candidates. The selection is
    /// kept when an option still has DeviceSerial. Otherwise the first option is picked, or none
    /// when selectFirstWhenBlank is false. An empty list clears the selection, which also empties
    /// DeviceSerial.
    /// </summary>
    public void SetDevices(IReadOnlyList<string> deviceSerials, bool selectFirstWhenBlank = true)
    {
        ArgumentNullException.ThrowIfNull(deviceSerials);
        var options = deviceSerials
            .Select(serial => new DeviceOption(
                serial,
                serial,
                DevicePlatform.Android,
                AdbDeviceParser.IsWirelessAdbSerial(serial)
                    ? ConnectedDeviceConnectionKind.Wireless
                    : ConnectedDeviceConnectionKind.Usb,
                false))
            .ToArray();
        Devices = options;

        if (deviceSerials.Count == 0)
        {
            SelectedDevice = null;
            return;
        }

        var selected = options.FirstOrDefault(IsSelectedDevice);
        if (selected is not null)
        {
            SelectedDevice = selected;
            return;
        }

        SelectedDevice = selectFirstWhenBlank ? options[0] : null;
    }

    /// <summary>
    /// Same reselection rules, for full device records. BuildDeviceOptions adds each USB option
    /// before its wireless candidate and both share a serial, so the reselected option is the USB
    /// one.
    /// </summary>
    public void SetDevices(IReadOnlyList<ConnectedDevice> devices, bool selectFirstWhenBlank = true)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var options = BuildDeviceOptions(devices);
        Devices = options;

        if (devices.Count == 0)
        {
            SelectedDevice = null;
            return;
        }

        var selected = options.FirstOrDefault(IsSelectedDevice);
        if (selected is not null)
        {
            SelectedDevice = selected;
            return;
        }

        SelectedDevice = selectFirstWhenBlank ? options[0] : null;
    }

    /// <summary>
    /// Refreshes devices while keeping the USB options already listed. Existing options that are
    /// neither wireless nor candidates become USB ConnectedDevice values placed before the
    /// refreshed devices. Grouping by a key formatted from connection kind and serial keeps the
    /// first of each group, so an existing entry wins over a refreshed one of the same kind and
    /// serial. Example: existing USB A plus refreshed USB A and wireless B yields the existing USB
    /// A and wireless B.
    /// </summary>
    public void MergeDevicesPreservingExistingUsbOptions(
        IReadOnlyList<ConnectedDevice> refreshedDevices,
        bool selectFirstWhenBlank = true)
    {
        ArgumentNullException.ThrowIfNull(refreshedDevices);

        var mergedDevices = Devices
            .Where(device => !device.IsWireless && !device.IsWirelessCandidate)
            .Select(device => new ConnectedDevice(
                device.Serial,
                device.DisplayName,
                ConnectedDeviceConnectionKind.Usb))
            .Concat(refreshedDevices)
            .GroupBy(device => string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1392159952),
                device.LegacyConnectionKind,
                device.Serial),
                StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();

        SetDevices(mergedDevices, selectFirstWhenBlank);
    }

    /// <summary>
    /// Rebuilds the package list with foreground packages first, then running ones, then by ordinal
    /// name; for example, a running b.app comes before an idle a.app. Details already gathered for
    /// a package with the same name are carried over. DiscoverSubProcesses restores the earlier
    /// process choice when it still exists.
    /// </summary>
    public void SetPackages(IReadOnlyList<InstalledPackage> packages, bool selectFirstWhenBlank = true)
    {
        ArgumentNullException.ThrowIfNull(packages);
        var previousProcessName = TargetProcessName;
        // ToDictionary throws on a repeated key, so PackageOptions must hold each package name
        // only once.
        var existingByPackage = PackageOptions.ToDictionary(option => option.PackageName, StringComparer.Ordinal);
        var options = packages
            .OrderByDescending(packageInfo => packageInfo.IsForeground)
            .ThenByDescending(packageInfo => packageInfo.IsRunning)
            .ThenBy(packageInfo => packageInfo.PackageName, StringComparer.Ordinal)
            .Select(PackageOption.Create)
            .ToArray();

        foreach (var option in options)
        {
            if (!existingByPackage.TryGetValue(option.PackageName, out var existing))
            {
                continue;
            }

            // The list is rebuilt on each refresh, so preserve already-enriched package details.
            if (existing.HasPresentationResolved)
            {
                option.ApplyPresentation(existing.DisplayName, existing.IconImage, existing.IconPngBytes, existing.Version);
            }

            // Runs even when the earlier presentation was unresolved. Non-blank earlier version
            // values replace those from the fresh package, and the declared sub-process names are
            // unioned.
            option.ApplyVersionMetadata(existing.Version, existing.VersionCode);
            option.MergeDeclaredSubProcesses(existing.DeclaredSubProcessNames);
        }

        PackageOptions = options;
        DiscoverSubProcesses(previousProcessName, selectFirstWhenBlank);
    }

    /// <summary>
    /// Takes prepared options as given, with no ordering and no carry-over of earlier details.
    /// </summary>
    public void SetPackageOptions(IReadOnlyList<PackageOption> packageOptions, bool selectFirstWhenBlank = true)
    {
        ArgumentNullException.ThrowIfNull(packageOptions);
        var previousProcessName = TargetProcessName;
        PackageOptions = packageOptions;
        DiscoverSubProcesses(previousProcessName, selectFirstWhenBlank);
    }

    /// <summary>
    /// Selects a running child process of a package. The name must start with the package name plus
    /// the same suffix MergeSubProcesses uses, and the Pid must be positive, since declared-only
    /// entries carry Pid -1. The option field is set through SetProperty rather than the
    /// SelectedPackageOption setter, which would clear the process. TargetPackage is set before the
    /// process because its setter clears the process when the package changes.
    /// </summary>
    public void SelectSubProcess(PackageOption package, InstalledProcess process)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(process);
        if (!process.ProcessName.StartsWith(package.PackageName + ClientInvariantResourceRuntime.Get(1682573384), StringComparison.Ordinal))
        {
            throw new ArgumentException(ClientInvariantResourceRuntime.Get(1339504183), nameof(process));
        }
        if (process.Pid <= 0)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1466319911));
        }

        _ = SetProperty(ref selectedPackageOption, package, nameof(SelectedPackageOption));
        TargetPackage = package.PackageName;
        SelectedProcessOption = process;
        TargetProcessName = process.ProcessName;
    }

    /// <summary>
    /// Process, option and package target are cleared in that order. The SelectedPackageOption
    /// change is raised by hand because the field is written directly.
    /// </summary>
    public void ClearPackageSelection()
    {
        ClearProcessSelection();
        selectedPackageOption = null;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedPackageOption)));
        TargetPackage = string.Empty;
    }

    /// <summary>
    /// Realigns the selection after the package list changes. A blank TargetPackage takes the first
    /// option's name when allowed, and the option is then looked up by ordinal name. The earlier
    /// process is kept only if the chosen package still lists a sub-process with that exact name,
    /// which may be a declared entry with Pid -1. A null previous name never matches, so no process
    /// is selected.
    /// </summary>
    private void DiscoverSubProcesses(string? previousProcessName, bool selectFirstWhenBlank)
    {
        if (selectFirstWhenBlank && string.IsNullOrWhiteSpace(TargetPackage))
        {
            TargetPackage = PackageOptions.FirstOrDefault()?.PackageName ?? string.Empty;
        }

        var selectedPackage = PackageOptions.FirstOrDefault(packageOption => string.Equals(packageOption.PackageName, TargetPackage, StringComparison.Ordinal));
        _ = SetProperty(ref selectedPackageOption, selectedPackage, nameof(SelectedPackageOption));
        var selectedProcess = selectedPackage?.SubProcesses.FirstOrDefault(process => string.Equals(process.ProcessName, previousProcessName, StringComparison.Ordinal));
        SelectedProcessOption = selectedProcess;
        TargetProcessName = selectedProcess?.ProcessName;
    }

    private void ClearProcessSelection()
    {
        SelectedProcessOption = null;
        TargetProcessName = null;
    }

    /// <summary>
    /// Trims the name; null becomes empty, which makes HasSceneName false.
    /// </summary>
    public void SetSceneName(string? value)
    {
        SceneName = value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Takes new device details. Groups come from the provider, or from BuildGpuMilestoneGroups
    /// when the provider has none. If groups exist but some group has no chart yet, the projection
    /// is replaced by an empty timeline so BuildSections runs with the new groups. That path
    /// already refreshes the catalog, hence the early return. Otherwise only the catalog and chart
    /// visibility are updated.
    /// </summary>
    public void SetConnectedDeviceDetails(ConnectedDeviceDetails? deviceDetails)
    {
        connectedDeviceDetails = deviceDetails;
        gpuSemanticGroups = semanticMetricProvider.GetMetricGroups(deviceDetails);
        if (gpuSemanticGroups.Count == 0)
        {
            gpuSemanticGroups = BuildGpuMilestoneGroups(deviceDetails);
        }
        DeviceInfoRows = BuildDeviceInfoRows(deviceDetails, capability: null);

        if (gpuSemanticGroups.Count > 0 && !HasSynchronizedSemanticChartCatalog())
        {
            ReplaceTimelineProjection(SessionTimeline.Empty);
            return;
        }

        ApplyChartVisibilityOptions(BuildChartVisibilityCatalog(MetricChartSections, GetCurrentTimelinePlatform(), gpuSemanticCatalog: null, additionalSemanticGroups: gpuSemanticGroups));
        UpdateChartVisibilityOptions();
    }

    public ConnectedDeviceDetails? ConnectedDeviceDetails => connectedDeviceDetails;

    /// <summary>
    /// Builds picker options. USB devices sharing a display name get a label formatted with name
    /// and serial. Each USB device also gets a wireless-candidate option with the same serial and
    /// label, unless a wireless device with that display name is listed. Example: USB X and Y both
    /// named P, with no wireless device, give X-USB, X-candidate, Y-USB and Y-candidate, each
    /// labelled with its serial; a wireless P in the list suppresses both candidates.
    /// </summary>
    private static IReadOnlyList<DeviceOption> BuildDeviceOptions(IReadOnlyList<ConnectedDevice> devices)
    {
        var duplicateUsbLabels = devices
            .Where(device => device.LegacyConnectionKind == ConnectedDeviceConnectionKind.Usb)
            .GroupBy(device => device.DisplayName, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        var duplicateWirelessLabels = devices
            .Where(device => device.LegacyConnectionKind == ConnectedDeviceConnectionKind.Wireless)
            .Select(device => device.DisplayName)
            .ToHashSet(StringComparer.Ordinal);
        var options = new List<DeviceOption>();
        foreach (var device in devices)
        {
            var displayName = duplicateUsbLabels.Contains(device.DisplayName)
                ? string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(426949055), device.DisplayName, device.Serial)
                : device.DisplayName;

            options.Add(new DeviceOption(
                device.Serial,
                displayName,
                device.Platform,
                device.LegacyConnectionKind,
                false));

            if (device.LegacyConnectionKind == ConnectedDeviceConnectionKind.Usb &&
                !duplicateWirelessLabels.Contains(device.DisplayName))
            {
                options.Add(new DeviceOption(
                    device.Serial,
                    displayName,
                    device.Platform,
                    ConnectedDeviceConnectionKind.Wireless,
                    true));
            }
        }

        return options.ToArray();
    }

    /// <summary>
    /// Start needs entitlement, no start or package refresh running, and a live rather than offline
    /// view. Refresh also waits for a device refresh to finish. Stop ignores entitlement and needs
    /// an active live session. The computed properties are raised on every call because they read
    /// the same flags and sessionPhase.
    /// </summary>
    private void UpdateButtons()
    {
        IsStartEnabled = hasSamplingEntitlement && !isStartInFlight && !isPackageRefreshInFlight && !isOfflineSession;
        IsRefreshEnabled = hasSamplingEntitlement && !isStartInFlight && !isRefreshInFlight && !isPackageRefreshInFlight;
        IsStopEnabled = !isStartInFlight && hasActiveSession && !isOfflineSession;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDeviceSelectionEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPackageSelectionEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsScreenshotEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRecordingButtonVisible)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SessionStatusBackgroundBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SessionStatusForegroundBrush)));
    }

    /// <summary>
    /// Rows merge the connected details with the store's last capability. A true result from the
    /// incremental attempt means the existing charts stay as they are; otherwise the projection is
    /// updated in place or rebuilt.
    /// </summary>
    private void UpdateApplicationViewModel(SessionStore sessionStore, bool allowIncrementalUpdate = false)
    {
        DeviceInfoRows = BuildDeviceInfoRows(connectedDeviceDetails, sessionStore.LastCapability);

        var timeline = sessionStore.Timeline;
        var gpuSemanticCatalog = sessionStore.GpuSemanticCatalog;

        if (allowIncrementalUpdate && TryApplyIncrementalTimelineUpdate(timeline, gpuSemanticCatalog))
        {
            return;
        }

        ReplaceTimelineProjection(timeline, gpuSemanticCatalog);
    }

    /// <summary>
    /// Connected details are dropped so the device rows come only from the package capability, and
    /// GetCurrentTimelinePlatform no longer infers the platform from them.
    /// </summary>
    private void UpdateApplicationViewModel(SessionExportPackage package)
    {
        connectedDeviceDetails = null;
        DeviceInfoRows = BuildDeviceInfoRows(deviceDetails: null, package.Capability);
        ReplaceTimelineProjection(package.Timeline);
    }

    /// <summary>
    /// Projects a timeline into chart sections. The first chart holding a complete selection is
    /// captured before rebuilding so the range can be restored on new charts. When the new sections
    /// match the current ones in shape, the existing charts take over the new state and keep their
    /// bindings and handlers. Otherwise the old charts are unsubscribed and replaced. Both paths
    /// then sync screenshots, the visibility catalog, the cursor and IsSceneEnabled.
    /// </summary>
    private void ReplaceTimelineProjection(SessionTimeline timeline, IReadOnlyList<GpuSemanticCounter>? gpuSemanticCatalog = null)
    {
        isReplacingTimelineProjection = true;
        try
        {
            var currentSelection = MetricChartSections
                .SelectMany(section => section.Charts.Select(chart => new
                {
                    chart.SelectionStartSeconds,
                    chart.SelectionEndSeconds,
                    chart.IsSelectionSummaryVisible,
                }))
                .Where(entry => entry.SelectionStartSeconds.HasValue && entry.SelectionEndSeconds.HasValue)
                .Select(entry => new SelectionRange(
                    entry.SelectionStartSeconds!.Value,
                    entry.SelectionEndSeconds!.Value,
                    entry.IsSelectionSummaryVisible))
                .FirstOrDefault();

            // Sections are built from the current platform and gpuSemanticGroups, so they reflect
            // the device state at the time of the call.
            var preparedSections = MetricChartViewModel.BuildSections(timeline, GetCurrentTimelinePlatform(), gpuSemanticGroups);
            if (ApplyIncrementalMetricChartSections(preparedSections))
            {
                ApplyTimelineScreenshots(timeline);
                ApplyChartVisibilityOptions(BuildChartVisibilityCatalog(preparedSections, GetCurrentTimelinePlatform(), gpuSemanticCatalog, gpuSemanticGroups));
                UpdateChartVisibilityOptions();
                UpdateSessionTimelineCursor(timeline);
                NotifyChartSeriesChanged();
                return;
            }

            // Handlers come off before Clear so discarded charts stop feeding selection and range
            // sync.
            foreach (var chart in MetricChartSections.SelectMany(section => section.Charts))
            {
                chart.PropertyChanged -= OnMetricChartPropertyChanged;
            }

            MetricChartSections.Clear();
            foreach (var section in preparedSections)
            {
                foreach (var chart in section.Charts)
                {
                    chart.PropertyChanged += OnMetricChartPropertyChanged;
                    chart.SetRecordingMarkers(recordingMarkers);
                    // Restores the captured range and summary flag on each new chart, so a rebuild
                    // keeps the user's selection.
                    if (currentSelection is not null)
                    {
                        chart.SetSelection(
                            currentSelection.StartSeconds,
                            currentSelection.EndSeconds);
                        chart.IsSelectionSummaryVisible = currentSelection.IsSummaryVisible;
                    }
                }

                MetricChartSections.Add(section);
            }

            ApplyTimelineScreenshots(timeline);
            ApplyChartVisibilityOptions(BuildChartVisibilityCatalog(preparedSections, GetCurrentTimelinePlatform(), gpuSemanticCatalog, gpuSemanticGroups));
            UpdateChartVisibilityOptions();
            UpdateSessionTimelineCursor(timeline);
            NotifyChartSeriesChanged();
        }
        finally
        {
            // Reset in finally so an exception during rebuilding does not leave range mirroring
            // switched off.
            isReplacingTimelineProjection = false;
        }
    }

    /// <summary>
    /// Decides whether the full projection can be skipped. An empty timeline counts as handled: the
    /// charts stay, screenshots are synced, and the catalog is rebuilt from no sections, so options
    /// that came only from charts drop out. With no sections yet, or with a timeline that grew, it
    /// returns false so the caller rebuilds. Otherwise only the screenshots change.
    /// </summary>
    private bool TryApplyIncrementalTimelineUpdate(
        SessionTimeline timeline,
        IReadOnlyList<GpuSemanticCounter>? gpuSemanticCatalog = null)
    {
        if (timeline.Samples.Count == 0)
        {
            ApplyTimelineScreenshots(timeline);
            ApplyChartVisibilityOptions(BuildChartVisibilityCatalog(Array.Empty<MetricChartSectionViewModel>(), GetCurrentTimelinePlatform(), gpuSemanticCatalog, gpuSemanticGroups));
            UpdateChartVisibilityOptions();
            NotifyChartSeriesChanged();
            return true;
        }

        if (MetricChartSections.Count == 0 || HasTimelineGrown(timeline))
        {
            return false;
        }

        ApplyTimelineScreenshots(timeline);
        return true;
    }

    /// <summary>
    /// Updates charts in place when the shapes match. The first pass checks section count, titles,
    /// chart counts and IsCompatibleWith for every pair before anything is touched, so a mismatch
    /// leaves all charts unchanged. Only then does the second pass copy state and markers. Example:
    /// an added section makes the counts differ and forces the caller's full rebuild.
    /// </summary>
    private bool ApplyIncrementalMetricChartSections(IReadOnlyList<MetricChartSectionViewModel> preparedSections)
    {
        if (MetricChartSections.Count != preparedSections.Count)
        {
            return false;
        }

        for (var sectionIndex = 0; sectionIndex < preparedSections.Count; sectionIndex++)
        {
            var existingSection = MetricChartSections[sectionIndex];
            var preparedSection = preparedSections[sectionIndex];
            if (!string.Equals(existingSection.Title, preparedSection.Title, StringComparison.Ordinal) ||
                existingSection.Charts.Count != preparedSection.Charts.Count)
            {
                return false;
            }

            for (var chartIndex = 0; chartIndex < preparedSection.Charts.Count; chartIndex++)
            {
                if (!existingSection.Charts[chartIndex].IsCompatibleWith(preparedSection.Charts[chartIndex]))
                {
                    return false;
                }
            }
        }

        for (var sectionIndex = 0; sectionIndex < preparedSections.Count; sectionIndex++)
        {
            var existingSection = MetricChartSections[sectionIndex];
            var preparedSection = preparedSections[sectionIndex];
            for (var chartIndex = 0; chartIndex < preparedSection.Charts.Count; chartIndex++)
            {
                existingSection.Charts[chartIndex].CopyStateFrom(preparedSection.Charts[chartIndex]);
                existingSection.Charts[chartIndex].SetRecordingMarkers(recordingMarkers);
            }
        }

        return true;
    }

    /// <summary>
    /// Any difference counts as growth, including fewer samples or a replaced last sample. The last
    /// sample is compared by Unix timestamp and by relative time rounded to milliseconds; for
    /// example, 12.3456 s becomes 12346.
    /// </summary>
    private bool HasTimelineGrown(SessionTimeline timeline)
    {
        var samples = timeline.Samples;
        if (samples.Count != observedTimelineCount)
        {
            return true;
        }

        if (samples.Count == 0)
        {
            return false;
        }

        var latestSample = samples[^1];
        var latestRelativeMilliseconds = (long)Math.Round(latestSample.RelativeSeconds * 1000.0);
        return latestSample.TimestampUnixMs != observedTimelineLastTimestampUnixMs ||
               latestRelativeMilliseconds != observedTimelineLastRelativeMilliseconds;
    }

    /// <summary>
    /// Records what the last full projection saw. Only ReplaceTimelineProjection updates it, so the
    /// incremental path keeps comparing against the last projected timeline.
    /// </summary>
    private void UpdateSessionTimelineCursor(SessionTimeline timeline)
    {
        var samples = timeline.Samples;
        observedTimelineCount = samples.Count;
        if (samples.Count == 0)
        {
            observedTimelineLastTimestampUnixMs = -1;
            observedTimelineLastRelativeMilliseconds = -1;
            return;
        }

        var latestSample = samples[^1];
        observedTimelineLastTimestampUnixMs = latestSample.TimestampUnixMs;
        observedTimelineLastRelativeMilliseconds = (long)Math.Round(latestSample.RelativeSeconds * 1000.0);
    }

    /// <summary>
    /// Synchronizes screenshot presentation with the session timeline.
    /// </summary>
    private void ApplyTimelineScreenshots(SessionTimeline timeline)
    {
        var screenshots = timeline.Screenshots;
        var previousSelection = selectedScreenshotFrame;

        // First fill. With nothing selected, the newest frame is selected and brought into view;
        // otherwise the earlier selection is matched into the new frames.
        if (screenshotFrames.Count == 0)
        {
            foreach (var frame in screenshots.Select(static frame => new ScreenshotFrameViewModel(frame)))
            {
                screenshotFrames.Add(frame);
            }

            if (previousSelection is null && screenshotFrames.Count > 0)
            {
                var latestFrame = screenshotFrames[^1];
                SelectScreenshotFrame(latestFrame);
            }
            else
            {
                SynchronizeScreenshotSelection(previousSelection, updateBringIntoView: true);
            }

            return;
        }

        // Fast path judged only by equal counts and a matching last frame; earlier frames are not
        // rechecked.
        if (screenshots.Count == screenshotFrames.Count && screenshots.Count > 0 &&
            screenshotFrames[^1].MatchesFrame(screenshots[^1]))
        {
            return;
        }

        // Append when the timeline only added frames. The selection follows the newest frame,
        // brought into view, only if nothing was selected or the user was on the latest one.
        // Example: 3 frames shown with frame 3 selected, and 5 in a timeline whose first 3 match,
        // so frames 4 and 5 are added and 5 is selected. With frame 1 selected, the selection
        // stays on 1.
        if (screenshots.Count > screenshotFrames.Count && ExistingScreenshotPrefixMatches(screenshots, screenshotFrames.Count))
        {
            var shouldSelectLatest = previousSelection is null || ReferenceEquals(previousSelection, screenshotFrames[^1]);
            for (var index = screenshotFrames.Count; index < screenshots.Count; index++)
            {
                screenshotFrames.Add(new ScreenshotFrameViewModel(screenshots[index]));
            }

            if (shouldSelectLatest && screenshotFrames.Count > 0)
            {
                SelectScreenshotFrame(screenshotFrames[^1]);
            }

            return;
        }

        // Any other difference, such as fewer or changed frames, rebuilds the list and matches the
        // old selection into it.
        screenshotFrames.Clear();
        foreach (var frame in screenshots.Select(static frame => new ScreenshotFrameViewModel(frame)))
        {
            screenshotFrames.Add(frame);
        }

        SynchronizeScreenshotSelection(previousSelection, updateBringIntoView: true);
    }

    /// <summary>
    /// Returns whether an already-rendered collection still represents the first N timeline frames.
    /// </summary>
    private bool ExistingScreenshotPrefixMatches(IReadOnlyList<SessionScreenshotFrame> screenshots, int existingCount)
    {
        // A rendered list longer than the timeline cannot be its prefix.
        if (existingCount > screenshots.Count)
        {
            return false;
        }

        for (var index = 0; index < existingCount; index++)
        {
            if (!screenshotFrames[index].MatchesFrame(screenshots[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts a frame from outside the collection by mapping it to an equal frame with
    /// MatchesViewModel; with no match, the selection becomes null. The bring-into-view request is
    /// raised only for a non-null frame and stays set until ClearScreenshotBringIntoViewRequest.
    /// </summary>
    public void SelectScreenshotFrame(ScreenshotFrameViewModel? frame, bool bringIntoView = true)
    {
        if (frame is not null && !ScreenshotFrames.Contains(frame))
        {
            var requestedFrame = frame;
            frame = ScreenshotFrames.FirstOrDefault(existing => existing.MatchesViewModel(requestedFrame));
        }

        SelectedScreenshotFrame = frame;
        if (bringIntoView && frame is not null)
        {
            ScreenshotFrameToBringIntoView = frame;
        }
    }

    public void ClearScreenshotBringIntoViewRequest()
    {
        ScreenshotFrameToBringIntoView = null;
    }

    private void SynchronizeScreenshotSelection(ScreenshotFrameViewModel? previousSelection, bool updateBringIntoView)
    {
        var synchronizedSelection = previousSelection is null
            ? null
            : ScreenshotFrames.FirstOrDefault(frame => frame.MatchesViewModel(previousSelection));
        // updateBringIntoView only enables the newest-frame fallback. The final call passes
        // bringIntoView false, so no scroll request is raised here.
        if (synchronizedSelection is null && updateBringIntoView && ScreenshotFrames.Count > 0)
        {
            synchronizedSelection = ScreenshotFrames[^1];
        }

        // Preserve the selected frame when still available; otherwise fall back to the newest one.
        SelectScreenshotFrame(synchronizedSelection, bringIntoView: false);
    }

    /// <summary>
    /// Routes chart changes. Selection bounds that change during a drag are mirrored to the other
    /// charts as drafts; a finished selection is applied to all charts, and a cleared one clears
    /// all. Visible-range changes are mirrored unless a rebuild or a range sync is running. The end
    /// of a drag applies the final range, and a MaximumY change refreshes IsSceneEnabled.
    /// </summary>
    private void OnMetricChartPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (sender is not MetricChartViewModel changedChart)
        {
            return;
        }

        if (!isSynchronizingChartSelection && eventArgs.PropertyName is nameof(MetricChartViewModel.SelectionStartSeconds) or nameof(MetricChartViewModel.SelectionEndSeconds))
        {
            if (changedChart.IsSelectionInProgress)
            {
                SynchronizeChartSelection(
                    changedChart.SelectionStartSeconds,
                    changedChart.SelectionEndSeconds,
                    changedChart);
            }
            else if (changedChart.SelectionStartSeconds.HasValue && changedChart.SelectionEndSeconds.HasValue)
            {
                ApplyChartSelectionRange(
                    changedChart.SelectionStartSeconds,
                    changedChart.SelectionEndSeconds,
                    changedChart);
            }
            else
            {
                ApplyChartSelectionRange(null, null, changedChart);
            }

            return;
        }

        if (!isReplacingTimelineProjection && !isSynchronizingChartTimeRange && eventArgs.PropertyName is nameof(MetricChartViewModel.VisibleStartSeconds) or nameof(MetricChartViewModel.VisibleEndSeconds))
        {
            SynchronizeChartTimeRange(changedChart.VisibleStartSeconds, changedChart.VisibleEndSeconds, changedChart);
            return;
        }

        if (!isSynchronizingChartSelection && eventArgs.PropertyName == nameof(MetricChartViewModel.IsSelectionInProgress) && !changedChart.IsSelectionInProgress)
        {
            ApplyChartSelectionRange(
                changedChart.SelectionStartSeconds,
                changedChart.SelectionEndSeconds,
                changedChart);
        }
        else if (eventArgs.PropertyName == nameof(MetricChartViewModel.MaximumY))
        {
            NotifyChartSeriesChanged();
        }
    }

    /// <summary>
    /// Mirrors an in-progress drag selection onto every other chart.
    /// </summary>
    private void SynchronizeChartSelection(
        double? selectionStartSeconds,
        double? selectionEndSeconds,
        MetricChartViewModel changedChart)
    {
        // The guard stops draft changes raised by the other charts from being treated as new
        // selections. finally resets it even if a chart throws.
        isSynchronizingChartSelection = true;
        try
        {
            foreach (var chart in MetricChartSections.SelectMany(section => section.Charts))
            {
                if (!ReferenceEquals(chart, changedChart))
                {
                    chart.SetSelectionDraft(selectionStartSeconds, selectionEndSeconds, true);
                }
            }
        }
        finally
        {
            isSynchronizingChartSelection = false;
        }
    }

    /// <summary>
    /// Applies a completed selection to every chart and shows the summary on the changed one.
    /// </summary>
    private void ApplyChartSelectionRange(
        double? selectionStartSeconds,
        double? selectionEndSeconds,
        MetricChartViewModel changedChart)
    {
        isSynchronizingChartSelection = true;
        try
        {
            foreach (var chart in MetricChartSections.SelectMany(section => section.Charts))
            {
                if (ReferenceEquals(chart, changedChart))
                {
                    // The originating chart keeps its own range and shows its summary only when
                    // both bounds exist.
                    chart.IsSelectionSummaryVisible =
                        selectionStartSeconds.HasValue && selectionEndSeconds.HasValue;
                    continue;
                }

                if (selectionStartSeconds.HasValue && selectionEndSeconds.HasValue)
                {
                    chart.SetSelection(selectionStartSeconds, selectionEndSeconds);
                }
                else
                {
                    chart.ClearSelection();
                }
            }
        }
        finally
        {
            isSynchronizingChartSelection = false;
        }

        // Runs after the guard is cleared. Only a zero-width selection, such as a single click,
        // moves the screenshot selection.
        SynchronizeScreenshotSelection(selectionStartSeconds, selectionEndSeconds);
    }

    /// <summary>
    /// Mirrors a visible-range change to the other charts. The guard stops their own visible-range
    /// events from starting another sync.
    /// </summary>
    private void SynchronizeChartTimeRange(double visibleStartSeconds, double visibleEndSeconds, MetricChartViewModel changedChart)
    {
        isSynchronizingChartTimeRange = true;
        try
        {
            foreach (var chart in MetricChartSections.SelectMany(section => section.Charts))
            {
                if (!ReferenceEquals(chart, changedChart))
                {
                    chart.SetVisibleTimeRange(visibleStartSeconds, visibleEndSeconds, false);
                }
            }
        }
        finally
        {
            isSynchronizingChartTimeRange = false;
        }
    }

    /// <summary>
    /// Applies the stored checked state to each chart, or the built-in default when its key has
    /// none. GetSectionTitle searches all sections for each chart, so the cost grows with sections
    /// times charts.
    /// </summary>
    private void UpdateChartVisibilityOptions()
    {
        foreach (var chart in MetricChartSections.SelectMany(section => section.Charts))
        {
            var key = new ChartKey(GetSectionTitle(chart), chart.Title);
            chart.IsVisible = chartVisibilityByKey.TryGetValue(key, out var visible)
                ? visible
                : IsBuiltInChartVisibleByDefault(key);
        }
    }

    /// <summary>
    /// Reconciles the options with a catalog. Keys missing from the catalog lose both their option
    /// and their stored state. Keys that already have an option are left untouched, so options
    /// appear in the order they were first added. New keys reuse any stored state or else the
    /// catalog default. Example: a chart that leaves the catalog while unchecked and later returns
    /// comes back with its default flag.
    /// </summary>
    private void ApplyChartVisibilityOptions(IReadOnlyList<ChartCatalogEntry> descriptors)
    {
        var catalogKeys = descriptors
            .Select(entry => new ChartKey(entry.SectionTitle, entry.ChartTitle))
            .ToHashSet();

        foreach (var staleKey in chartVisibilityOptionsByKey.Keys.Where(key => !catalogKeys.Contains(key)).ToArray())
        {
            if (chartVisibilityOptionsByKey.Remove(staleKey, out var staleOption))
            {
                _ = ChartVisibilityOptions.Remove(staleOption);
            }

            _ = chartVisibilityByKey.Remove(staleKey);
        }

        foreach (var descriptor in descriptors)
        {
            var key = new ChartKey(descriptor.SectionTitle, descriptor.ChartTitle);
            if (chartVisibilityOptionsByKey.ContainsKey(key))
            {
                continue;
            }

            var isVisible = chartVisibilityByKey.TryGetValue(key, out var storedVisible)
                ? storedVisible
                : descriptor.IsVisibleByDefault;
            chartVisibilityByKey[key] = isVisible;

            // The callback captures key, so each option writes back to its own chart key.
            var option = new ChartVisibilityOptionViewModel(
                BuildChartVisibilityDisplayName(descriptor),
                isVisible,
                isChecked => SetChartVisibility(key, isChecked));
            chartVisibilityOptionsByKey[key] = option;
            ChartVisibilityOptions.Add(option);
        }
    }

    /// <summary>
    /// Stores the choice and applies it to every chart with the same section and chart titles, then
    /// updates the option's checked state to match.
    /// </summary>
    private void SetChartVisibility(ChartKey key, bool isChecked)
    {
        chartVisibilityByKey[key] = isChecked;
        foreach (var section in MetricChartSections)
        {
            if (!string.Equals(section.Title, key.SectionTitle, StringComparison.Ordinal))
            {
                continue;
            }

            foreach (var chart in section.Charts.Where(chart => string.Equals(chart.Title, key.ChartTitle, StringComparison.Ordinal)))
            {
                chart.IsVisible = isChecked;
            }
        }

        if (chartVisibilityOptionsByKey.TryGetValue(key, out var option))
        {
            option.UpdateCheckedState(isChecked);
        }
    }

    /// <summary>
    /// Empty when the chart belongs to no section, so such a chart is keyed under an empty section
    /// title.
    /// </summary>
    private string GetSectionTitle(MetricChartViewModel chart)
    {
        var chartRef = chart;
        return MetricChartSections.FirstOrDefault(section => section.Charts.Contains(chartRef))?.Title ?? string.Empty;
    }

    /// <summary>
    /// Builds the catalog in a fixed order: base entries, Apple entries for Apple, charts from the
    /// given sections, groups from the GPU counter catalog, then the extra semantic groups. The key
    /// set keeps only the first entry per section and chart title, so an earlier entry's default
    /// flag wins. Example: a section chart sharing its key with a base entry adds nothing.
    /// </summary>
    private static IReadOnlyList<ChartCatalogEntry> BuildChartVisibilityCatalog(
        IEnumerable<MetricChartSectionViewModel> sections,
        DevicePlatform platform = DevicePlatform.Android,
        IReadOnlyList<GpuSemanticCounter>? gpuSemanticCatalog = null,
        IReadOnlyList<SemanticMetricGroup>? additionalSemanticGroups = null)
    {
        var descriptors = new List<ChartCatalogEntry>(CpuMemoryChartDescriptors);
        var existing = CpuMemoryChartDescriptors
            .Select(entry => new ChartKey(entry.SectionTitle, entry.ChartTitle))
            .ToHashSet();
        if (platform == DevicePlatform.Apple)
        {
            foreach (var descriptor in IosCpuMemoryChartDescriptors)
            {
                if (existing.Add(new ChartKey(descriptor.SectionTitle, descriptor.ChartTitle)))
                {
                    descriptors.Add(descriptor);
                }
            }
        }

        foreach (var descriptor in sections.SelectMany(section => section.Charts.Select(chart => new ChartCatalogEntry(
                     section.Title,
                     chart.Title,
                     IsBuiltInChartVisibleByDefault(new ChartKey(section.Title, chart.Title))))))
        {
            var key = new ChartKey(descriptor.SectionTitle, descriptor.ChartTitle);
            if (existing.Add(key))
            {
                descriptors.Add(descriptor);
            }
        }

        foreach (var descriptor in CreateDynamicGpuChartDescriptors(gpuSemanticCatalog))
        {
            if (existing.Add(new ChartKey(descriptor.SectionTitle, descriptor.ChartTitle)))
            {
                descriptors.Add(descriptor);
            }
        }

        foreach (var descriptor in CreateSemanticGroupChartDescriptors(additionalSemanticGroups, gpuSemanticCatalog))
        {
            if (existing.Add(new ChartKey(descriptor.SectionTitle, descriptor.ChartTitle)))
            {
                descriptors.Add(descriptor);
            }
        }

        return descriptors.ToArray();
    }

    /// <summary>
    /// Lazy. Yields nothing for a null or empty catalog, otherwise one entry per group that
    /// SemanticCatalog.Default derives from the counters.
    /// </summary>
    private static IEnumerable<ChartCatalogEntry> CreateDynamicGpuChartDescriptors(
        IReadOnlyList<GpuSemanticCounter>? gpuSemanticCatalog)
    {
        if (gpuSemanticCatalog is null || gpuSemanticCatalog.Count == 0)
        {
            yield break;
        }

        foreach (var group in SemanticCatalog.Default.GetMetricGroups(gpuSemanticCatalog))
        {
            yield return new ChartCatalogEntry(group.Category, group.GroupName, IsBuiltInChartVisibleByDefault(new ChartKey(group.Category, group.GroupName)));
        }
    }

    /// <summary>
    /// Lazy. When a non-empty counter catalog is given, only groups with a matching counter remain.
    /// Groups are then deduplicated by their own equality and sorted by category, then name,
    /// ordinally.
    /// </summary>
    private static IEnumerable<ChartCatalogEntry> CreateSemanticGroupChartDescriptors(
        IReadOnlyList<SemanticMetricGroup>? groups,
        IReadOnlyList<GpuSemanticCounter>? gpuSemanticCatalog = null)
    {
        if (groups is null || groups.Count == 0)
        {
            yield break;
        }

        var scopedGroups = groups.Where(group =>
            gpuSemanticCatalog is null ||
            gpuSemanticCatalog.Count == 0 ||
            MetricChartViewModel.HasMatchingGpuCounter(group, gpuSemanticCatalog));

        foreach (var group in scopedGroups
                     .Distinct()
                     .OrderBy(group => group.Category, StringComparer.Ordinal)
                     .ThenBy(group => group.GroupName, StringComparer.Ordinal))
        {
            yield return new ChartCatalogEntry(group.Category, group.GroupName, IsBuiltInChartVisibleByDefault(new ChartKey(group.Category, group.GroupName)));
        }
    }

    /// <summary>
    /// Fallback groups for when the provider has none. Only a GpuInfo containing the marker text,
    /// compared ignoring case, yields one group per D3dKnownGroups entry under one shared category;
    /// anything else yields none.
    /// </summary>
    private static IReadOnlyList<SemanticMetricGroup> BuildGpuMilestoneGroups(ConnectedDeviceDetails? deviceDetails)
    {
        if (deviceDetails is null || string.IsNullOrWhiteSpace(deviceDetails.GpuInfo))
        {
            return Array.Empty<SemanticMetricGroup>();
        }

        if (deviceDetails.GpuInfo.Contains(ClientInvariantResourceRuntime.Get(1636975629), StringComparison.OrdinalIgnoreCase))
        {
            return D3dKnownGroups
                .Select(group => new SemanticMetricGroup(ClientTextResourceRuntime.GetSourceText(116907535), group))
                .ToArray();
        }

        return Array.Empty<SemanticMetricGroup>();
    }

    /// <summary>
    /// True when there are no groups, or when every group's category and name already exist as a
    /// section and chart title pair among the current charts.
    /// </summary>
    private bool HasSynchronizedSemanticChartCatalog()
    {
        if (gpuSemanticGroups.Count == 0)
        {
            return true;
        }

        var chartKeys = MetricChartSections
            .SelectMany(section => section.Charts.Select(chart => new ChartKey(section.Title, chart.Title)))
            .ToHashSet();
        return gpuSemanticGroups.All(group => chartKeys.Contains(new ChartKey(group.Category, group.GroupName)));
    }

    /// <summary>
    /// Default visibility. A base catalog entry decides first. In the
    /// StringTable.ResourceString280() section, only the StringTable.ResourceString243() chart is
    /// shown. In the StringTable.ResourceString281() section, the four listed charts are shown.
    /// Everything else starts hidden.
    /// </summary>
    private static bool IsBuiltInChartVisibleByDefault(ChartKey key)
    {
        var descriptor = CpuMemoryChartDescriptors.FirstOrDefault(entry =>
            string.Equals(entry.SectionTitle, key.SectionTitle, StringComparison.Ordinal) &&
            string.Equals(entry.ChartTitle, key.ChartTitle, StringComparison.Ordinal));
        if (descriptor is not null)
        {
            return descriptor.IsVisibleByDefault;
        }

        if (key.SectionTitle == StringTable.ResourceString280())
        {
            return key.ChartTitle == StringTable.ResourceString243();
        }

        if (key.SectionTitle == StringTable.ResourceString281())
        {
            var chartTitle = key.ChartTitle;
            return chartTitle == StringTable.ResourceString282()
                || chartTitle == StringTable.ResourceString283()
                || chartTitle == StringTable.ResourceString284()
                || chartTitle == StringTable.ResourceString285();
        }

        return false;
    }

    /// <summary>
    /// Sections accepted by IsCombinedChartCatalogSection show only the chart title; other sections
    /// combine section and chart title through a localized format.
    /// </summary>
    private static string BuildChartVisibilityDisplayName(ChartCatalogEntry descriptor)
    {
        return IsCombinedChartCatalogSection(descriptor.SectionTitle)
            ? descriptor.ChartTitle
            : string.Format(CultureInfo.CurrentCulture, ClientTextResourceRuntime.GetSourceText(352350538), descriptor.SectionTitle, descriptor.ChartTitle);
    }

    private static bool IsCombinedChartCatalogSection(string sectionTitle)
    {
        return string.Equals(sectionTitle, ClientInvariantResourceRuntime.Get(1334263105), StringComparison.Ordinal)
            || string.Equals(sectionTitle, ClientInvariantResourceRuntime.Get(1357243959), StringComparison.Ordinal)
            || string.Equals(sectionTitle, ClientInvariantResourceRuntime.Get(1493645765), StringComparison.Ordinal)
            || string.Equals(sectionTitle, ClientInvariantResourceRuntime.Get(1649127287), StringComparison.Ordinal)
            || string.Equals(sectionTitle, ClientInvariantResourceRuntime.Get(1301573922), StringComparison.Ordinal);
    }

    /// <summary>
    /// A selected device decides. Without one, connected details whose DeviceSystem starts with the
    /// prefix text BuildDeviceInfoRows calls applePrefix mean Apple, compared ignoring case.
    /// Otherwise the platform is Android.
    /// </summary>
    private DevicePlatform GetCurrentTimelinePlatform()
    {
        if (SelectedDevice is not null)
        {
            return SelectedDevice.Platform;
        }

        if (connectedDeviceDetails?.DeviceSystem.StartsWith(ClientInvariantResourceRuntime.Get(1461207353), StringComparison.OrdinalIgnoreCase) ?? false)
        {
            return DevicePlatform.Apple;
        }

        return DevicePlatform.Android;
    }

    /// <summary>
    /// Each value falls back from the connected details to the capability snapshot, then to a
    /// localized unknown text. A capability system string starting with applePrefix is shown as is;
    /// others go through a localized format. Apple systems lose the OpenGl row and end with Metal
    /// instead of Vulkan, giving 12 rows against 13.
    /// </summary>
    private static IReadOnlyList<InfoRow> BuildDeviceInfoRows(ConnectedDeviceDetails? deviceDetails, CapabilitySnapshot? capability)
    {
        var unknown = ResourceLookup.GetString(1566581133);
        var cpuArch = deviceDetails?.CpuArch ?? capability?.Abi ?? unknown;
        var applePrefix = ResourceLookup.GetString(1461207353);
        var deviceName = deviceDetails?.DeviceName ?? capability?.DeviceId ?? Localizer.Service.Get(404688672);
        var deviceSystem = deviceDetails?.DeviceSystem
            ?? (capability is null
                ? unknown
                : capability.AndroidVersion.StartsWith(applePrefix, StringComparison.OrdinalIgnoreCase)
                    ? capability.AndroidVersion
                    : Localizer.Service.Format(411410898, new object[] { capability.AndroidVersion }));
        var gpu = deviceDetails?.GpuInfo ?? capability?.GpuModel ?? capability?.GpuBackend ?? unknown;
        var serialNumber = deviceDetails?.SerialNumber ?? capability?.DeviceId ?? unknown;

        var rows = new List<InfoRow>
        {
            new(276503869, cpuArch),
            new(441302255, deviceDetails?.CpuCoreNum ?? unknown),
            new(179971927, deviceDetails?.CpuInfo ?? unknown),
            new(370967160, deviceDetails?.CpuMaxFreq ?? unknown),
            new(425776833, deviceDetails?.DeviceBrand ?? unknown),
            new(312385003, deviceName),
            new(445186794, deviceSystem),
            new(166220212, gpu),
        };

        var isApple = deviceSystem.StartsWith(applePrefix, StringComparison.OrdinalIgnoreCase);
        if (!isApple)
        {
            rows.Add(new InfoRow(118853253, deviceDetails?.OpenGl ?? unknown));
        }

        rows.Add(new InfoRow(462687468, deviceDetails?.Ram ?? unknown));
        rows.Add(new InfoRow(343878096, deviceDetails?.Resolution ?? unknown));
        rows.Add(new InfoRow(436965784, serialNumber));
        rows.Add(isApple
            ? new InfoRow(156310035, deviceDetails?.Metal ?? unknown)
            : new InfoRow(471671990, deviceDetails?.Vulkan ?? unknown));
        return rows;
    }

    /// <summary>
    /// Targets from an idle store without an active session are ignored.
    /// </summary>
    private static bool ShouldUpdateTargetFromSessionStore(SessionStore sessionStore, bool hasActiveSession)
    {
        return hasActiveSession || sessionStore.State != SessionPhase.Idle;
    }

    /// <summary>
    /// Also true when sections exist but every series is empty, or no chart has any series.
    /// </summary>
    private bool HasEmptyMetricSeries()
    {
        if (MetricChartSections.Count == 0)
        {
            return true;
        }

        return MetricChartSections
            .SelectMany(section => section.Charts)
            .SelectMany(chart => chart.Series)
            .All(series => series.Points.Count == 0);
    }

    private void NotifyChartSeriesChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSceneEnabled)));
    }

    private void UpdateRecordingOverlays()
    {
        foreach (var chart in MetricChartSections.SelectMany(section => section.Charts))
        {
            chart.SetRecordingMarkers(recordingMarkers);
        }
    }

    private void NotifyRecordingStateChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRecording)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasRecordingRange)));
    }

    /// <summary>
    /// Scans the points of all charts together and returns as soon as the span between the earliest
    /// and latest reaches one second. Example: points at 0.2 s in one chart and 1.3 s in another
    /// span 1.1 s and give true; no points give false.
    /// </summary>
    private bool HasChartPointDurationReachedAtLeastOneSecond()
    {
        var hasPoints = false;
        var minimumSeconds = double.MaxValue;
        var maximumSeconds = double.MinValue;
        foreach (var point in MetricChartSections
                     .SelectMany(section => section.Charts)
                     .SelectMany(chart => chart.Series)
                     .SelectMany(series => series.Points))
        {
            hasPoints = true;
            minimumSeconds = Math.Min(minimumSeconds, point.TimeSeconds);
            maximumSeconds = Math.Max(maximumSeconds, point.TimeSeconds);
            if (maximumSeconds - minimumSeconds >= 1.0)
            {
                return true;
            }
        }

        return hasPoints && maximumSeconds - minimumSeconds >= 1.0;
    }

    /// <summary>
    /// Only a point selection, with start equal to end within double.Epsilon, picks a frame: the
    /// one whose RelativeSeconds is closest. Ties go to the earlier frame in the list because
    /// OrderBy is stable. Example: frames at 1.0, 2.5 and 4.0 with a click at 3.0 select 2.5.
    /// </summary>
    private void SynchronizeScreenshotSelection(double? selectionStartSeconds, double? selectionEndSeconds)
    {
        if (!selectionStartSeconds.HasValue || !selectionEndSeconds.HasValue || ScreenshotFrames.Count == 0)
        {
            return;
        }

        if (Math.Abs(selectionStartSeconds.Value - selectionEndSeconds.Value) > double.Epsilon)
        {
            return;
        }

        var targetSeconds = selectionStartSeconds.Value;
        var nearestFrame = ScreenshotFrames
            .OrderBy(frame => Math.Abs(frame.RelativeSeconds - targetSeconds))
            .FirstOrDefault();
        if (nearestFrame is not null)
        {
            SelectScreenshotFrame(nearestFrame);
        }
    }

    /// <summary>
    /// Freeze makes the brush read-only, which lets the static fields serve every view model.
    /// </summary>
    private static Brush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Reads the live checked state of each option, not chartVisibilityByKey; enumeration is lazy.
    /// </summary>
    private IEnumerable<ChartKey> GetCheckedChartKeys()
    {
        return chartVisibilityOptionsByKey
            .Where(entry => entry.Value.IsChecked)
            .Select(entry => entry.Key);
    }

    /// <summary>
    /// Substring tests, ignoring case, against three marker texts. One of them is the same marker
    /// BuildGpuMilestoneGroups looks for in GpuInfo.
    /// </summary>
    private static bool IsGpuMetricSectionTitle(string sectionTitle)
    {
        return sectionTitle.Contains(ClientInvariantResourceRuntime.Get(1507436680), StringComparison.OrdinalIgnoreCase)
            || sectionTitle.Contains(ClientInvariantResourceRuntime.Get(1636975629), StringComparison.OrdinalIgnoreCase)
            || sectionTitle.Contains(ClientInvariantResourceRuntime.Get(1621017061), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins section and chart title through a resource format with CurrentCulture.
    /// CreateSelectedChartExportPaths relies on it for export keys.
    /// </summary>
    internal static string FormatChartKey(string sectionTitle, string chartTitle)
    {
        return string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1414796693), sectionTitle, chartTitle);
    }

    /// <summary>
    /// Record equality covers all five members, so the USB and wireless-candidate options of one
    /// serial are distinct values, while Selection treats them as the same device.
    /// </summary>
    public sealed record DeviceOption(
        string Serial,
        string DisplayName,
        DevicePlatform Platform,
        ConnectedDeviceConnectionKind ConnectionKind,
        bool IsWirelessCandidate
    )
    {
        /// <summary>
        /// Defaults the platform to Android.
        /// </summary>
        public DeviceOption(
            string serial,
            string displayName,
            ConnectedDeviceConnectionKind connectionKind,
            bool isWirelessCandidate)
            : this(serial, displayName, DevicePlatform.Android, connectionKind, isWirelessCandidate)
        {
        }

        public bool IsWireless => ConnectionKind == ConnectedDeviceConnectionKind.Wireless;

        public bool IsApplePlatform => Platform == DevicePlatform.Apple;

        public bool IsAndroidPlatform => Platform == DevicePlatform.Android;

        public string ConnectionLabel => IsWireless
            ? ClientInvariantResourceRuntime.Get(1304132014)
            : ClientTextResourceRuntime.GetSourceText(474817744);

        /// <summary>
        /// Serial and platform only. SelectedDevice compares this value to decide whether the GPU
        /// groups must be dropped.
        /// </summary>
        public DeviceSelection Selection => new(Serial, Platform);
    }

    /// <summary>
    /// Row label with an optional resource id. The integer constructor looks up the text for the id
    /// and then sets ResourceId explicitly, replacing the value the initializer resolved from Name.
    /// The string constructor keeps the resolved value.
    /// </summary>
    public sealed record InfoRow(string Name, string Value)
    {
        public InfoRow(int resourceId, string value)
            : this(Localizer.Service.GetSourceText(resourceId), value)
        {
            ResourceId = resourceId;
        }

        public int? ResourceId { get; } = ResourceResolver.ResolveResourceId(Name, null);

        public string DisplayName => ResourceResolver.ResolveText(ResourceId, Name);
    }

    /// <summary>
    /// Package entry for the picker, with change notification for details filled in later: name,
    /// icon, version and sub-processes. Identity, run state and the generated icon colour are fixed
    /// at creation.
    /// </summary>
    public sealed class PackageOption : INotifyPropertyChanged
    {
        private string displayName;
        private ImageSource? iconImage;
        private byte[]? iconPngBytes;
        private string? version;
        private string? versionCode;
        private bool hasPresentationResolved;
        private IReadOnlyList<InstalledProcess> subProcesses;

        /// <summary>
        /// Names of processes known only by declaration, kept so that later running-process
        /// refreshes can still list them as placeholders.
        /// </summary>
        private IReadOnlyList<string> declaredSubProcessNames = Array.Empty<string>();

        /// <summary>
        /// Input processes with Pid ≤ 0 count as declared names. The merged list then holds live
        /// children plus placeholders for declared names that are not running.
        /// </summary>
        private PackageOption(
            string packageName,
            string displayName,
            Brush iconBrush,
            bool isRunning,
            bool isForeground,
            IReadOnlyList<InstalledProcess> subProcesses)
        {
            PackageName = packageName;
            this.displayName = displayName;
            IconBrush = iconBrush;
            IsRunning = isRunning;
            IsForeground = isForeground;
            declaredSubProcessNames = subProcesses
                .Where(process => process.Pid <= 0)
                .Select(process => process.ProcessName)
                .ToArray();
            this.subProcesses = MergeSubProcesses(packageName, subProcesses, declaredSubProcessNames);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string PackageName { get; }

        public string DisplayName
        {
            get => displayName;
            private set => SetProperty(ref displayName, value);
        }

        public Brush IconBrush { get; }

        public ImageSource? IconImage
        {
            get => iconImage;
            private set
            {
                if (!SetProperty(ref iconImage, value))
                {
                    return;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasIconImage)));
            }
        }

        public bool HasIconImage => IconImage is not null;

        public byte[]? IconPngBytes
        {
            get => iconPngBytes;
            private set => SetProperty(ref iconPngBytes, value);
        }

        public string? Version
        {
            get => version;
            // Blank values become null and others are trimmed before comparison, so " 1.2 " stores
            // "1.2".
            private set => SetProperty(ref version, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
        }

        public string? VersionCode
        {
            get => versionCode;
            private set => SetProperty(ref versionCode, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
        }

        public bool HasPresentationResolved
        {
            get => hasPresentationResolved;
            private set => SetProperty(ref hasPresentationResolved, value);
        }

        public bool IsRunning { get; }

        public bool IsForeground { get; }

        public IReadOnlyList<InstalledProcess> SubProcesses => subProcesses;

        public IReadOnlyList<string> DeclaredSubProcessNames => declaredSubProcessNames;

        public bool HasSubProcesses => SubProcesses.Count > 0;

        /// <summary>
        /// A bare option with a name derived from packageName, no processes and unresolved
        /// presentation.
        /// </summary>
        public static PackageOption Create(string packageName, bool isRunning, bool isForeground)
        {
            var displayName = CreateDisplayName(packageName);
            return new PackageOption(
                packageName,
                displayName,
                CreateIconBrush(packageName),
                isRunning,
                isForeground,
                Array.Empty<InstalledProcess>());
        }

        /// <summary>
        /// Builds an option from an installed package. The icon is set only when its bytes decode,
        /// and the bytes are copied so later changes to the package's array do not reach the
        /// option. Presentation counts as resolved if a display name, icon bytes or a version was
        /// supplied, even when the bytes failed to decode.
        /// </summary>
        public static PackageOption Create(InstalledPackage package)
        {
            ArgumentNullException.ThrowIfNull(package);

            var option = new PackageOption(
                package.PackageName,
                string.IsNullOrWhiteSpace(package.DisplayName) ? CreateDisplayName(package.PackageName) : package.DisplayName,
                CreateIconBrush(package.PackageName),
                package.IsRunning,
                package.IsForeground,
                package.SubProcesses.ToArray());
            if (package.IconPngBytes is { Length: > 0 })
            {
                var iconImage = CreateImageSource(package.IconPngBytes);
                if (iconImage is not null)
                {
                    option.IconPngBytes = package.IconPngBytes.ToArray();
                    option.IconImage = iconImage;
                }
            }

            option.Version = package.Version;
            option.VersionCode = package.VersionCode;
            option.HasPresentationResolved = !string.IsNullOrWhiteSpace(package.DisplayName)
                || package.IconPngBytes is { Length: > 0 }
                || !string.IsNullOrWhiteSpace(package.Version);

            return option;
        }

        /// <summary>
        /// Unions the new declared names with the existing ones: trims them, drops blanks and names
        /// that are not children of this package, removes duplicates and sorts ordinally. The
        /// visible list is then rebuilt from the current processes.
        /// </summary>
        public void MergeDeclaredSubProcesses(IEnumerable<string> declaredProcessNames)
        {
            ArgumentNullException.ThrowIfNull(declaredProcessNames);
            declaredSubProcessNames = declaredSubProcessNames
                .Concat(declaredProcessNames)
                .Select(processName => processName?.Trim())
                .Where(processName => !string.IsNullOrWhiteSpace(processName))
                .Select(processName => processName!)
                .Where(IsChildProcessName)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(processName => processName, StringComparer.Ordinal)
                .ToArray();

            SetSubProcesses(MergeSubProcesses(PackageName, subProcesses, declaredSubProcessNames));
        }

        /// <summary>
        /// Replaces the running set while keeping the declared names as placeholders.
        /// </summary>
        public void RefreshSubProcesses(IEnumerable<InstalledProcess> runningProcesses)
        {
            ArgumentNullException.ThrowIfNull(runningProcesses);
            SetSubProcesses(MergeSubProcesses(PackageName, runningProcesses, declaredSubProcessNames));
        }

        /// <summary>
        /// An element-wise equal list raises nothing, so repeated refreshes with the same processes
        /// cause no view updates.
        /// </summary>
        private void SetSubProcesses(IReadOnlyList<InstalledProcess> updatedSubProcesses)
        {
            if (subProcesses.SequenceEqual(updatedSubProcesses))
            {
                return;
            }

            subProcesses = updatedSubProcesses;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SubProcesses)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSubProcesses)));
        }

        /// <summary>
        /// Merges running and declared children. A running entry replaces an earlier one with the
        /// same name only when the earlier has Pid ≤ 0 and the new one is live. Declared names
        /// missing from the result become Pid -1 placeholders. Sort order: recommended first, then
        /// live before placeholders, then ordinal name, then Pid. Example: declared children A and
        /// B, neither recommended, with only B running at Pid 42, give B (42) before A (-1).
        /// </summary>
        private static IReadOnlyList<InstalledProcess> MergeSubProcesses(string packageName, IEnumerable<InstalledProcess> runningProcesses, IEnumerable<string> declaredProcessNames)
        {
            var childPrefix = packageName + ClientInvariantResourceRuntime.Get(1682573384);
            var result = new Dictionary<string, InstalledProcess>(StringComparer.Ordinal);
            foreach (var process in runningProcesses.Where(process => process.ProcessName.StartsWith(childPrefix, StringComparison.Ordinal)))
            {
                if (!result.TryGetValue(process.ProcessName, out var existing) || (existing.Pid <= 0 && process.Pid > 0))
                {
                    result[process.ProcessName] = process;
                }
            }

            foreach (var processName in declaredProcessNames)
            {
                var normalizedName = processName?.Trim();
                if (!string.IsNullOrWhiteSpace(normalizedName) && normalizedName.StartsWith(childPrefix, StringComparison.Ordinal) && !result.ContainsKey(normalizedName))
                {
                    result[normalizedName] = new InstalledProcess(normalizedName, Pid: -1, IsRecommended: false);
                }
            }

            return result.Values
                .OrderByDescending(process => process.IsRecommended)
                .ThenByDescending(process => process.Pid > 0)
                .ThenBy(process => process.ProcessName, StringComparer.Ordinal)
                .ThenBy(process => process.Pid)
                .ToArray();
        }

        /// <summary>
        /// Applies only non-blank or non-null values and leaves the others as they were; the
        /// presentation is marked resolved in every case. An unfrozen icon that can be frozen is
        /// frozen first so it can be shared across threads, and the bytes are copied.
        /// </summary>
        public void ApplyPresentation(
            string? resolvedDisplayName,
            ImageSource? resolvedIconImage,
            byte[]? resolvedIconPngBytes,
            string? resolvedVersion)
        {
            if (!string.IsNullOrWhiteSpace(resolvedDisplayName))
            {
                DisplayName = resolvedDisplayName;
            }

            if (resolvedIconImage is not null)
            {
                if (resolvedIconImage.CanFreeze && !resolvedIconImage.IsFrozen)
                {
                    resolvedIconImage.Freeze();
                }

                IconImage = resolvedIconImage;
            }

            if (resolvedIconPngBytes is { Length: > 0 })
            {
                IconPngBytes = resolvedIconPngBytes.ToArray();
            }

            if (!string.IsNullOrWhiteSpace(resolvedVersion))
            {
                Version = resolvedVersion;
            }

            HasPresentationResolved = true;
        }

        /// <summary>
        /// Blank arguments leave the current values; non-blank ones pass through the trimming
        /// setters.
        /// </summary>
        public void ApplyVersionMetadata(string? resolvedVersion, string? resolvedVersionCode)
        {
            if (!string.IsNullOrWhiteSpace(resolvedVersion))
            {
                Version = resolvedVersion;
            }

            if (!string.IsNullOrWhiteSpace(resolvedVersionCode))
            {
                VersionCode = resolvedVersionCode;
            }
        }

        /// <summary>
        /// OnLoad reads the whole stream during EndInit, which lets the stream be disposed right
        /// after, and the frozen image can be shared across threads. Any decoding error gives null,
        /// which Create treats as no icon.
        /// </summary>
        private static ImageSource? CreateImageSource(byte[] pngBytes)
        {
            try
            {
                using var stream = new MemoryStream(pngBytes, writable: false);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Makes a readable name from the last dot segment. Example: com.sample.my_coolApp gives
        /// the leaf my_coolApp, then my coolApp, then the words my, cool and App, and finally My
        /// Cool App. A blank name gives empty, and if no words remain the raw name is returned.
        /// </summary>
        private static string CreateDisplayName(string packageName)
        {
            if (string.IsNullOrWhiteSpace(packageName))
            {
                return string.Empty;
            }

            var segments = packageName.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var leaf = segments.Length == 0 ? packageName : segments[^1];
            var words = SplitIdentifierWords(leaf.Replace('_', ' ').Replace('-', ' '))
                .Where(word => !string.IsNullOrWhiteSpace(word))
                .ToArray();
            return words.Length == 0 ? packageName : string.Join(" ", words.Select(FormatDisplayWord));
        }

        /// <summary>
        /// Splits on non-alphanumeric characters and before an upper-case letter that follows a
        /// lower-case one. Runs of capitals and digits do not split, so HTTPServer stays one word
        /// and so does app2Go.
        /// </summary>
        private static IEnumerable<string> SplitIdentifierWords(string value)
        {
            var current = new List<char>();
            for (var index = 0; index < value.Length; index++)
            {
                var ch = value[index];
                if (!char.IsLetterOrDigit(ch))
                {
                    if (current.Count > 0)
                    {
                        yield return new string(current.ToArray());
                    }

                    current.Clear();
                    continue;
                }

                if (current.Count > 0 && char.IsUpper(ch) && char.IsLower(current[^1]))
                {
                    yield return new string(current.ToArray());
                    current.Clear();
                }

                current.Add(ch);
            }

            if (current.Count > 0)
            {
                yield return new string(current.ToArray());
            }
        }

        /// <summary>
        /// Upper-cases the first character and lower-cases the rest, invariantly, so HTTPServer
        /// becomes Httpserver.
        /// </summary>
        private static string FormatDisplayWord(string word)
        {
            return word.Length switch
            {
                0 => string.Empty,
                1 => word.ToUpperInvariant(),
                _ => char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant(),
            };
        }

        /// <summary>
        /// The colour is picked by ordinal hash modulo the six palette entries. String hash codes
        /// are randomized per process in modern .NET, so the colour is stable within a run but not
        /// across runs.
        /// </summary>
        private static Brush CreateIconBrush(string packageName)
        {
            var palette = new[]
            {
                Color.FromRgb(32, 98, 169),
                Color.FromRgb(17, 138, 122),
                Color.FromRgb(181, 102, 29),
                Color.FromRgb(145, 69, 152),
                Color.FromRgb(191, 59, 84),
                Color.FromRgb(61, 111, 66),
            };

            var index = Math.Abs(packageName.GetHashCode(StringComparison.Ordinal)) % palette.Length;
            return new SolidColorBrush(palette[index]);
        }

        /// <summary>
        /// Uses default equality, which for byte arrays is reference equality, so assigning a fresh
        /// copy always notifies.
        /// </summary>
        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        /// <summary>
        /// Same child-prefix rule as MergeSubProcesses.
        /// </summary>
        private bool IsChildProcessName(string processName)
        {
            return processName.StartsWith(PackageName + ClientInvariantResourceRuntime.Get(1682573384), StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Selection captured before a rebuild and replayed onto the new charts.
    /// </summary>
    private sealed record SelectionRange(double StartSeconds, double EndSeconds, bool IsSummaryVisible);

    /// <summary>
    /// Record value equality makes it usable as a dictionary and hash set key, with titles compared
    /// ordinally.
    /// </summary>
    private sealed record ChartKey(string SectionTitle, string ChartTitle);

    private sealed record ChartCatalogEntry(string SectionTitle, string ChartTitle, bool IsVisibleByDefault);

    /// <summary>
    /// Ordinal serial match against DeviceSerial; platform and connection kind are ignored.
    /// </summary>
    private bool IsSelectedDevice(DeviceOption device)
    {
        return string.Equals(device.Serial, DeviceSerial, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true only after a real change, which callers use to skip dependent notifications and
    /// follow-up work.
    /// </summary>
    private bool SetProperty<T>(ref T member, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(member, value))
        {
            return false;
        }

        member = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
