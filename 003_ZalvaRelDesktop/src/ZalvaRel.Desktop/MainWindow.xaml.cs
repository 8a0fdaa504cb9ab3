/*
 * Main desktop window: it shows the signed-in user and connected devices, connects to a chosen
 * device, and opens a per-package list of sub-processes from which a session can be started. The
 * constructor builds the session services through AppServices.CreateSession and keeps the parts it
 * needs in readonly fields, while OnSourceInitialized hooks raw window messages so device plug and
 * unplug events restart a debounce timer. Combo box handlers run the selection flow (entitlement
 * check, optional USB or wireless resolution, connect) and skip reconnecting when the device is
 * already connected and has packages. Selection handlers ignore events while
 * isDeviceSelectionSuppressed is set, and shared state such as openedPackageOption and
 * connectedDeviceSerial ties the drop-down overlay to the current device.
 */
using JsonContexts;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Android.Adb;
using ZalvaRel.Infrastructure.Auth;
using SessionExport;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZalvaRel.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Right-hand margin of the hover button that is placed over a package row in the drop-down.
    /// </summary>
    private const double PopupRightMargin = 26d;
    /// <summary>
    /// Window message and event codes compared in OnWindowMessage; only the three event codes below
    /// count as device changes.
    /// </summary>
    private const int DeviceChangeMessage = 0x0219;
    private const int DevNodesChangedEvent = 0x0007;
    private const int DeviceArrivalEvent = 0x8000;
    private const int DeviceRemoveCompleteEvent = 0x8004;
    private CancellationTokenSource? deviceRefreshCancellation;
    private bool continuousScreenshotsOn;
    /// <summary>
    /// Set while the device list is being replaced in code, so the selection handlers do not treat
    /// that change as a user choice and start a connect.
    /// </summary>
    private bool isDeviceSelectionSuppressed;
    private bool isRetryInProgress;
    private bool isReconnectPending;
    /// <summary>
    /// Compared with a token captured when a drop-down load began; IsDropDownSelectionCurrent
    /// rejects a result whose token no longer matches.
    /// </summary>
    private int dropDownToken;
    /// <summary>
    /// Package whose sub-process overlay is open; both drop-down builders set it, and a retry or a
    /// language change uses it to rebuild the overlay.
    /// </summary>
    private HandshakeViewModel.PackageOption? openedPackageOption;
    /// <summary>
    /// Serial of the device that is currently connected, kept apart from the combo box selection so
    /// the two can be compared before reconnecting.
    /// </summary>
    private string? connectedDeviceSerial;
    private readonly SessionStore sessionStore;
    private readonly RefreshDevicesUseCase refreshDevicesUseCase;
    private readonly RefreshDeviceDetailsUseCase refreshDeviceDetailsUseCase;
    private readonly RefreshPackagesUseCase refreshPackagesUseCase;
    private readonly AndroidWirelessAdbService wirelessAdbService;
    private readonly StopSessionUseCase stopSessionUseCase;
    private readonly SessionRunner sessionRunner;
    private readonly SessionCloseCoordinator sessionCloseCoordinator;
    private readonly StartSessionUseCase startSessionUseCase;
    private readonly PackageInfoCache captureService;
    private readonly HandshakeViewModel handshakeViewModel;
    private readonly ISemanticMetricProvider connectedDeviceGpuResolver;
    private readonly GpuSampleAggregator iosSamplingHandshakeGate;
    private readonly PrewarmCoordinator iosTunnelPrewarmService;
    private readonly AuthSessionCoordinator authSessionCoordinator;
    private readonly AuthenticatedSession authenticatedSession;
    private readonly IUpdateService appUpdateService;
    /// <summary>
    /// True only when the constructor created the update service itself instead of receiving one
    /// from the caller.
    /// </summary>
    private readonly bool isUpdateServiceOwned;
    private readonly ProductEventUploader analyticsTracker;
    /// <summary>
    /// Identifier passed with window-level analytics events so the events of one window instance
    /// can be grouped.
    /// </summary>
    private readonly Guid windowSessionId;
    private readonly SessionUploader shellTelemetry = new SessionUploader(null);
    private readonly QuotaSummaryClient diagnosticsLog = new QuotaSummaryClient(null);
    private readonly AdmissionLeaseClient activityLog;
    private readonly string instanceIdText = Guid.NewGuid().ToString(ClientInvariantResourceRuntime.Get(1616456927));
    private readonly MeteredQuotaTracker recordingTracker = new MeteredQuotaTracker();
    private TextBox? packageSearchBox;
    private CancellationTokenSource? deviceCancellation;
    private CancellationTokenSource? presentationCaptureCancellation;
    private ScreenshotPreviewWindow? previewWindow;
    private Guid? activeFlowId;
    private DateTimeOffset? activeFlowStartedAt;
    private Guid? deviceFlowId;
    private bool deviceFlowNeedsRefresh;
    private bool hasLoggedFirstSample;
    private bool hasLoggedLongSession;
    /// <summary>
    /// Guards the window-load analytics event so it is sent once, even if Loaded is raised again
    /// for the same window.
    /// </summary>
    private bool hasTrackedWindowLoad;
    /// <summary>
    /// Restarted on every device notification, so a burst of notifications produces a single tick
    /// once the debounce interval passes with no new events.
    /// </summary>
    private readonly DispatcherTimer deviceChangeTimer;
    /// <summary>
    /// Source used to add the message hook; it is null until OnSourceInitialized runs.
    /// </summary>
    private HwndSource? windowHookSource;
    private MainWindowExitReason exitReason;

    /// <summary>
    /// Public entry point; the chained constructors fill in, in order, no update service, the
    /// installation id and a fresh window session id.
    /// </summary>
    public MainWindow(
        AuthSessionCoordinator authSessionCoordinator,
        AuthenticatedSession authenticatedSession)
        : this(authSessionCoordinator, authenticatedSession, appUpdateService: null)
    {
    }

    internal MainWindow(
        AuthSessionCoordinator authSessionCoordinator,
        AuthenticatedSession authenticatedSession,
        IUpdateService? appUpdateService = null)
        : this(authSessionCoordinator, authenticatedSession, appUpdateService, DeviceIdentity.GetInstallationId())
    {
    }

    internal MainWindow(
        AuthSessionCoordinator authSessionCoordinator,
        AuthenticatedSession authenticatedSession,
        IUpdateService? appUpdateService,
        Guid hardwareDeviceId)
        : this(authSessionCoordinator, authenticatedSession, appUpdateService, hardwareDeviceId, Guid.NewGuid())
    {
    }

    internal MainWindow(
        AuthSessionCoordinator authSessionCoordinator,
        AuthenticatedSession authenticatedSession,
        IUpdateService? appUpdateService,
        Guid hardwareDeviceId,
        Guid windowSessionId)
    {
        // Both arguments are required because the title, the user labels and the analytics tracker
        // read from them right away.
        this.authSessionCoordinator = authSessionCoordinator ?? throw new ArgumentNullException(nameof(authSessionCoordinator));
        this.authenticatedSession = authenticatedSession ?? throw new ArgumentNullException(nameof(authenticatedSession));
        this.windowSessionId = windowSessionId;
        // When no update service is supplied, one is created from the environment config found in
        // the application base directory, and ownership is recorded.
        if (appUpdateService is null)
        {
            var envConfig = ZalvaRel.Infrastructure.Tooling.EnvConfigLoader.Load(AppContext.BaseDirectory);
            this.appUpdateService = UpdateChecker.Create(envConfig.UpdateDownloadUrl, authenticatedSession);
            isUpdateServiceOwned = true;
        }
        else
        {
            this.appUpdateService = appUpdateService;
        }
        analyticsTracker = new ProductEventUploader(authenticatedSession, hardwareDeviceId, null);
        // The admission client gets this window's duration-notice and wait callbacks so it can
        // display them through the window.
        activityLog = new AdmissionLeaseClient(new SamplingAdmissionClient(null), ShowDurationNoticeAsync, ShowWaitAsync);
        // The window's dispatcher, its view refresh method and its cancellation getter are passed
        // as callbacks, so the session runtime can update this window and share its cancellation
        // source.
        var runtime = AppServices.CreateSession(
            Dispatcher,
            RefreshSessionView,
            GetDeviceRefreshCancellation);
        sessionStore = runtime.SessionStore;
        sessionRunner = runtime.SessionRunner;
        refreshDevicesUseCase = runtime.RefreshDevicesUseCase;
        refreshDeviceDetailsUseCase = runtime.RefreshDeviceDetailsUseCase;
        refreshPackagesUseCase = runtime.RefreshPackagesUseCase;
        wirelessAdbService = runtime.WirelessAdbService;
        stopSessionUseCase = runtime.StopSessionUseCase;
        sessionCloseCoordinator = runtime.SessionCloseCoordinator;
        startSessionUseCase = runtime.StartSessionUseCase;
        captureService = runtime.PackagePresentationService;
        handshakeViewModel = runtime.ViewModel;
        connectedDeviceGpuResolver = runtime.ConnectedDeviceGpuSemanticGroupResolver;
        iosSamplingHandshakeGate = runtime.IosSamplingHandshakeGate;
        // The coordinator wraps the runtime's prewarm method as a delegate instead of holding the
        // runtime service itself.
        iosTunnelPrewarmService = new PrewarmCoordinator(runtime.IosTunnelPrewarmService.Prewarm);
        // Background priority lets the debounced device refresh run after input and rendering work
        // on the same dispatcher.
        deviceChangeTimer = new DispatcherTimer(
            DispatcherPriority.Background,
            Dispatcher)
        {
            Interval = DeviceChangeDebounce
        };
        deviceChangeTimer.Tick += OnDeviceChangeDebounceTick;

        // Fields are all assigned before InitializeComponent, so event handlers wired in XAML that
        // run during loading find the services present.
        InitializeComponent();
        // Bindings resolve against the view model only after this assignment, so it comes after
        // the XAML is loaded.
        DataContext = handshakeViewModel;
        Title = Localizer.Service.Format(477687618, new object[] { authenticatedSession.User.DisplayLabel });
        displayNameText.Text = authenticatedSession.User.DisplayLabel;
        identifierText.Text = authenticatedSession.User.Identifier;
        accountStatusText.Text = GetUserInitial(authenticatedSession);
        RefreshSessionView();
        // The subscription comes after the first RefreshSessionView, so the initial render does
        // not depend on a change event.
        Localizer.Service.PropertyChanged += OnServicePropertyChanged;
        analyticsTracker.TrackEvent(
            UploadMessages.UploadText09,
            windowSessionId,
            null,
            null);
    }

    /// <summary>
    /// Only one property-name change from the localizer is handled; on it the title, the session
    /// view and any open sub-process list are built again with the new strings.
    /// </summary>
    private void OnServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != ClientInvariantResourceRuntime.Get(1609364645))
        {
            return;
        }

        Title = Localizer.Service.Format(477687618, new object[] { authenticatedSession.User.DisplayLabel });
        RefreshSessionView();

        // The overlay text is built in code rather than bound, so an open list must be rebuilt to
        // show the new language.
        if (openedPackageOption is not null)
        {
            PopulateSubProcessList(openedPackageOption);
        }
    }

    private static string GetLocalizedText(int textId)
    {
        return Localizer.Service.Get(textId);
    }

    private static string FormatLocalizedText(int textId, params object[] arguments)
    {
        return Localizer.Service.Format(textId, arguments);
    }

    /// <summary>
    /// The setter is private, so only this window sets the reason it closed.
    /// </summary>
    public MainWindowExitReason ExitReason
    {
        get => exitReason;
        private set => exitReason = value;
    }

    /// <summary>
    /// The entitlement check runs before the device list is loaded; if it fails, no devices are
    /// fetched.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!hasTrackedWindowLoad)
        {
            hasTrackedWindowLoad = true;
            analyticsTracker.TrackEvent(
                UploadMessages.UploadText10,
                windowSessionId,
                null,
                null);
        }

        if (!await CheckSamplingEntitlementAsync(true))
        {
            return;
        }

        await ReloadDevicesAsync();
    }

    /// <summary>
    /// The native window handle exists only from this point, so the hook cannot be added in the
    /// constructor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        windowHookSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        windowHookSource?.AddHook(OnWindowMessage);
    }

    /// <summary>
    /// A matching device message restarts the debounce timer; the message is never marked handled
    /// and zero is returned, so normal processing still goes on.
    /// </summary>
    private nint OnWindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == DeviceChangeMessage && IsDeviceNotificationCode(wParam.ToInt32()))
        {
            deviceChangeTimer.Stop();
            deviceChangeTimer.Start();
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Example: an event code of 0x8000 returns true, while any code outside the three constants
    /// returns false and is ignored.
    /// </summary>
    internal static bool IsDeviceNotificationCode(int eventCode)
    {
        return eventCode == DevNodesChangedEvent ||
               eventCode == DeviceArrivalEvent ||
               eventCode == DeviceRemoveCompleteEvent;
    }

    /// <summary>
    /// Devices are compared by serial, platform, connection kind and wireless-candidate flag,
    /// gathered into sets, so order does not affect the result once the counts match.
    /// </summary>
    internal static bool AreDeviceListsEquivalent(
        IReadOnlyList<HandshakeViewModel.DeviceOption> previous,
        IReadOnlyList<HandshakeViewModel.DeviceOption> current)
    {
        if (previous.Count != current.Count)
        {
            return true;
        }

        // A device seen over USB and again as a wireless candidate gives two different keys
        // because the flag and the connection kind are part of the tuple.
        static (string, DevicePlatform, ConnectedDeviceConnectionKind, bool) DeviceKey(HandshakeViewModel.DeviceOption device)
            => (device.Serial, device.Platform, device.ConnectionKind, device.IsWirelessCandidate);

        return !previous.Select(DeviceKey).ToHashSet().SetEquals(current.Select(DeviceKey));
    }

    private void McpConfigurationButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new McpConfigurationWindow(authenticatedSession, null)
        {
            Owner = this
        };

        dialog.ShowDialog();
    }

    private void AccountAvatarButton_Click(object sender, RoutedEventArgs e)
    {
        // Both links join the normalized server base URL with a fixed path from the resource
        // table.
        OpenInBrowser(AuthApiClient.NormalizeBaseUrl(authenticatedSession.ServerApiBaseUrl) + ClientInvariantResourceRuntime.Get(1375924940));
    }

    private void MyDataButton_Click(object sender, RoutedEventArgs e)
    {
        OpenInBrowser(AuthApiClient.NormalizeBaseUrl(authenticatedSession.ServerApiBaseUrl) + ClientInvariantResourceRuntime.Get(1442961796));
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SettingsWindow(appUpdateService)
        {
            Owner = this
        };

        dialog.ShowDialog();
    }

    private void FeedbackButton_Click(object sender, RoutedEventArgs e)
    {
        FeedbackChannelInfo channels = appUpdateService.FeedbackChannels;
        // With neither a QR code nor a group number there is nothing for the dialog to show, so a
        // notice is shown instead.
        if (channels.WeChatGroupQrCodeUri is null && string.IsNullOrWhiteSpace(channels.QqGroup))
        {
            ShowNotice(
                Localizer.Service.Get(522952233),
                Localizer.Service.Get(120015505));
            return;
        }

        FeedbackDialog.Show(this, channels.WeChatGroupQrCodeUri, channels.QqGroup);
    }

    /// <summary>
    /// Refresh flow: check entitlement, mark refresh in flight, cancel any presentation load or
    /// capture, fetch devices off the UI thread, then reconnect the selected device or clear the
    /// device and package state.
    /// </summary>
    private async void RefreshDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await CheckSamplingEntitlementAsync(true))
        {
            return;
        }

        handshakeViewModel.SetRefreshInFlight(true);
        // Loads and captures tied to the old device list are cancelled before it is replaced, so
        // their late results cannot land on new data.
        CancelPresentationLoad();
        CancelPresentationCapture();
        try
        {
            IReadOnlyList<ConnectedDevice> devices;
            try
            {
                // ADB device enumeration runs on the thread pool, so the UI stays responsive while
                // it blocks.
                devices = await Task.Run(() => FetchConnectedDevices());
                // Replacing the devices can change the combo selection; suppression stops
                // DeviceComboBox_SelectionChanged and PackageComboBox_SelectionChanged from
                // acting, and the finally block clears it even if SetDevices throws.
                isDeviceSelectionSuppressed = true;
                try
                {
                    handshakeViewModel.SetDevices(devices, false);
                }
                finally
                {
                    isDeviceSelectionSuppressed = false;
                }
                analyticsTracker.TrackEvent(
                    UploadMessages.UploadText11,
                    null,
                    new Dictionary<string, string>
                    {
                        [SessionMessages.SessionText1] = ProductMessages.ProductText01,
                        [ClientInvariantResourceRuntime.Get(1467432446)] = devices.Count.ToString(CultureInfo.InvariantCulture)
                    },
                    null);
                analyticsTracker.TrackEvent(
                    UploadMessages.UploadText12,
                    null,
                    new Dictionary<string, string>
                    {
                        [SessionMessages.SessionText1] = ProductMessages.ProductText01,
                        [ClientInvariantResourceRuntime.Get(1467432446)] = devices.Count.ToString(CultureInfo.InvariantCulture)
                    },
                    null);
                // After a refresh the current selection is reconnected with no analytics flow id;
                // with no selection, connection state, details, packages and the search filter are
                // all reset.
                if (!string.IsNullOrWhiteSpace(handshakeViewModel.DeviceSerial))
                {
                    await ConnectDeviceAsync(
                        handshakeViewModel.DeviceSerial.Trim(),
                        null);
                }
                else
                {
                    connectedDeviceSerial = null;
                    CancelPresentationLoad();
                    handshakeViewModel.SetConnectedDeviceDetails(null);
                    handshakeViewModel.SetPackages(Array.Empty<InstalledPackage>(), false);
                    ApplyPackageSearchFilter();
                }
            }
            catch (Exception exception)
            {
                analyticsTracker.TrackEvent(
                    UploadMessages.UploadText11,
                    null,
                    new Dictionary<string, string>
                    {
                        [SessionMessages.SessionText1] = ProductMessages.ProductText03,
                        [SessionMessages.SessionText5] = ProductMessages.ProductText22
                    },
                    null);
                analyticsTracker.TrackEvent(
                    UploadMessages.UploadText12,
                    null,
                    new Dictionary<string, string>
                    {
                        [SessionMessages.SessionText1] = ProductMessages.ProductText03,
                        [SessionMessages.SessionText5] = ProductMessages.ProductText22
                    },
                    null);
                MessageBox.Show(
                    exception.Message,
                    GetLocalizedText(233676067),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
        }
        finally
        {
            // Runs on success, failure and the early return in the catch, so the in-flight flag is
            // always cleared.
            handshakeViewModel.SetRefreshInFlight(false);
        }
    }

    /// <summary>
    /// Selection flow for a device the user picks: gate checks, a USB check when leaving a wireless
    /// connection, wireless candidate resolution, then either a quick exit to the package list or a
    /// full connect.
    /// </summary>
    private async void DeviceComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!handshakeViewModel.HasSamplingEntitlement)
        {
            return;
        }

        // Selections raised during a code-driven refresh, before load, or with a blank serial are
        // ignored.
        if (isDeviceSelectionSuppressed || !IsLoaded || string.IsNullOrWhiteSpace(handshakeViewModel.DeviceSerial))
        {
            return;
        }

        var selectedSerial = handshakeViewModel.DeviceSerial.Trim();
        // An analytics flow is started here, and each exit path below records its own result under
        // this id.
        var analyticsFlowId = BeginDeviceFlow(false);
        // Choosing a USB device while the connected serial is a wireless ADB serial first checks
        // that the USB device is reachable; if not, the flow ends as a failure and the current
        // connection is left as it is.
        if (
            handshakeViewModel.SelectedDevice is { IsWireless: false } &&
            !string.IsNullOrWhiteSpace(connectedDeviceSerial) &&
            AdbDeviceParser.IsWirelessAdbSerial(connectedDeviceSerial))
        {
            var usbAvailable = await CheckUsbDeviceAsync(selectedSerial);
            if (!usbAvailable)
            {
                TrackDeviceFlowResult(analyticsFlowId, ProductMessages.ProductText20, ProductMessages.ProductText22);
                return;
            }
        }

        var selectedDevice = handshakeViewModel.SelectedDevice;
        // A wireless candidate has no usable serial yet; the resolved wireless serial replaces the
        // selected one, and a blank result ends the flow with the failure text it returned.
        if (selectedDevice is { IsWirelessCandidate: true })
        {
            var (wirelessSerial, failure) = await ResolveWirelessDeviceAsync(selectedDevice);
            if (string.IsNullOrWhiteSpace(wirelessSerial))
            {
                TrackDeviceFlowResult(analyticsFlowId, ProductMessages.ProductText20, failure);
                return;
            }

            selectedSerial = wirelessSerial;
        }

        // If the chosen serial is already the connected one (ordinal match) and packages are
        // loaded, reconnecting is skipped and focus moves to the package drop-down.
        if (string.Equals(selectedSerial, connectedDeviceSerial, StringComparison.Ordinal) &&
            handshakeViewModel.PackageOptions.Count > 0)
        {
            analyticsTracker.TrackEvent(
                UploadMessages.UploadText14,
                analyticsFlowId,
                new Dictionary<string, string>
                {
                    [SessionMessages.SessionText1] = ProductMessages.ProductText01,
                    [SessionMessages.SessionText6] = handshakeViewModel.PackageOptions.Count.ToString(CultureInfo.InvariantCulture),
                    [ClientInvariantResourceRuntime.Get(1576703780)] = (handshakeViewModel.SelectedDevice?.Selection.Platform
                        ?? DevicePlatform.Unknown).ToString()
                },
                null);
            FocusPackageDropDown();
            return;
        }

        await ConnectDeviceAsync(selectedSerial, analyticsFlowId);
    }

    /// <summary>
    /// Starting a presentation capture needs entitlement, a loaded window, no suppression, an
    /// online session and a selected package.
    /// </summary>
    private async void PackageComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!handshakeViewModel.HasSamplingEntitlement)
        {
            return;
        }

        if (isDeviceSelectionSuppressed || !IsLoaded || handshakeViewModel.IsOfflineSession || handshakeViewModel.SelectedPackageOption is null)
        {
            return;
        }

        // The existing device flow id is reused, so package selection is tracked as part of the
        // same flow as the device connect.
        var flowId = GetDeviceFlowId();
        Logger.BeginSession(handshakeViewModel.DeviceSerial.Trim(), handshakeViewModel.SelectedPackageOption.PackageName);
        Logger.Write(ClientInvariantResourceRuntime.Get(1604079948));
        BeginPresentationCapture(handshakeViewModel.SelectedPackageOption);
        await AwaitFlowAsync(flowId);
    }

    /// <summary>
    /// One shared button from the combo template is moved over the hovered row rather than each row
    /// having its own; its DataContext is set to the row's package so its action targets that
    /// package.
    /// </summary>
    private void PackageDropDownRow_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement rowElement ||
            rowElement.DataContext is not HandshakeViewModel.PackageOption package)
        {
            return;
        }

        // If the template part or its parent is missing, hovering does nothing.
        var button = packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1416861515), packageComboBox) as Button;
        if (button is null)
        {
            return;
        }

        var overlayElement = button.Parent as FrameworkElement;
        if (overlayElement is null)
        {
            return;
        }

        // The row's top-left is translated into overlay coordinates so the margin places the
        // button over the row. Example: a row at Y 40 with height 36 and a 24-high button gives a
        // top margin of 40 + 6 = 46; a button taller than the row is clamped to the row's top.
        var rowPosition = rowElement.TranslatePoint(new Point(0, 0), overlayElement);
        button.DataContext = package;
        button.Margin = new Thickness(
            0,
            rowPosition.Y + Math.Max(0, (rowElement.ActualHeight - button.Height) / 2),
            PopupRightMargin,
            0);

        button.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Leaving the whole overlay, not a single row, hides the shared button, so it stays visible
    /// while the pointer moves between rows.
    /// </summary>
    private void PackageItemsOverlay_MouseLeave(object sender, MouseEventArgs e)
    {
        if (packageComboBox.Template.FindName(ClientInvariantResourceRuntime.Get(1416861515), packageComboBox) is Button button)
        {
            button.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Retry is ignored with no open package or while another retry runs; the package is copied to
    /// a local first because the field can change during the await.
    /// </summary>
    private async void SubProcessRetryButton_Click(object sender, RoutedEventArgs e)
    {
        if (openedPackageOption is null || isRetryInProgress)
        {
            return;
        }

        var package = openedPackageOption;
        // The overlay switches to its status view before the load starts, hiding the retry button
        // until the load reports back.
        ShowSubProcessDropDown(package, true);
        await LoadPackageDetailsAsync(package);
    }

    /// <summary>
    /// An async drop-down result still applies only if no newer load has started, the same package
    /// instance is open, the drop-down is still open and the device selection has not changed.
    /// </summary>
    private bool IsDropDownSelectionCurrent(
        int token,
        HandshakeViewModel.PackageOption package,
        DeviceSelection selection)
    {
        return token == dropDownToken &&
               ReferenceEquals(package, openedPackageOption) &&
               packageComboBox.IsDropDownOpen &&
               handshakeViewModel.SelectedDevice?.Selection == selection;
    }

    /// <summary>
    /// Opens the overlay for a package without its list: showStatus true shows the status element
    /// and hides retry, false shows retry instead; the content list is hidden either way.
    /// </summary>
    private void ShowSubProcessDropDown(HandshakeViewModel.PackageOption package, bool showStatus)
    {
        // If any template element is missing, nothing is changed, including openedPackageOption.
        if (!TryFindSaveMenuElements(
                out var overlayElement,
                out var headerText,
                out _,
                out var contentScrollViewer,
                out var statusElement,
                out var retryButton))
        {
            return;
        }

        openedPackageOption = package;
        headerText.Text = FormatLocalizedText(396735397, package.PackageName);
        contentScrollViewer.Visibility = Visibility.Collapsed;
        statusElement.Visibility = showStatus ? Visibility.Visible : Visibility.Collapsed;
        retryButton.Visibility = showStatus ? Visibility.Collapsed : Visibility.Visible;
        overlayElement.Visibility = Visibility.Visible;
        packageComboBox.IsDropDownOpen = true;
    }

    /// <summary>
    /// Builds the sub-process list for a package from scratch each time, so calling it again (for
    /// example after a language change) does not duplicate entries.
    /// </summary>
    private void PopulateSubProcessList(HandshakeViewModel.PackageOption package)
    {
        if (!TryFindSaveMenuElements(
                out var overlayElement,
                out var headerText,
                out var contentPanel,
                out var contentScrollViewer,
                out var statusElement,
                out var retryButton))
        {
            return;
        }

        openedPackageOption = package;
        headerText.Text = FormatLocalizedText(396735397, package.PackageName);
        contentPanel.Children.Clear();

        // A package with no sub-processes gets a single grey placeholder line instead of buttons.
        if (package.SubProcesses.Count == 0)
        {
            contentPanel.Children.Add(new TextBlock
            {
                Margin = new Thickness(12, 8, 12, 8),
                Foreground = new SolidColorBrush(Color.FromRgb(102, 112, 133)),
                Text = GetLocalizedText(434446239)
            });
        }
        else
        {
            foreach (var process in package.SubProcesses)
            {
                // Markers are added for a recommended process and for the one whose name matches
                // the current target process by ordinal comparison; with none the marker text is
                // empty, otherwise the markers are joined and formatted.
                var markers = new List<string>();
                if (process.IsRecommended)
                {
                    markers.Add(Localizer.Service.Get(483956583));
                }

                if (string.Equals(handshakeViewModel.TargetProcessName, process.ProcessName, StringComparison.Ordinal))
                {
                    markers.Add(Localizer.Service.Get(393841441));
                }

                var markerText = markers.Count == 0
                    ? string.Empty
                    : Localizer.Service.Format(252001020, new object[] { string.Join(ClientInvariantResourceRuntime.Get(1648366152), markers) });
                // Only a process with a positive pid counts as resolved; the others are shown
                // greyed, disabled, with a different tooltip and no click handler.
                var isResolved = process.Pid > 0;
                var button = new Button
                {
                    MinHeight = 34,
                    Margin = new Thickness(8, 2, 8, 2),
                    Padding = new Thickness(8, 5, 8, 5),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Content = isResolved
                        ? Localizer.Service.Format(408575474, new object[] { process.ProcessName, process.Pid, markerText })
                        : Localizer.Service.Format(240763244, new object[] { process.ProcessName, markerText }),
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    Foreground = isResolved
                        ? new SolidColorBrush(Color.FromRgb(52, 64, 84))
                        : new SolidColorBrush(Color.FromRgb(152, 162, 179)),
                    IsEnabled = isResolved,
                    ToolTip = isResolved
                        ? GetLocalizedText(296885525)
                        : GetLocalizedText(354795602)
                };

                if (isResolved)
                {
                    // Each handler captures its own package and process from this loop pass, so a
                    // click starts the session on the process shown on that button.
                    button.Click += async (_, _) => await StartPackageOnProcessAsync(package, process);
                }

                contentPanel.Children.Add(button);
            }
        }

        // With the list built, status and retry are hidden and the content list is shown before
        // the overlay and drop-down are opened.
        statusElement.Visibility = Visibility.Collapsed;
        retryButton.Visibility = Visibility.Collapsed;
        contentScrollViewer.Visibility = Visibility.Visible;
        overlayElement.Visibility = Visibility.Visible;
        packageComboBox.IsDropDownOpen = true;
    }
}
