/*
 * Starts a remote monitoring session on an Android device. It deploys the agent, launches the
 * agent console through an adb shell, forwards a free local TCP port to the device's abstract
 * socket and opens a transport over that port. The transport's hello line is parsed into
 * capabilities, which the semantic enricher may extend. A start-session message is then sent and,
 * when a sample callback exists, a sample pump is started and the first sample is awaited. Until a
 * SessionHandle exists, failures and cancellation tear down the transport, port lease and shell
 * here, while the handle's stop delegates own teardown after that.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using App.Sampling;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Contracts.Sessions;
using ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;
using ZalvaRel.Infrastructure.Android.Socket;

namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// Android-only remote session launch boundary.
/// Launch owns teardown until a <see cref="SessionHandle"/> is returned, including
/// cancellation of the initial sample wait.
/// </summary>
public sealed class RemoteSessionLauncher
{
    /// <summary>
    /// Rates sent to the agent in every start-session message, for general and graphics sampling.
    /// </summary>
    private const int DefaultSampleHz = 1000;
    private const int DefaultGraphicsHz = 1000;
    private const int DefaultThermalHz = 1000;
    /// <summary>
    /// Live preview requests use JPEG capped at this quality and width, while manual captures use
    /// PNG at quality 100.
    /// </summary>
    private const int LivePreviewMaxQuality = 70;
    private const int LivePreviewWidth = 640;
    /// <summary>
    /// Used when the constructor receives no timeout; it bounds the wait for the first sample.
    /// </summary>
    private static readonly TimeSpan DefaultInitialSampleTimeout = TimeSpan.FromSeconds(15);

    private readonly Action<string> deployAgent;
    private readonly IAdbProcessSessionFactory processSessionFactory;
    private readonly Action<SampleNotification>? onSample;
    private readonly Action<ScreenshotNotification>? onScreenshot;
    private readonly IGpuSemanticSampleEnricher semanticSampleEnricher;
    private readonly AgentShellCommandBuilder commandBuilder;
    /// <summary>
    /// Called once per start, and only after the capability parse succeeds.
    /// </summary>
    private readonly Func<string> sessionIdFactory;
    private readonly Action<string>? diagnosticTrace;
    /// <summary>
    /// Normalized value that is only written into diagnostic traces; the command builder receives
    /// the raw constructor argument.
    /// </summary>
    private readonly string androidTransport;
    private readonly IAdbPortForwarder? portForwarder;
    /// <summary>
    /// When null, CreateTransport falls back to ProtobufSocketSessionTransport.Connect on the
    /// lease's local port.
    /// </summary>
    private readonly Func<ForwardedPortLease, IAgentSessionTransport>? socketTransportFactory;
    private readonly Func<int> localPortFactory;
    /// <summary>
    /// Invoked only for pump failures that happen after startup has completed; earlier failures
    /// stay within StartSession.
    /// </summary>
    private readonly Action<string, Exception>? onUnexpectedPumpFailure;
    private readonly TimeSpan initialSampleTimeout;

    /// <summary>
    /// Creates the Android launch boundary.
    /// Production callers retain the 15-second initial sample failure deadline by default. An
    /// explicit <paramref name="initialSampleTimeout"/> must be positive.
    /// </summary>
    public RemoteSessionLauncher(
        Action<string> deployAgent,
        IAdbProcessSessionFactory processSessionFactory,
        Action<SampleNotification>? onSample = null,
        Action<ScreenshotNotification>? onScreenshot = null,
        IGpuSemanticSampleEnricher? semanticSampleEnricher = null,
        string consoleCommandTemplate =
            "CLASSPATH=/data/local/tmp/zalvarel-console.jar app_process /data/local/tmp com.example.zalvarel.ConsoleMain {serial}",
        Func<string>? sessionIdFactory = null,
        Action<string>? diagnosticTrace = null,
        string? androidTransport = null,
        IAdbPortForwarder? portForwarder = null,
        Func<ForwardedPortLease, IAgentSessionTransport>? socketTransportFactory = null,
        Func<int>? localPortFactory = null,
        Action<string, Exception>? onUnexpectedPumpFailure = null,
        TimeSpan? initialSampleTimeout = null)
    {
        // Only these two dependencies are required; every other argument has a fallback or may
        // stay null.
        this.deployAgent = deployAgent ?? throw new ArgumentNullException(nameof(deployAgent));
        this.processSessionFactory = processSessionFactory ?? throw new ArgumentNullException(nameof(processSessionFactory));
        this.onSample = onSample;
        this.onScreenshot = onScreenshot;
        // The no-op default lets the launch path call the enricher without null checks.
        this.semanticSampleEnricher = semanticSampleEnricher ?? NoOpGpuSemanticSampleEnricher.Instance;
        this.commandBuilder = new AgentShellCommandBuilder(consoleCommandTemplate, androidTransport);
        // Default session ids are new GUIDs formatted with a format string read from resources.
        this.sessionIdFactory = sessionIdFactory ?? (() => Guid.NewGuid().ToString(ClientInvariantResourceRuntime.Get(1616456927)));
        this.diagnosticTrace = diagnosticTrace;
        this.androidTransport = AndroidAgentTransportModes.Normalize(androidTransport);
        this.portForwarder = portForwarder;
        this.socketTransportFactory = socketTransportFactory;
        this.localPortFactory = localPortFactory ?? AllocateAvailableLocalTcpPort;
        this.onUnexpectedPumpFailure = onUnexpectedPumpFailure;
        this.initialSampleTimeout = initialSampleTimeout ?? DefaultInitialSampleTimeout;
        // An explicit zero or negative timeout throws ArgumentOutOfRangeException; the 15-second
        // default always passes.
        if (this.initialSampleTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(initialSampleTimeout),
                this.initialSampleTimeout,
                ClientInvariantResourceRuntime.Get(1636540816));
        }
    }

    /// <summary>Deploys the agent and starts a new remote monitoring session with a cancellation abort path.</summary>
    public SessionStartAttempt StartSession(
        SessionStartOptions options,
        CancellationToken cancellationToken,
        Action<SessionStartProgress>? reportProgress = null)
    {
        // Null options and an already cancelled token are rejected before any device work, so
        // nothing needs undoing.
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();

        var normalizedSerial = options.DeviceSerial;
        var normalizedPackage = options.TargetPackage;
        // The serial is only checked for null, while the package must also be non-empty and
        // non-whitespace.
        ArgumentNullException.ThrowIfNull(normalizedSerial);
        ArgumentException.ThrowIfNullOrWhiteSpace(normalizedPackage);

        reportProgress?.Invoke(SessionStartProgress.QueueingAgentAction);
        // Runs synchronously before any process or port exists, so an exception here propagates
        // with nothing to clean up.
        deployAgent(normalizedSerial);

        reportProgress?.Invoke(SessionStartProgress.DeployingAgent);
        // The same socket name goes into the shell command and into the port forward, so both ends
        // meet on one socket.
        var consoleSocketName = AdbPortForwarder.BuildLocalAbstractSocketName(normalizedSerial);
        diagnosticTrace?.Invoke(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1380121245), androidTransport, consoleSocketName));
        var command = commandBuilder.Build(normalizedSerial, options.NormalizedGpuCounterBackend, consoleSocketName);
        diagnosticTrace?.Invoke(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1460609609), command));
        var processSession = processSessionFactory.StartShell(normalizedSerial, command);
        // Cancellation disposes the shell process. The registration is released when the method
        // returns, so once a handle is returned, cancelling this token no longer affects the
        // process.
        using var cancellationRegistration = cancellationToken.Register(state => ((IAdbProcessSession)state!).Dispose(), processSession);
        ForwardedPortLease? forwardedPortLease = null;
        IAgentSessionTransport transport;
        try
        {
            // A missing forwarder throws inside the try, so the shell process gets the same
            // cleanup as any other setup failure.
            var forwarder = portForwarder ?? throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1492295738));
            var localPort = localPortFactory();
            diagnosticTrace?.Invoke(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1356951148), localPort, consoleSocketName));
            forwardedPortLease = forwarder.ForwardToLocalAbstract(normalizedSerial, localPort, consoleSocketName);
            diagnosticTrace?.Invoke(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1381096921), forwardedPortLease.LocalUri, forwardedPortLease.DeviceEndpoint));
            diagnosticTrace?.Invoke(ClientInvariantResourceRuntime.Get(1441828541));
            transport = CreateTransport(forwardedPortLease);
            diagnosticTrace?.Invoke(ClientInvariantResourceRuntime.Get(1457823558));
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested)
        {
            // When cancellation was requested, the failure is rewrapped as
            // OperationCanceledException with the original as inner exception, after releasing the
            // lease and process.
            forwardedPortLease?.Dispose();
            processSession.Dispose();
            throw new OperationCanceledException(ClientInvariantResourceRuntime.Get(1595091090), exception, cancellationToken);
        }
        catch (Exception exception)
        {
            // Other setup failures are traced by type and message, then rethrown unchanged after
            // the same cleanup.
            diagnosticTrace?.Invoke(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1669342569), exception.GetType().Name, exception.Message));
            forwardedPortLease?.Dispose();
            processSession.Dispose();
            throw;
        }
        // These locals are captured by the local functions and the handle delegates, so those see
        // values assigned later, such as the session id and pump.
        var resourcesDisposed = 0;
        SamplePump? samplePump = null;
        var sessionId = string.Empty;
        // Stays 0 until the handle is built, which keeps pump failures during startup away from
        // onUnexpectedPumpFailure.
        var startupCompleted = 0;
        void AbortResources()
        {
            // The atomic exchange lets the cancellation path, the pump failure handler and the
            // handle delegates all call this while teardown runs only once.
            if (Interlocked.Exchange(ref resourcesDisposed, 1) != 0)
            {
                return;
            }

            // The nested finally blocks release the lease and then the process even when an
            // earlier Dispose throws.
            try
            {
                transport.Dispose();
            }
            finally
            {
                try
                {
                    forwardedPortLease?.Dispose();
                }
                finally
                {
                    processSession.Dispose();
                }
            }
        }

        void AbortStartedResources()
        {
            AbortResources();
            // Waits for the pump, if one was started, only after the resources have been released.
            samplePump?.WaitForCompletion(true);
        }

        void HandleUnexpectedPumpFailure(Exception exception)
        {
            diagnosticTrace?.Invoke(string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1323042761),
                sessionId,
                exception.GetType().Name,
                exception.Message));
            try
            {
                AbortStartedResources();
            }
            finally
            {
                // Before startup completes, the failure is left to StartSession's own error paths
                // instead of the callback.
                if (Volatile.Read(ref startupCompleted) != 0)
                {
                    onUnexpectedPumpFailure?.Invoke(sessionId, exception);
                }
            }
        }

        // Capability parsing reads the hello line the transport received when it was created. A
        // failed parse returns a Failed attempt instead of throwing, and AbortResources is enough
        // because no pump exists yet.
        var capabilityResult = CapabilityParser.Parse(transport.InitialHelloLine);
        if (!capabilityResult.IsSuccess)
        {
            AbortResources();
            return SessionStartAttempt.Failed(capabilityResult);
        }

        if (capabilityResult.Capability is not null)
        {
            // The result is rebuilt only when priming yields data, copying every other field and
            // attaching that data.
            var initialSemanticData = semanticSampleEnricher.PrimeCapability(capabilityResult.Capability);
            if (initialSemanticData.Count > 0)
            {
                capabilityResult = new SessionStartResult(
                    capabilityResult.IsSuccess,
                    capabilityResult.Capability,
                    capabilityResult.RawOutput,
                    capabilityResult.ErrorText,
                    initialSemanticData);
            }
        }

        // Before this assignment, traces from HandleUnexpectedPumpFailure would show an empty
        // session id.
        sessionId = sessionIdFactory();
        try
        {
            var samplingFlags = ToProtocolSamplingFlags(options.SamplingSelection);
            diagnosticTrace?.Invoke(string.Format(
                CultureInfo.CurrentCulture,
                ClientInvariantResourceRuntime.Get(1332773939),
                samplingFlags));
            transport.SendStartSession(
                sessionId,
                normalizedPackage,
                DefaultSampleHz,
                DefaultGraphicsHz,
                samplingFlags,
                options.AdrenoCounterRequestSpecs,
                options.NormalizedTargetProcessName);
            reportProgress?.Invoke(SessionStartProgress.AgentStartAccepted);
            // Without a sample callback no pump starts and there is no initial wait, so the
            // handle's samplePump calls do nothing.
            if (onSample is not null)
            {
                samplePump = SamplePump.Start(
                    transport,
                    onSample,
                    onScreenshot,
                    semanticSampleEnricher,
                    diagnosticTrace,
                    HandleUnexpectedPumpFailure);
                // Blocks until a first sample, the initial timeout or cancellation.
                samplePump.WaitForSample(initialSampleTimeout, cancellationToken);
            }
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested)
        {
            // A pump may already be running here, so the started-resources abort also waits for
            // it.
            AbortStartedResources();
            throw new OperationCanceledException(ClientInvariantResourceRuntime.Get(1595091090), exception, cancellationToken);
        }
        catch
        {
            AbortStartedResources();
            throw;
        }

        // The handle receives five delegates: two stop variants, a manual screenshot, a live
        // preview start and a screenshot stop.
        var handle = new SessionHandle(
            () =>
            {
                // In this stop variant teardown runs after a successful stop message or a shutdown
                // transport failure; any other exception propagates before teardown.
                samplePump?.RequestStop();
                try
                {
                    transport.SendStopSession(sessionId);
                    AbortStartedResources();
                }
                catch (Exception exception) when (IsTransportFailureDuringShutdown(exception))
                {
                    AbortStartedResources();
                }
            },
            () =>
            {
                // In this stop variant teardown sits in finally, so it runs for every outcome,
                // while only shutdown transport failures are swallowed.
                samplePump?.RequestStop();
                try
                {
                    transport.SendStopSession(sessionId);
                    return;
                }
                catch (Exception exception) when (IsTransportFailureDuringShutdown(exception))
                {
                    return;
                }
                finally
                {
                    AbortStartedResources();
                }
            },
            () => transport.SendScreenshotRequest(
                sessionId,
                ScreenshotMode.Manual,
                0,
                ScreenshotKind.FullDisplay,
                ScreenshotImageFormat.Png,
                100,
                0),
            () => transport.SendScreenshotRequest(
                sessionId,
                ScreenshotMode.Live,
                1000,
                ScreenshotKind.FullDisplay,
                ScreenshotImageFormat.Jpeg,
                LivePreviewMaxQuality,
                LivePreviewWidth),
            () => transport.SendScreenshotStop(sessionId));
        // Set only after the handle exists; from here on, pump failures are reported through
        // onUnexpectedPumpFailure.
        Volatile.Write(ref startupCompleted, 1);
        // If ThrowIfFailed throws, the exception leaves StartSession and the handle just built is
        // never returned.
        samplePump?.ThrowIfFailed();

        return SessionStartAttempt.Started(capabilityResult, handle);
    }

    private int ToProtocolSamplingFlags(SamplingSelection selection)
    {
        // All is sent as 0; any other selection is sent as its numeric enum value unchanged.
        return (selection == SamplingSelection.All) ? 0 : (int)selection;
    }

    private IAgentSessionTransport CreateTransport(ForwardedPortLease lease)
    {
        // The fallback connects to a host name read from resources on the lease's local port.
        return socketTransportFactory is not null
            ? socketTransportFactory(lease)
            : ProtobufSocketSessionTransport.Connect(ClientInvariantResourceRuntime.Get(1688517246), lease.LocalPort);
    }

    private static int AllocateAvailableLocalTcpPort()
    {
        // Binding port 0 lets the OS choose a free loopback port. The listener is disposed on
        // return, so the port is free for the forwarder to use.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static bool IsTransportFailureDuringShutdown(Exception exception)
    {
        // Disposed objects, IO and socket errors, or any exception wrapping a SocketException,
        // count as expected shutdown failures.
        return exception is ObjectDisposedException
            or IOException
            or SocketException
            || exception.InnerException is SocketException;
    }
}
