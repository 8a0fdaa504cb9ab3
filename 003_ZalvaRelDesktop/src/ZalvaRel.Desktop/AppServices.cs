/*
 * Builds the desktop application's object graph in one static factory. Tool and agent paths are
 * resolved relative to the application base directory. One ADB command runner is shared by every
 * Android service, and one iOS device service client is shared by the tunnel prewarm service, the
 * iOS transport and the iOS session starter. All platform services go into a single registry that
 * the device, details, package and start-session use cases read from, while one SessionStore and
 * one SessionRunner are shared by both session launchers and the start and stop use cases.
 * Callbacks that touch the view model are posted through the supplied dispatcher.
 */
using App.Resources;
using ZalvaRel.Application.Platforms;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Desktop;
using ZalvaRel.Infrastructure.Android.Adb;
using ZalvaRel.Infrastructure.Android.Deployment;
using ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;
using ZalvaRel.Infrastructure.iOS;
using ZalvaRel.Infrastructure.iOS.Native;
using ZalvaRel.Infrastructure.iOS.Transport;
using ZalvaRel.Infrastructure.Storage;
using ZalvaRel.Infrastructure.Tooling;
using SessionExport;

namespace JsonContexts;

/// <summary>
/// Desktop-owned application construction. Concrete services are selected here; the view model receives seams.
/// </summary>
internal sealed class AppServices
{
    /// <summary>
    /// Private, so instances only come from CreateSession, which wires the shared store, runner and
    /// registry consistently; the constructor only copies each argument into its get-only property.
    /// </summary>
    private AppServices(
        SessionStore sessionStore,
        SessionRunner sessionRunner,
        RefreshDevicesUseCase refreshDevicesUseCase,
        RefreshDeviceDetailsUseCase refreshDeviceDetailsUseCase,
        RefreshPackagesUseCase refreshPackagesUseCase,
        PackageInfoCache packagePresentationService,
        AndroidWirelessAdbService wirelessAdbService,
        StopSessionUseCase stopSessionUseCase,
        SessionCloseCoordinator sessionCloseCoordinator,
        StartSessionUseCase startSessionUseCase,
        ISemanticMetricProvider connectedDeviceGpuSemanticGroupResolver,
        HandshakeViewModel viewModel,
        GpuSampleAggregator iosSamplingHandshakeGate,
        IIosTunnelPrewarmService iosTunnelPrewarmService)
    {
        SessionStore = sessionStore;
        SessionRunner = sessionRunner;
        RefreshDevicesUseCase = refreshDevicesUseCase;
        RefreshDeviceDetailsUseCase = refreshDeviceDetailsUseCase;
        RefreshPackagesUseCase = refreshPackagesUseCase;
        PackagePresentationService = packagePresentationService;
        WirelessAdbService = wirelessAdbService;
        StopSessionUseCase = stopSessionUseCase;
        SessionCloseCoordinator = sessionCloseCoordinator;
        StartSessionUseCase = startSessionUseCase;
        ConnectedDeviceGpuSemanticGroupResolver = connectedDeviceGpuSemanticGroupResolver;
        ViewModel = viewModel;
        IosSamplingHandshakeGate = iosSamplingHandshakeGate;
        IosTunnelPrewarmService = iosTunnelPrewarmService;
    }

    public SessionStore SessionStore { get; }

    public SessionRunner SessionRunner { get; }

    public RefreshDevicesUseCase RefreshDevicesUseCase { get; }

    public RefreshDeviceDetailsUseCase RefreshDeviceDetailsUseCase { get; }

    public RefreshPackagesUseCase RefreshPackagesUseCase { get; }

    public PackageInfoCache PackagePresentationService { get; }

    public AndroidWirelessAdbService WirelessAdbService { get; }

    public StopSessionUseCase StopSessionUseCase { get; }

    public SessionCloseCoordinator SessionCloseCoordinator { get; }

    public StartSessionUseCase StartSessionUseCase { get; }

    public ISemanticMetricProvider ConnectedDeviceGpuSemanticGroupResolver { get; }

    public HandshakeViewModel ViewModel { get; }

    public GpuSampleAggregator IosSamplingHandshakeGate { get; }

    public IIosTunnelPrewarmService IosTunnelPrewarmService { get; }

    /// <summary>
    /// The cancellation-source getter is only invoked when the close coordinator cancels, so it may
    /// return a different source, or null, by then. The view model is created before the gate
    /// lambda that captures it, and agentDeploymentService exists before its Deploy method is
    /// handed to the cache and the launcher.
    /// </summary>
    public static AppServices CreateSession(
        System.Windows.Threading.Dispatcher dispatcher,
        Action refreshViewModel,
        Func<CancellationTokenSource?> startSessionCancellationSource)
    {
        var sessionStore = new SessionStore();
        var sessionRunner = new SessionRunner();
        // Resolved once here for the perf semantic runtime and the Android launcher;
        // CreateAgentSources resolves it again through GetAgentRootPath.
        string agentRootPath = GetAgentRootPath();
        var perfSemanticRuntime = new PerfSemanticRuntime(agentRootPath);
        AgentArtifactLayout agentSources = CreateAgentSources();
        string adbPath = ToolPathResolver.ResolveAdbExecutablePath(AppContext.BaseDirectory);
        var commandRunner = new AdbCommandRunner(adbPath);
        // The metrics-API resolver is used only on Windows; other systems get the shared no-op
        // instance, so the semantic provider below is built the same way on every OS.
        IAdrenoDynamicSemanticResolver adrenoDynamicSemanticResolver = OperatingSystem.IsWindows()
            ? new WindowsMetricsApiDynamicSemanticResolver(perfSemanticRuntime)
            : NoOpAdrenoDynamicSemanticResolver.Instance;
        var connectedDeviceGpuSemanticGroupResolver = new AdrenoSemanticMetricProvider(adrenoDynamicSemanticResolver, null);
        var viewModel = new HandshakeViewModel(connectedDeviceGpuSemanticGroupResolver);
        // The callback posts asynchronously to the dispatcher, so completing the handshake and
        // then refreshing the view model both run on the UI thread, in that order, whichever
        // thread invokes the callback.
        var iosSamplingHandshakeGate = new GpuSampleAggregator(() =>
            dispatcher.BeginInvoke(() =>
            {
                viewModel.CompleteIosSamplingHandshake();
                refreshViewModel();
            }));
        // Persistence comes from ShouldPersistSessionLogs, so this appender is created with
        // persistence off.
        var sessionLogAppender = new SessionLogFileAppender(
            GetSessionLogsDirectoryPath(),
            null,
            null,
            null,
            null,
            ShouldPersistSessionLogs());

        // All Android services share this one runner, so every ADB call uses the executable
        // resolved from the base directory.
        var connectedDeviceService = new ConnectedDeviceService(commandRunner);
        var connectedDeviceDetailsService = new ConnectedDeviceDetailsService(commandRunner);
        var wirelessAdbService = new AndroidWirelessAdbService(commandRunner);
        var packageCatalogService = new PackageCatalogService(commandRunner);
        var agentDeploymentService = new AgentDeploymentService(commandRunner, agentSources);
        // The cache gets the deploy method as a delegate, together with the presentation command
        // template from the agent layout and the overrides file path under the base directory.
        var packagePresentationService = new PackageInfoCache(
            commandRunner,
            agentDeploymentService.Deploy,
            agentSources.PackagePresentationCommandTemplate,
            GetPresentationOverridesPath());
        // The launcher shares the store, runner, dispatcher and refresh callback with the iOS
        // starter. The starter is also given begin and end capture callbacks on the same session
        // log appender.
        var remoteAgentSessionStarter = new RemoteAgentSessionStarter(
            SessionLauncherFactory.CreateLauncher(
                agentSources,
                agentDeploymentService.Deploy,
                sessionLogAppender,
                sessionStore,
                sessionRunner,
                dispatcher,
                refreshViewModel,
                agentRootPath,
                adbPath),
            Logger.Write,
            () => sessionLogAppender.BeginSessionCapture(),
            () => sessionLogAppender.EndSessionCapture());
        // One client instance backs the prewarm service, the transport and the session starter, so
        // all iOS work uses the same executable path and transport setting.
        IosDeviceServiceClient iosDeviceServiceClient = CreateIosDeviceServiceClient();
        var iosTunnelPrewarmService = new IosTunnelPrewarmService(iosDeviceServiceClient);
        IIosDeviceTransport iosDeviceTransport = CreateIosDeviceTransport(iosDeviceServiceClient);
        IosSessionStarter iosSessionStarter = SessionStartupHelpers.CreateSessionStarter(
            iosDeviceServiceClient,
            sessionLogAppender,
            sessionStore,
            sessionRunner,
            dispatcher,
            refreshViewModel,
            iosSamplingHandshakeGate,
            (PhaseSnapshot progress) => dispatcher.BeginInvoke(() =>
            {
                var (status, detailsText) = StatusFormatter.Describe(progress);
                viewModel.SetSamplingStartStatus(status, detailsText);
            }));
        // The registry receives a flat array of IPlatformService, with the Android services listed
        // before the iOS ones. Every use case below queries this same registry.
        var platformServiceRegistry = new PlatformServiceRegistry(new IPlatformService[]
        {
            connectedDeviceService,
            connectedDeviceDetailsService,
            packageCatalogService,
            remoteAgentSessionStarter,
            new IosDeviceDiscoveryService(iosDeviceTransport),
            new IosDeviceDetailsService(iosDeviceTransport),
            new IosPackageCatalogService(iosDeviceTransport),
            iosSessionStarter
        });
        var refreshDevicesUseCase = new RefreshDevicesUseCase(platformServiceRegistry);
        var refreshDeviceDetailsUseCase = new RefreshDeviceDetailsUseCase(platformServiceRegistry);
        var refreshPackagesUseCase = new RefreshPackagesUseCase(platformServiceRegistry);
        var stopSessionUseCase = new StopSessionUseCase(sessionStore, sessionRunner);
        // At close, the coordinator checks the runner for an active session and stops through the
        // shutdown path of the stop use case. It also cancels whatever start source the getter
        // returns at that moment; the null-conditional operator skips a null source.
        var sessionCloseCoordinator = new SessionCloseCoordinator(
            () => sessionRunner.HasActiveSession,
            stopSessionUseCase.ExecuteForShutdown,
            () => startSessionCancellationSource()?.Cancel());
        var startSessionUseCase = new StartSessionUseCase(sessionStore, sessionRunner, platformServiceRegistry);

        return new AppServices(
            sessionStore,
            sessionRunner,
            refreshDevicesUseCase,
            refreshDeviceDetailsUseCase,
            refreshPackagesUseCase,
            packagePresentationService,
            wirelessAdbService,
            stopSessionUseCase,
            sessionCloseCoordinator,
            startSessionUseCase,
            connectedDeviceGpuSemanticGroupResolver,
            viewModel,
            iosSamplingHandshakeGate,
            iosTunnelPrewarmService);
    }

    /// <summary>
    /// Combines the bundle path, the two optional GPU counter paths (either may be null) and a
    /// resource-table string into a versioned layout; the last argument is passed as null.
    /// </summary>
    private static AgentArtifactLayout CreateAgentSources()
    {
        return AgentArtifactLayout.CreateVersioned(
            GetSourceBundlePath(),
            ResolveOptionalNativeGpuCounterPath(),
            ResolveOptionalMaliGpuCounterPath(),
            StringTable.ResourceString32(),
            null);
    }

    /// <summary>
    /// Prefers the bundle under the published runtime directory. Otherwise it falls back to the
    /// base directory plus one segment repeated five times, then the same five bundle segments,
    /// normalized by GetFullPath.
    /// </summary>
    private static string GetSourceBundlePath()
    {
        string runtimeBundlePath = Path.Combine(
            ClientRuntimeLayout.ResolveRuntimeDirectory(AppContext.BaseDirectory),
            ClientInvariantResourceRuntime.Get(1692359955),
            ClientInvariantResourceRuntime.Get(1334751966),
            ClientInvariantResourceRuntime.Get(1474858508),
            ClientInvariantResourceRuntime.Get(1390395344),
            ClientInvariantResourceRuntime.Get(1527524280));
        // File.Exists is false for a directory, so the runtime location wins only when a file sits
        // at that path.
        if (File.Exists(runtimeBundlePath))
        {
            return runtimeBundlePath;
        }

        return Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory,
            ClientInvariantResourceRuntime.Get(1601099241),
            ClientInvariantResourceRuntime.Get(1601099241),
            ClientInvariantResourceRuntime.Get(1601099241),
            ClientInvariantResourceRuntime.Get(1601099241),
            ClientInvariantResourceRuntime.Get(1601099241),
            ClientInvariantResourceRuntime.Get(1692359955),
            ClientInvariantResourceRuntime.Get(1334751966),
            ClientInvariantResourceRuntime.Get(1474858508),
            ClientInvariantResourceRuntime.Get(1390395344),
            ClientInvariantResourceRuntime.Get(1527524280)));
    }

    /// <summary>
    /// Resolved from the agent root, the runtime resources directory and an environment variable
    /// named by a resource string; an unset variable passes null to the locator.
    /// </summary>
    private static string? ResolveOptionalNativeGpuCounterPath()
    {
        return AgentArtifactLocator.ResolveOptionalNativeGpuCounterPath(
            GetAgentRootPath(),
            GetAgentResourcesDirectoryPath(),
            Environment.GetEnvironmentVariable(ClientInvariantResourceRuntime.Get(1482094972)));
    }

    private static string? ResolveOptionalMaliGpuCounterPath()
    {
        return AgentArtifactLocator.ResolveOptionalMaliGpuCounterPath(
            GetAgentRootPath(),
            GetAgentResourcesDirectoryPath(),
            Environment.GetEnvironmentVariable(ClientInvariantResourceRuntime.Get(1494784317)));
    }

    private static string GetAgentRootPath() => ResolveAppDirectory(AppContext.BaseDirectory);

    /// <summary>
    /// Three cases, tried in order. If the runtime layout maps the base directory somewhere else,
    /// that directory is used. If it maps it to itself but the marker file exists there, it is also
    /// used. Otherwise the result is the base directory plus five copies of the same segment,
    /// normalized. For example, if the runtime directory equals the base directory and the marker
    /// is absent, the third case applies.
    /// </summary>
    internal static string ResolveAppDirectory(string appBaseDirectory)
    {
        string publishedRuntimePath = ClientRuntimeLayout.ResolveRuntimeDirectory(appBaseDirectory);
        // The comparison is ordinal and ignores case, so a runtime path differing from the base
        // directory only in letter case counts as the same directory and falls through to the
        // marker check.
        if (!string.Equals(publishedRuntimePath, appBaseDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return publishedRuntimePath;
        }

        if (File.Exists(Path.Combine(publishedRuntimePath, StringTable.ResourceString33())))
        {
            return publishedRuntimePath;
        }

        return Path.GetFullPath(Path.Combine(
            appBaseDirectory,
            ClientInvariantResourceRuntime.Get(1601099241),
            ClientInvariantResourceRuntime.Get(1601099241),
            ClientInvariantResourceRuntime.Get(1601099241),
            ClientInvariantResourceRuntime.Get(1601099241),
            ClientInvariantResourceRuntime.Get(1601099241)));
    }

    /// <summary>
    /// Always under the runtime directory, independent of the fallback in ResolveAppDirectory, so
    /// the agent root and this directory can lie in different trees.
    /// </summary>
    private static string GetAgentResourcesDirectoryPath() =>
        Path.Combine(ClientRuntimeLayout.ResolveRuntimeDirectory(AppContext.BaseDirectory), ClientInvariantResourceRuntime.Get(1461620733));

    /// <summary>
    /// Session logs and the presentation overrides file sit directly under
    /// AppContext.BaseDirectory, not under the resolved runtime directory.
    /// </summary>
    private static string GetSessionLogsDirectoryPath() =>
        Path.Combine(AppContext.BaseDirectory, ClientInvariantResourceRuntime.Get(1561465246));

    /// <summary>
    /// Returns false, which the session log appender receives as its persistence flag.
    /// </summary>
    private static bool ShouldPersistSessionLogs() => false;

    private static string GetPresentationOverridesPath() =>
        Path.Combine(AppContext.BaseDirectory, ClientInvariantResourceRuntime.Get(1666024152));

    /// <summary>
    /// The backend value from the env config is trimmed and compared, ignoring case, with a
    /// resource string. A null backend makes the Trim call yield null, Equals returns false, and
    /// managed transport is not forced.
    /// </summary>
    private static IosDeviceServiceClient CreateIosDeviceServiceClient()
    {
        string executablePath = ToolPathResolver.ResolveIosDeviceServiceExecutablePath(AppContext.BaseDirectory);
        var envConfig = EnvConfigLoader.Load(AppContext.BaseDirectory);
        bool forceManagedTransport = string.Equals(
            envConfig.IosRuntimeBackend?.Trim(),
            ClientInvariantResourceRuntime.Get(1676103430),
            StringComparison.OrdinalIgnoreCase);
        return new IosDeviceServiceClient(executablePath, null, forceManagedTransport);
    }

    /// <summary>
    /// Wraps the shared client; the iOS discovery, details and package catalog services all use
    /// this one transport.
    /// </summary>
    private static IIosDeviceTransport CreateIosDeviceTransport(IosDeviceServiceClient iosDeviceServiceClient)
    {
        return new IosDeviceServiceTransport(iosDeviceServiceClient);
    }
}
