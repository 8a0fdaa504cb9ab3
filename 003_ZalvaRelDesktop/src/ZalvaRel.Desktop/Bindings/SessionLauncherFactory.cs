/*
 * Builds a RemoteSessionLauncher that wires ADB, perf-semantic enrichment and the callbacks
 * feeding samples, screenshots and failures into the session store. The sample and failure
 * callbacks share one registration slot, changed only through compare-and-swap helpers. Store
 * changes are not made inside the callbacks; they are queued through a RefreshCoordinator built on
 * the dispatcher. Each sample is appended to the session log, enriched and then queued together
 * with the timeline generation captured when its session first registered. Progress logging covers
 * only each session's first sample. A failure unregisters its session, and HandleSessionFailure
 * queues a guarded teardown.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Threading;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Android.Adb;
using ZalvaRel.Infrastructure.Android.Deployment;
using ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;
using ZalvaRel.Infrastructure.Storage;
using SessionExport;

namespace JsonContexts;

internal static class SessionLauncherFactory
{
    /// <summary>
    /// Given to RefreshCoordinator as its interval.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(150);

    public static RemoteSessionLauncher CreateLauncher(
        AgentArtifactLayout layout,
        Action<string> diagnosticTrace,
        SessionLogFileAppender sessionLogAppender,
        SessionStore sessionStore,
        SessionRunner sessionRunner,
        Dispatcher dispatcher,
        Action refreshRequested,
        string perfSemanticRoot,
        string adbPath)
    {
        AdbCommandRunner commandRunner = new(adbPath);
        PerfSemanticRuntime perfSemanticRuntime = new(perfSemanticRoot);
        RefreshCoordinator refreshCoordinator = new(dispatcher, refreshRequested, RefreshInterval, Logger.Write);
        // Captured by both the sample and failure lambdas. It holds the current session ID and its
        // timeline generation, and changes only through GetOrRegisterSession and
        // TryUnregisterSession.
        SessionRegistration? sessionRegistration = null;

        IAdrenoDynamicSemanticResolver dynamicResolver;
        // The metrics-API resolver is used only on Windows; other platforms get the shared no-op
        // instance.
        if (OperatingSystem.IsWindows())
        {
            dynamicResolver = new WindowsMetricsApiDynamicSemanticResolver(perfSemanticRuntime);
        }
        else
        {
            dynamicResolver = NoOpAdrenoDynamicSemanticResolver.Instance;
        }

        dynamicResolver.DiagnosticTrace = Logger.Write;

        return new RemoteSessionLauncher(
            diagnosticTrace,
            new AdbProcessSessionFactory(adbPath),
            sample =>
            {
                // The first sample of a new session ID registers it with the store's current
                // generation. Later samples reuse that generation even if the store's generation
                // moves on.
                SessionRegistration registration = GetOrRegisterSession(ref sessionRegistration, sample.SessionId, sessionStore.TimelineGeneration, out bool isFirstSample);
                if (isFirstSample)
                {
                    Logger.Write(string.Format(
                        CultureInfo.CurrentCulture,
                        ClientInvariantResourceRuntime.Get(1427341989),
                        sample.SessionId,
                        sample.RelativeMs,
                        FormatCounter(sample.GpuCounters, ClientInvariantResourceRuntime.Get(1672504938)),
                        FormatCounter(sample.GpuCounters, ClientInvariantResourceRuntime.Get(1499098672))));
                }

                long timelineGeneration = registration.TimelineGeneration;
                if (isFirstSample)
                {
                    Logger.Write(ClientInvariantResourceRuntime.Get(1388763597));
                }

                bool appended = sessionLogAppender.TryAppendSample(sample);
                if (isFirstSample)
                {
                    Logger.Write(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1668680906), appended));
                }

                // Enrichment receives whether the append succeeded and whether the log appender is
                // disabled. The enriched sample replaces the local before the queued lambda
                // captures it.
                sample = RuntimeGpuDiagnosticsEnricher.Enrich(sample, appended, sessionLogAppender.IsDisabled);
                if (isFirstSample)
                {
                    Logger.Write(ClientInvariantResourceRuntime.Get(1504617420));
                }

                // Recording is deferred to the coordinator and passes the generation captured at
                // registration, not the store's value at run time.
                refreshCoordinator.Enqueue(
                    () =>
                    {
                        if (isFirstSample)
                        {
                            Logger.Write(ClientInvariantResourceRuntime.Get(1428877504));
                        }

                        sessionStore.RecordSample(sample, timelineGeneration);
                        if (isFirstSample)
                        {
                            Logger.Write(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1416316981), sessionStore.Samples.Count));
                        }
                    },
                    isFirstSample ? ClientInvariantResourceRuntime.Get(1461881862) : null);
            },
            screenshot =>
            {
                // Screenshots bypass registration and take the store's generation as it is when
                // the screenshot arrives.
                long timelineGeneration = sessionStore.TimelineGeneration;
                refreshCoordinator.Enqueue(() => sessionStore.RecordScreenshot(screenshot, timelineGeneration), null);
            },
            new PerfSemanticGpuSemanticSampleEnricher(perfSemanticRuntime, dynamicResolver, null, null),
            layout.ConsoleCommandTemplate,
            null,
            Logger.Write,
            null,
            new AdbPortForwarder(commandRunner),
            null,
            null,
            (sessionId, exception) =>
            {
                Logger.Write(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1443920696), sessionId, exception.GetType().Name, exception.Message));
                // A failure whose session is not the one registered is only logged. That covers a
                // session already unregistered or replaced.
                if (!TryUnregisterSession(ref sessionRegistration, sessionId, out SessionRegistration? registration))
                {
                    return;
                }

                HandleSessionFailure(exception, registration.TimelineGeneration, sessionStore, sessionRunner, sessionLogAppender, refreshCoordinator);
            },
            null);
    }

    /// <summary>
    /// Queued work does nothing if the store's generation has changed or no session is active. This
    /// keeps a late failure from ending a newer session.
    /// </summary>
    internal static void HandleSessionFailure(
        Exception exception,
        long expectedTimelineGeneration,
        SessionStore sessionStore,
        SessionRunner sessionRunner,
        SessionLogFileAppender sessionLogAppender,
        RefreshCoordinator refreshCoordinator)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(sessionStore);
        ArgumentNullException.ThrowIfNull(sessionRunner);
        ArgumentNullException.ThrowIfNull(sessionLogAppender);
        ArgumentNullException.ThrowIfNull(refreshCoordinator);

        refreshCoordinator.Enqueue(
            () =>
            {
                if (sessionStore.TimelineGeneration != expectedTimelineGeneration || !sessionRunner.HasActiveSession)
                {
                    return;
                }

                // The active session is cleared before capture ends. The finally block still marks
                // the store failed if EndSessionCapture throws.
                sessionRunner.ClearActiveSession();
                try
                {
                    sessionLogAppender.EndSessionCapture();
                }
                finally
                {
                    sessionStore.MarkFailed(BuildFailureMessage(exception), sessionStore.LastCapabilityText);
                }
            },
            ClientInvariantResourceRuntime.Get(1482341613));
    }

    /// <summary>
    /// Reads the slot and returns it if it already holds this session ID. Otherwise it tries to
    /// swap in a new registration, replacing any other session's, and retries if another thread
    /// changed the slot first. Only the thread whose swap succeeds gets isNewRegistration true.
    /// </summary>
    private static SessionRegistration GetOrRegisterSession(ref SessionRegistration? currentRegistration, string sessionId, long timelineGeneration, out bool isNewRegistration)
    {
        SessionRegistration? observed;
        SessionRegistration candidate;
        do
        {
            observed = Volatile.Read(ref currentRegistration);
            if (observed is not null && string.Equals(observed.SessionId, sessionId, StringComparison.Ordinal))
            {
                isNewRegistration = false;
                return observed;
            }

            candidate = new SessionRegistration(sessionId, timelineGeneration);
        }
        while (!ReferenceEquals(Interlocked.CompareExchange(ref currentRegistration, candidate, observed), observed));

        isNewRegistration = true;
        return candidate;
    }

    /// <summary>
    /// Clears the slot only while it holds this session ID, retrying on contention. It returns
    /// false when the slot is empty or holds another session.
    /// </summary>
    private static bool TryUnregisterSession(ref SessionRegistration? currentRegistration, string sessionId, [NotNullWhen(true)] out SessionRegistration? registration)
    {
        SessionRegistration? observed;
        do
        {
            observed = Volatile.Read(ref currentRegistration);
            if (observed is null || !string.Equals(observed.SessionId, sessionId, StringComparison.Ordinal))
            {
                registration = null;
                return false;
            }
        }
        while (!ReferenceEquals(Interlocked.CompareExchange(ref currentRegistration, null, observed), observed));

        registration = observed;
        return true;
    }

    /// <summary>
    /// Walks the InnerException chain and keeps non-blank messages. For example, outer "A" with
    /// inner "B" gives "A", then a newline, a localized prefix and "B". With no messages, the outer
    /// exception's type name is used instead.
    /// </summary>
    private static string BuildFailureMessage(Exception exception)
    {
        List<string> messages = [];
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(current.Message))
            {
                messages.Add(current.Message);
            }
        }

        string details = messages.Count == 0
            ? exception.GetType().Name
            : string.Join(Environment.NewLine + Localizer.Service.Get(128664699), messages);
        return Localizer.Service.Format(208079180, new object[] { Environment.NewLine, details });
    }

    /// <summary>
    /// A null dictionary or missing counter gives a placeholder resource string. Otherwise the
    /// value is formatted with a resource format string under the current culture.
    /// </summary>
    private static string FormatCounter(IReadOnlyDictionary<string, double>? counters, string counterName)
    {
        if (counters is null || !counters.TryGetValue(counterName, out double value))
        {
            return ResourceLookup.GetString(1566581133);
        }

        return value.ToString(ClientInvariantResourceRuntime.Get(1416765596));
    }

    /// <summary>
    /// Pairs a session ID with the store's timeline generation at that session's first sample.
    /// </summary>
    private sealed record SessionRegistration(string SessionId, long TimelineGeneration);
}
