/*
 * Builds one automation host. Create makes a single session store and session runner, an adb
 * command runner, a session log appender and the Android and iOS platform services, puts those
 * services in one registry, and passes the store, runner and registry to the private constructor.
 * Sample and screenshot callbacks from both platforms write to the same store and log appender.
 * The failure callbacks clear the runner's active session before they mark the store failed.
 * Callers reach everything through the two facades the constructor creates: one for device queries
 * and one for starting and stopping sessions.
 */
using LocalizedText;
using ZalvaRel.Application.Platforms;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Sessions;
using ZalvaRel.Infrastructure.Android.Adb;
using ZalvaRel.Infrastructure.Android.Deployment;
using ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;
using ZalvaRel.Infrastructure.iOS;
using ZalvaRel.Infrastructure.iOS.Native;
using ZalvaRel.Infrastructure.Storage;
using ZalvaRel.Infrastructure.Tooling;

namespace ZalvaRel.Automation;

public sealed class ZalvaRelAutomationHost
{
    /// <summary>
    /// Only Create calls this constructor, so the store and runner given here are the same objects
    /// that its callbacks capture.
    /// </summary>
    private ZalvaRelAutomationHost(
        SessionStore sessionStore,
        SessionRunner sessionRunner,
        PlatformServiceRegistry environmentAdmission)
    {
        SessionStore = sessionStore;
        SessionRunner = sessionRunner;
        // The registry feeds both the device facade and the start use case, so device queries and
        // session starts use the same platform services.
        DeviceEnvironment = new ZalvaRelEnvironmentFacade(environmentAdmission);
        Collection = new ZalvaRelCollectionFacade(
            sessionStore,
            sessionRunner,
            new StartSessionUseCase(sessionStore, sessionRunner, environmentAdmission),
            new StopSessionUseCase(sessionStore, sessionRunner));
    }

    public SessionStore SessionStore { get; }

    public SessionRunner SessionRunner { get; }

    public ZalvaRelEnvironmentFacade DeviceEnvironment { get; }

    public ZalvaRelCollectionFacade Collection { get; }

    public static ZalvaRelAutomationHost Create(AutomationHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var sessionStore = new SessionStore();
        var sessionRunner = new SessionRunner();
        // This is resolved first because both the agent artifact layout and the perf-semantic
        // runtime take the repository root.
        var repositoryRoot = ResolveRepositoryRoot(options);
        // A null or whitespace AdbPath counts as unset and falls back to the tool resolver under
        // BaseDirectory. The chosen path serves both the command runner and the adb
        // process-session factory.
        var adbPath = string.IsNullOrWhiteSpace(options.AdbPath)
            ? ToolPathResolver.ResolveAdbExecutablePath(options.BaseDirectory)
            : options.AdbPath;
        var commandRunner = new AdbCommandRunner(adbPath);
        // Capture is on only when SessionLogPath is not blank. If no path is given, the appender
        // writes to a default path under BaseDirectory with capture off, and that off state later
        // reaches the GPU diagnostics enricher as IsDisabled. A whitespace-only path is used as
        // given, because ?? only replaces null, but capture stays off.
        var sessionLogAppender = new SessionLogFileAppender(
            options.SessionLogPath ?? Path.Combine(options.BaseDirectory, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1606145293)),
            sessionCaptureEnabled: !string.IsNullOrWhiteSpace(options.SessionLogPath));
        var agentSources = CreateAgentArtifactLayout(options.BaseDirectory, repositoryRoot);
        var agentDeploymentService = new AgentDeploymentService(commandRunner, agentSources);
        var perfSemanticRuntime = new PerfSemanticRuntime(repositoryRoot);
        // The Windows metrics resolver is used only on Windows; on any other system the shared
        // no-op instance is used.
        IAdrenoDynamicSemanticResolver dynamicResolver = OperatingSystem.IsWindows()
            ? new WindowsMetricsApiDynamicSemanticResolver(perfSemanticRuntime)
            : NoOpAdrenoDynamicSemanticResolver.Instance;
        // For Android sessions, each sample is first appended to the log. It is then enriched
        // using that append result and the appender's disabled flag, and only the enriched sample
        // is stored.
        var remoteAgentSessionStarter = new RemoteAgentSessionStarter(
            new RemoteSessionLauncher(
                agentDeploymentService.Deploy,
                new AdbProcessSessionFactory(adbPath),
                sample => sessionStore.RecordSample(RuntimeGpuDiagnosticsEnricher.Enrich(sample, sessionLogAppender.TryAppendSample(sample), sessionLogAppender.IsDisabled)),
                screenshot => sessionStore.RecordScreenshot(screenshot),
                new PerfSemanticGpuSemanticSampleEnricher(perfSemanticRuntime, dynamicResolver),
                agentSources.ConsoleCommandTemplate,
                portForwarder: new AdbPortForwarder(commandRunner),
                onUnexpectedPumpFailure: (_, exception) =>
                {
                    // If the session was already cleared, the pump failure is ignored and the
                    // store's state stays as it is.
                    if (!sessionRunner.HasActiveSession)
                    {
                        return;
                    }

                    // The runner is cleared first, so any later failure callback returns at the
                    // check above. Then log capture ends, and the store records the exception
                    // message with the last capability text.
                    sessionRunner.ClearActiveSession();
                    sessionLogAppender.EndSessionCapture();
                    sessionStore.MarkFailed(exception.Message, sessionStore.LastCapabilityText);
                }),
            onSessionStarted: () => sessionLogAppender.BeginSessionCapture(),
            onSessionStopped: () => sessionLogAppender.EndSessionCapture());
        // One iOS service client is shared by the transport, which serves discovery, details and
        // packages, and by the iOS session starter.
        var iosDeviceService = CreateIosDeviceServiceClient(options);
        var iosDeviceTransport = new IosDeviceServiceTransport(iosDeviceService);
        // Eight services are registered, Android ones first. Each Android service uses the command
        // runner or the agent deployment built above, and each iOS service uses the iOS transport
        // or the client.
        var platformServiceRegistry = new PlatformServiceRegistry(new IPlatformService[]
        {
            new ConnectedDeviceService(commandRunner),
            new ConnectedDeviceDetailsService(commandRunner),
            new PackageCatalogService(commandRunner),
            remoteAgentSessionStarter,
            new IosDeviceDiscoveryService(iosDeviceTransport),
            new IosDeviceDetailsService(iosDeviceTransport),
            new IosPackageCatalogService(iosDeviceTransport),
            CreateIosSessionStarter(iosDeviceService, sessionLogAppender, sessionStore, sessionRunner)
        });
        return new ZalvaRelAutomationHost(sessionStore, sessionRunner, platformServiceRegistry);
    }

    private static IosDeviceServiceClient CreateIosDeviceServiceClient(AutomationHostOptions options)
    {
        // The config is loaded on every call. Its backend value is used only when the
        // IosRuntimeBackend option is null or whitespace.
        var environmentConfiguration = EnvConfigLoader.Load(options.BaseDirectory);
        var backend = string.IsNullOrWhiteSpace(options.IosRuntimeBackend)
            ? environmentConfiguration.IosRuntimeBackend
            : options.IosRuntimeBackend;
        // The backend value is trimmed and compared to one resource string, ignoring case. Any
        // other value, including null, leaves the managed in-process flag false.
        var useManagedInProcessBackend = string.Equals(
            backend?.Trim(),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1676103430),
            StringComparison.OrdinalIgnoreCase);

        return new IosDeviceServiceClient(
            ToolPathResolver.ResolveIosDeviceServiceExecutablePath(options.BaseDirectory),
            useManagedInProcessBackend: useManagedInProcessBackend);
    }

    private static IosSessionStarter CreateIosSessionStarter(
        IosDeviceServiceClient iosDeviceService,
        SessionLogFileAppender sessionLogAppender,
        SessionStore sessionStore,
        SessionRunner sessionRunner)
    {
        // Unlike the Android path, iOS samples are logged and stored unchanged, with no enrichment
        // step.
        return new IosSessionStarter(
            new IosDeviceServiceRealtimeSampler(
                iosDeviceService,
                sample =>
                {
                    sessionLogAppender.TryAppendSample(sample);
                    sessionStore.RecordSample(sample);
                },
                screenshot => sessionStore.RecordScreenshot(screenshot),
                null,
                TextTable.GetString7()),
            onSessionStarted: () => sessionLogAppender.BeginSessionCapture(),
            onSessionStopped: () => sessionLogAppender.EndSessionCapture(),
            onSessionCompleted: (handle, completion) =>
            {
                // A stop by the user returns before ClearActiveSession is called. A handle that is
                // no longer the active session makes ClearActiveSession return false and also
                // returns. Only an unrequested completion of the current session goes on to mark
                // the store failed.
                if (completion.StoppedByUser || !sessionRunner.ClearActiveSession(handle))
                {
                    return;
                }

                // The failure text falls back in this order: failure reason, then standard error,
                // then the failure kind's name, then a fixed table string.
                sessionStore.MarkFailed(
                    completion.FailureReason
                        ?? completion.StandardError
                        ?? completion.FailureKind?.ToString()
                        ?? TextTable.GetString9(),
                    sessionStore.LastCapabilityText);
            });
    }

    /// <summary>
    /// The console jar is taken from under BaseDirectory when that file exists; otherwise the same
    /// relative path under the repository root is used, made absolute with GetFullPath. Each
    /// optional GPU counter library is looked up from the repository root, a search directory under
    /// BaseDirectory and the value of its own environment variable.
    /// </summary>
    private static AgentArtifactLayout CreateAgentArtifactLayout(string baseDirectory, string repositoryRoot)
    {
        var deployedRelativeDirectory = ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1692359955);
        var deployedConsoleJarPath = Path.Combine(
            baseDirectory,
            deployedRelativeDirectory,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1334751966),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1474858508),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1390395344),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1527524280));

        var repositoryConsoleJarPath = Path.GetFullPath(Path.Combine(
            repositoryRoot,
            deployedRelativeDirectory,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1334751966),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1474858508),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1390395344),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1527524280)));

        var consoleJarPath = File.Exists(deployedConsoleJarPath)
            ? deployedConsoleJarPath
            : repositoryConsoleJarPath;
        var gpuSearchDirectory = Path.Combine(baseDirectory, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1461620733));
        // The resulting layout supplies the ConsoleCommandTemplate that the Android session
        // launcher uses.
        return AgentArtifactLayout.CreateVersioned(
            consoleJarPath,
            AgentArtifactLocator.ResolveOptionalNativeGpuCounterPath(
                repositoryRoot,
                gpuSearchDirectory,
                Environment.GetEnvironmentVariable(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1482094972))),
            AgentArtifactLocator.ResolveOptionalMaliGpuCounterPath(
                repositoryRoot,
                gpuSearchDirectory,
                Environment.GetEnvironmentVariable(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1494784317))),
            TextTable.GetString8());
    }

    /// <summary>
    /// An explicit RepositoryRoot wins and is made absolute. Otherwise the search walks from
    /// BaseDirectory up to the filesystem root and returns the first directory that holds both of
    /// two marker directories or one marker file. At each level the two-directory test runs first.
    /// </summary>
    private static string ResolveRepositoryRoot(AutomationHostOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.RepositoryRoot))
        {
            return Path.GetFullPath(options.RepositoryRoot);
        }

        var directory = new DirectoryInfo(options.BaseDirectory);
        while (directory is not null)
        {
            if (Directory.Exists(Path.Combine(directory.FullName, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1666215017))) &&
                Directory.Exists(Path.Combine(directory.FullName, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1511148965))))
            {
                return directory.FullName;
            }

            if (File.Exists(Path.Combine(directory.FullName, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1667920236))))
            {
                return directory.FullName;
            }

            directory = directory.Parent;
        }

        // If no ancestor matches, the result is BaseDirectory joined with the same resource
        // segment five times, then normalised.
        return Path.GetFullPath(Path.Combine(
            options.BaseDirectory,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1601099241),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1601099241),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1601099241),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1601099241),
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1601099241)));
    }
}
