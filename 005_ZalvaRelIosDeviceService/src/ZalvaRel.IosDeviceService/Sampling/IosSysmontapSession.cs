/*
 * Gathers per-app and system metrics from a device identified by its UDID. It opens a device
 * service stream, does a message handshake, opens a sampling channel and reads sampled frames
 * until the target app's process can be found. Sample either runs a one-shot probe
 * (SampleIndependent), which tries bootstrap services and then tunnel attempts and returns the
 * first snapshot holding per-process data, or hands the work to a background LiveSessionWorker
 * that keeps one stream open and publishes throttled snapshots for later calls to read. Both paths
 * share frame decoding, payload projection, process selection by alias or pid, and transfer-rate
 * computation. Rate baselines live in instance fields under a lock and are reset when the session
 * or target process changes. Progress counters are recorded per session, and frame-level tracing
 * goes to standard error when an environment variable enables it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Capture;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Sampling;
using ZalvaRel.IosDeviceService.Contracts;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.Contracts.Resources;

namespace Adapters;

/// <summary>
/// Holds per-instance mutable state: alias cache, rate baselines, the shared-failure flag and the
/// live worker. Independent samples from one instance share those rate baselines, so rates are
/// computed across calls and not within one call.
/// </summary>
internal sealed class SysmonTapSampler : IDisposable
{
    private const string SysmontapChannel = "ios_csharp_native.sysmontap";
    private const string DeviceInfoChannel = "com.apple.instruments.server.services.deviceinfo";
    /// <summary>
    /// Both thresholds are 3, so a system-only Explore returns on its third decodable sample
    /// whether or not an earlier sample completed.
    /// </summary>
    private const int CompletedSampleCommitThreshold = 3;
    private const int InitialSampleCommitThreshold = 3;
    /// <summary>
    /// Bootstrap services tried in order by the first phase of SampleIndependent. The third entry
    /// uses the same resource id as the tunnel channel in the second phase.
    /// </summary>
    private static readonly string[] BootstrapServiceNames =
    [
        ClientInvariantResourceRuntime.Get(1608786122),
        ClientInvariantResourceRuntime.Get(1446800456),
        ClientInvariantResourceRuntime.Get(1460844079)
    ];
    /// <summary>
    /// Arguments attached to every capabilities request sent during the handshake. The keys use an
    /// ordinal comparer, and every value is a boxed long, so the encoder sees integer types.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> StartArguments = new Dictionary<string, object?>(StringComparer.Ordinal)
    {
        [ClientInvariantResourceRuntime.Get(1312170938)] = 0L,
        [ClientInvariantResourceRuntime.Get(1570150207)] = 1L,
        [ClientInvariantResourceRuntime.Get(1632666516)] = 1L
    };
    /// <summary>
    /// Channel identifiers sent as a text request on channel 1 once the sampling channel is open.
    /// Every loop shown takes the entry at index 0.
    /// </summary>
    private static readonly string[] RsdChannelIdentifiers =
    [
        ClientInvariantResourceRuntime.Get(1673307713),
        ClientInvariantResourceRuntime.Get(1304073278),
        ClientInvariantResourceRuntime.Get(1527883269)
    ];
    /// <summary>
    /// Throttle for unforced publishes in PublishSnapshot: a later snapshot is dropped if it
    /// arrives less than 500 ms after the last one published.
    /// </summary>
    private static readonly TimeSpan MinimumProjectionPublishInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Alias sets keyed by UDID and bundle id. Entries are never removed, so an app's alias set is
    /// resolved once per instance, even when the device app list fails.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlySet<string>> _aliasCache = new(StringComparer.Ordinal);
    private readonly IAppleDeviceQuery _query;
    /// <summary>
    /// Opens a service by UDID and name with a session timeout, runs the reader on the resulting
    /// stream and returns the reader's snapshot. The public constructor binds this to
    /// ExchangeService.
    /// </summary>
    private readonly Func<string, string, TimeSpan, Func<Stream, IosMetricSnapshot>, IosMetricSnapshot> _rsd;
    /// <summary>
    /// Used for the tunnel attempts in SampleIndependent and for every pass of RunSharedSampling.
    /// </summary>
    private readonly ServiceOpener _serviceOpener;
    /// <summary>
    /// Guards replacement and disposal of _activeProjectionSession.
    /// </summary>
    private readonly object _sessionLock = new();
    /// <summary>
    /// Serializes AttachTransferRates, because the live worker thread and direct Sample calls can
    /// both update the rate baselines.
    /// </summary>
    private readonly object _transferRateLock = new();
    /// <summary>
    /// When true, every mode except ProbeSampling is served from the long-lived LiveSessionWorker.
    /// </summary>
    private readonly bool _useSessionReuse;
    /// <summary>
    /// Clock for rate computation only, in Unix milliseconds. The throttle in PublishSnapshot reads
    /// DateTimeOffset.UtcNow instead.
    /// </summary>
    private readonly Func<long> _currentTimeUnixMs;
    /// <summary>
    /// Static caps on trace output, shared by all instances for the life of the process and updated
    /// with Interlocked so concurrent sessions count correctly.
    /// </summary>
    private static int _payloadShapeLogCount;
    private static int _payloadCandidateLogCount;
    private static int _payloadDumpLogCount;
    /// <summary>
    /// Session whose baselines the rate fields below hold. A different session id resets every
    /// baseline.
    /// </summary>
    private string? _rateSessionId;
    /// <summary>
    /// Network baselines: timestamp and cumulative byte count from the previous sample, for send
    /// and receive separately.
    /// </summary>
    private long? _networkSendTimeMs;
    private long? _networkReceiveTimeMs;
    private long? _networkReceiveBytes;
    private long? _networkSendBytes;
    /// <summary>
    /// Session plus process id that the disk baselines belong to. A change of target process resets
    /// only the disk fields.
    /// </summary>
    private string? _processRateKey;
    private long? _diskReadTimeMs;
    private long? _diskWriteTimeMs;
    private long? _diskReadBytes;
    private long? _diskWriteBytes;
    /// <summary>
    /// Set once a system-only Explore reaches its commit threshold. It selects which threshold
    /// later calls use.
    /// </summary>
    private bool _hasCompletedSample;
    /// <summary>
    /// Volatile because SampleIndependent can run on several threads. Once it is true, the
    /// bootstrap phase is skipped and only tunnel attempts run.
    /// </summary>
    private volatile bool _sharedFailureTripped;
    /// <summary>
    /// Current background worker, or null. It is read and replaced only under _sessionLock.
    /// </summary>
    private LiveSessionWorker? _activeProjectionSession;

    /// <summary>
    /// Production entry point: binds the raw service exchange, a fresh ServiceOpener, session reuse
    /// on, and the system clock.
    /// </summary>
    public SysmonTapSampler(IAppleDeviceQuery query)
        : this(query, ExchangeService, new ServiceOpener(), true, null)
    {
    }

    /// <summary>
    /// Test-facing constructor. Any null dependency throws before the instance is built, and an
    /// absent clock falls back to UTC milliseconds.
    /// </summary>
    internal SysmonTapSampler(
        IAppleDeviceQuery query,
        Func<string, string, TimeSpan, Func<Stream, IosMetricSnapshot>, IosMetricSnapshot> rsd,
        ServiceOpener serviceOpener,
        bool useSessionReuse = false,
        Func<long>? currentTimeUnixMs = null)
    {
        _query = query ?? throw new ArgumentNullException(nameof(query));
        _rsd = rsd ?? throw new ArgumentNullException(nameof(rsd));
        _serviceOpener = serviceOpener ?? throw new ArgumentNullException(nameof(serviceOpener));
        _useSessionReuse = useSessionReuse;
        _currentTimeUnixMs = currentTimeUnixMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Same as the main internal constructor, with session reuse forced off, so every Sample call
    /// runs a fresh probe.
    /// </summary>
    internal SysmonTapSampler(
        IAppleDeviceQuery query,
        Func<string, string, TimeSpan, Func<Stream, IosMetricSnapshot>, IosMetricSnapshot> rsd,
        Func<long>? currentTimeUnixMs = null)
        : this(query, rsd, new ServiceOpener(), false, currentTimeUnixMs)
    {
    }

    /// <summary>
    /// Validates that UDID and bundle id are non-blank, then routes the call. ProbeSampling always
    /// gets a fresh independent probe, even when reuse is on.
    /// </summary>
    public IosMetricSnapshot Sample(IosSamplingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(context.Udid);
        ArgumentException.ThrowIfNullOrWhiteSpace(context.BundleId);
        if (_useSessionReuse && context.Mode != IosCollectionMode.ProbeSampling)
        {
            return SampleReusingProjectionSession(context);
        }

        return SampleIndependent(context);
    }

    /// <summary>
    /// Stops the background worker, if any. Later reuse-mode Sample calls start a new worker
    /// because the field is null.
    /// </summary>
    public void Dispose()
    {
        lock (_sessionLock)
        {
            _activeProjectionSession?.Dispose();
            _activeProjectionSession = null;
        }
    }

    /// <summary>
    /// Returns the latest snapshot from a shared worker, so frequent polls do not each open a
    /// device connection.
    /// </summary>
    private IosMetricSnapshot SampleReusingProjectionSession(IosSamplingContext context)
    {
        LiveSessionWorker session;
        lock (_sessionLock)
        {
            // A worker is replaced when none exists, when the device or bundle differs, or when
            // its task has faulted. A new session id alone keeps the existing worker.
            if (_activeProjectionSession is null || !_activeProjectionSession.Matches(context) || _activeProjectionSession.IsFaulted)
            {
                _activeProjectionSession?.Dispose();
                // Alias resolution runs under the lock here, so the first call for an app may wait
                // on the device app list before the worker starts.
                _activeProjectionSession = new LiveSessionWorker(this, context, ResolveAliasSet(context));
                _activeProjectionSession.Start();
            }

            session = _activeProjectionSession;
        }

        // Read outside _sessionLock. If the worker is swapped meanwhile, this returns the old
        // worker's last snapshot or the placeholder.
        return session.GetSnapshot(context.SessionId);
    }

    /// <summary>
    /// Runs up to three bootstrap attempts, then two tunnel attempts, returning the first snapshot
    /// that has per-process data. If none has it, the best partial snapshot from MergePreferred is
    /// returned. If every attempt threw, an Unavailable snapshot carrying the last failure's
    /// telemetry is returned.
    /// </summary>
    private IosMetricSnapshot SampleIndependent(IosSamplingContext context)
    {
        ProgressMark(context, ClientInvariantResourceRuntime.Get(1326374531), 10);
        IReadOnlySet<string> aliases = ResolveAliasSet(context);
        ProgressMark(context, ClientInvariantResourceRuntime.Get(1343003814), 11, null, new Dictionary<string, double>(StringComparer.Ordinal) { [ClientInvariantResourceRuntime.Get(1667209180)] = aliases.Count });
        Exception? lastError = null;
        ProbeTelemetry? lastTelemetry = null;
        int attemptOrdinal = 0;
        IosMetricSnapshot? bestPending = null;
        // Skipped while the tunnel phase of an earlier call has completed, so later calls go
        // straight to the tunnel.
        if (!_sharedFailureTripped)
        {
            for (var serviceIndex = 0; serviceIndex < BootstrapServiceNames.Length; serviceIndex++)
            {
                string bootstrapServiceName = BootstrapServiceNames[serviceIndex];
                // Math.Min(1, …) limits each bootstrap service to the first channel identifier,
                // and the inner foreach only tries the capabilities-first order, so this phase
                // makes at most three attempts.
                for (var channelIndex = 0; channelIndex < Math.Min(1, RsdChannelIdentifiers.Length); channelIndex++)
                {
                    string channelIdentifier = RsdChannelIdentifiers[channelIndex];
                    foreach (var publishCapabilitiesFirst in new[] { true })
                    {
                        attemptOrdinal++;
                        // Explore receives a copy of this struct, so its updates do not flow back.
                        // The telemetry recorded on failure is therefore this initial Handshake
                        // state, apart from the stage remap.
                        var replyTelemetry = new ProbeTelemetry(attemptOrdinal, serviceIndex, channelIndex, publishCapabilitiesFirst, bootstrapServiceName, channelIdentifier, SampleStage.Handshake, 0, 0, 0, false, false, false, false, false, 0, 0);
                        // Cancelled on failure. The stream's registration then disposes the
                        // stream, which unblocks a read still running after RunWithTimeout gave
                        // up.
                        var attemptCancellation = new CancellationTokenSource();
                        try
                        {
                            TraceAttempt(ClientInvariantResourceRuntime.Get(1309214838), replyTelemetry);
                            ProgressMark(context, ClientInvariantResourceRuntime.Get(1553863069), 20, replyTelemetry);
                            // Outer limit of 4 s around a 3 s session timeout. On timeout the
                            // operation keeps running on its pool thread until the stream disposal
                            // ends it.
                            var exploratory = RunWithTimeout(
                                context.SessionId,
                                ClientInvariantResourceRuntime.Get(1309214838),
                                28,
                                replyTelemetry,
                                TimeSpan.FromSeconds(4),
                                () => _rsd(context.Udid, bootstrapServiceName, TimeSpan.FromSeconds(3), stream =>
                                {
                                    using var registration = attemptCancellation.Token.Register(stream.Dispose);
                                    return Explore(stream, aliases, replyTelemetry, channelIdentifier, publishCapabilitiesFirst, context.SessionId);
                                }));
                            // Success on the bootstrap path clears the shared-failure flag, so the
                            // next call tries bootstrap services again.
                            if (HasUsefulObservation(exploratory))
                            {
                                _sharedFailureTripped = false;
                                return exploratory;
                            }

                            // Keeps the better of the partial results so far, for return if
                            // nothing better arrives.
                            bestPending = MergePreferred(bestPending, exploratory);
                        }
                        catch (Exception ex)
                        {
                            attemptCancellation.Cancel();
                            TraceAttemptFailure(ClientInvariantResourceRuntime.Get(1309214838), replyTelemetry, ex);
                            ProgressMark(context, ClientInvariantResourceRuntime.Get(1668178914), 29, replyTelemetry, new Dictionary<string, double>(StringComparer.Ordinal)
                            {
                                [ClientInvariantResourceRuntime.Get(1309024848)] = 1,
                                [ClientInvariantResourceRuntime.Get(1677061109)] = ex.Message.Length
                            });
                            lastError = ex;
                            // Remaps a Completed stage to Faulted so a thrown attempt is never
                            // reported as completed. A Handshake stage passes through unchanged.
                            lastTelemetry = replyTelemetry with
                            {
                                FailureStage = replyTelemetry.FailureStage == SampleStage.Completed ? SampleStage.Faulted : replyTelemetry.FailureStage
                            };
                        }
                    }
                }
            }
        }

        // Tunnel phase: one service name, with both handshake orders tried in turn.
        var tunnelChannel = ClientInvariantResourceRuntime.Get(1460844079);
        var rsdChannelIdentifier = RsdChannelIdentifiers[0];
        foreach (var publishCapabilitiesFirst in new[] { true, false })
        {
            attemptOrdinal++;
            // A bootstrap index of 100 tags these attempts in counters, apart from the array
            // positions 0–2 of the bootstrap phase.
            var replyTelemetry = new ProbeTelemetry(attemptOrdinal, 100, 0, publishCapabilitiesFirst, tunnelChannel, rsdChannelIdentifier, SampleStage.Handshake, 0, 0, 0, false, false, false, false, false, 0, 0);
            var attemptCancellation = new CancellationTokenSource();
            try
            {
                TraceAttempt(ClientInvariantResourceRuntime.Get(1306790510), replyTelemetry);
                ProgressMark(context, ClientInvariantResourceRuntime.Get(1682118887), 30, replyTelemetry);
                // 60 s outer limit, much longer than the bootstrap attempts, with a 5 s open
                // timeout inside the opener.
                var snapshot = RunWithTimeout(
                    context.SessionId,
                    ClientInvariantResourceRuntime.Get(1306790510),
                    38,
                    replyTelemetry,
                    TimeSpan.FromSeconds(60),
                    () => _serviceOpener.Exchange(context.Udid, tunnelChannel, TimeSpan.FromSeconds(5), stream =>
                    {
                        using var registration = attemptCancellation.Token.Register(stream.Dispose);
                        return Explore(stream, aliases, replyTelemetry, rsdChannelIdentifier, publishCapabilitiesFirst, context.SessionId);
                    }));
                if (HasUsefulObservation(snapshot))
                {
                    // Any completed tunnel attempt sets the flag, useful or not, so later calls
                    // skip the bootstrap phase.
                    _sharedFailureTripped = true;
                    return snapshot;
                }

                _sharedFailureTripped = true;
                bestPending = MergePreferred(bestPending, snapshot);
            }
            catch (Exception ex)
            {
                attemptCancellation.Cancel();
                TraceAttemptFailure(ClientInvariantResourceRuntime.Get(1306790510), replyTelemetry, ex);
                ProgressMark(context, ClientInvariantResourceRuntime.Get(1667552814), 39, replyTelemetry, new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    [ClientInvariantResourceRuntime.Get(1309024848)] = 1,
                    [ClientInvariantResourceRuntime.Get(1677061109)] = ex.Message.Length
                });
                lastError = ex;
                lastTelemetry = replyTelemetry with
                {
                    FailureStage = replyTelemetry.FailureStage == SampleStage.Completed ? SampleStage.Faulted : replyTelemetry.FailureStage
                };
            }
        }

        // A partial snapshot is preferred over Unavailable, even when a later attempt threw.
        if (bestPending is not null)
        {
            return bestPending;
        }

        // Reached only when no attempt returned a snapshot, so the telemetry and error are those
        // of the last attempt that threw.
        return Unavailable(context.SessionId, lastTelemetry, lastError);
    }

    /// <summary>
    /// One-shot exchange on an open stream: handshake, channel setup, a sampling request, then
    /// frames are read until a result is ready. It returns on the first payload whose target
    /// process is found. Without a process, it returns once the commit threshold of system-only
    /// samples is reached. Read errors are thrown to the caller.
    /// </summary>
    private IosMetricSnapshot Explore(
        Stream stream,
        IReadOnlySet<string> aliases,
        ProbeTelemetry replyTelemetry,
        string channelIdentifier,
        bool publishCapabilitiesFirst,
        string sessionId)
    {
        // Bounds every blocking read below. Without timeouts, the read loops here end only when
        // the stream is disposed.
        ConfigureTimeouts(stream);
        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1564748920), 40, replyTelemetry);
        // Message ids start at 1 and rise with each request. ConsumeReplyFor and ReadMatchingReply
        // match replies by id, so every write must use messageId++.
        uint messageId = 1;
        var sampleCount = 0;
        var sampleCommitThreshold = _hasCompletedSample ? CompletedSampleCommitThreshold : InitialSampleCommitThreshold;
        IosMetricSnapshot? bestSnapshot = null;
        IReadOnlyDictionary<string, object?>? lastSystemPayload = null;

        // Order of sending capabilities and reading the greeting. SampleIndependent tries both
        // orders in its tunnel phase.
        if (publishCapabilitiesFirst)
        {
            ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1569505006), 41, replyTelemetry);
            WriteMessage(stream, PacketBuilder.CreateCapabilitiesRequest(messageId++, StartArguments));
            ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1653414069), 42, replyTelemetry);
            replyTelemetry = ConsumeReply(stream, replyTelemetry);
        }
        else
        {
            ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1653414069), 42, replyTelemetry);
            replyTelemetry = ConsumeReply(stream, replyTelemetry);
            ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1569505006), 41, replyTelemetry);
            WriteMessage(stream, PacketBuilder.CreateCapabilitiesRequest(messageId++, StartArguments));
        }

        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1483882811), 43, replyTelemetry);
        // Opens the sampling channel on channel code 2 and collects attribute names and pid
        // candidates. It never throws and falls back to defaults, so the steps below always run.
        var channel = OpenSysmontapChannel(stream, aliases, ref messageId, 2);
        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1588494820), 44, replyTelemetry, new Dictionary<string, double>(StringComparer.Ordinal) { [ClientInvariantResourceRuntime.Get(1492756247)] = channel.ProcessAttributes.Count, [ClientInvariantResourceRuntime.Get(1311144774)] = channel.SystemAttributes.Count, [ClientInvariantResourceRuntime.Get(1623986685)] = channel.PidCandidates.Count });
        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1526526523), 45, replyTelemetry);
        // Sends the channel identifier as a text request on channel 1, then waits for the reply
        // that carries this request's id.
        WriteMessage(stream, PacketBuilder.CreateTextRequest(messageId++, 1, channelIdentifier));
        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1430009904), 46, replyTelemetry);
        replyTelemetry = ConsumeReplyFor(stream, replyTelemetry, messageId - 1, SampleStage.ChannelReply);
        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1362246344), 47, replyTelemetry);
        // Sampling configuration built from the negotiated attribute lists. The same lists later
        // name the positional values in each sample.
        WriteMessage(stream, PacketBuilder.CreateBytesRequest(messageId++, 1, SnapshotRequestBuilder.BuildRequest(channel.ProcessAttributes, channel.SystemAttributes)));
        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1378565953), 48, replyTelemetry);
        // Final request on channel 1, written without waiting for a reply. Frames from then on are
        // read by the loop below.
        WriteMessage(stream, PacketBuilder.CreateRequest(messageId++, 1));
        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1577171993), 49, replyTelemetry);

        while (true)
        {
            Packet frame;
            try
            {
                // Read failures, including stream timeouts, are rethrown with the attempt ordinal,
                // which the caller records as the attempt's error.
                frame = PacketReader.ReadPacket(stream);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1452554163), replyTelemetry.AttemptOrdinal, ex.Message), ex);
            }
            // Each frame read counts toward the telemetry, even frames that are skipped below.
            replyTelemetry = replyTelemetry with
            {
                SampleFrameCount = replyTelemetry.SampleFrameCount + 1,
                LastMessageType = frame.PayloadHeader.MessageType,
                LastChannelCode = frame.Header.ChannelCode
            };
            ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1493073472), 50, replyTelemetry);
            TraceFrame(ClientInvariantResourceRuntime.Get(1606650531), replyTelemetry, frame);
            if (SelectorParser.TryParse(frame, out var methodCallName))
            {
                TraceSelector(ClientInvariantResourceRuntime.Get(1606650531), methodCallName, frame);
            }

            // Only frames with conversation index 0 are treated as samples. Replies to earlier
            // requests carry non-zero indexes and are skipped.
            if (frame.Header.ConversationIndex != 0)
            {
                continue;
            }

            // Undecodable or non-sample message types are counted as parse failures and skipped,
            // without ending the loop.
            if (!TryDecodePayload(frame, out var payload))
            {
                replyTelemetry = replyTelemetry with { PayloadParseFailures = replyTelemetry.PayloadParseFailures + 1 };
                ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1356618292), 51, replyTelemetry);
                continue;
            }

            TracePayload(frame, payload);

            // One frame can hold several dictionaries in nested lists. Each one is handled in
            // order until one produces a return.
            foreach (var entry in EnumeratePayloadCandidates(payload))
            {
                // Turns positional process and system values into name-keyed dictionaries, using
                // the attribute names from channel setup.
                var projectionPayload = MergeProjectionPayload(entry, channel.ProcessAttributes, channel.SystemAttributes);
                TracePayloadShape(projectionPayload, aliases);
                replyTelemetry = replyTelemetry with { PayloadParseSuccesses = replyTelemetry.PayloadParseSuccesses + 1 };

                // Pid candidates win over alias scoring. A score of 0 leaves ProcessId null, which
                // takes the system-only branch.
                var selectionBeforeSnapshot = SelectProcess(projectionPayload, aliases, channel.PidCandidates);
                var selectionCounters = BuildSelectionCounters(selectionBeforeSnapshot);
                ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1661415890), 52, replyTelemetry, selectionCounters);

                var processId = selectionBeforeSnapshot.ProcessId;
                // System-only branch: no process matched, so system-wide samples are collected
                // until the threshold is reached.
                if (string.IsNullOrWhiteSpace(processId))
                {
                    // Entries that yield no snapshot are skipped without counting toward the
                    // threshold.
                    if (!IosMetricSnapshotBuilder.TryBuildSnapshot(projectionPayload, out var ownProcessSnapshot)) continue;
                    sampleCount++;
                    var sampleCounters = new Dictionary<string, double>(selectionCounters, StringComparer.Ordinal)
                    {
                        [ClientInvariantResourceRuntime.Get(1356011718)] = sampleCount
                    };
                    ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1336672227), 53, replyTelemetry, sampleCounters);
                    bestSnapshot = DecorateDiagnostics(ownProcessSnapshot, selectionBeforeSnapshot);
                    // Remembered so a later process match can be merged over the latest system
                    // data.
                    lastSystemPayload = projectionPayload;
                    // With the threshold of 3, the first two usable system samples are kept and
                    // the third one returns.
                    if (sampleCount < sampleCommitThreshold) continue;
                    _hasCompletedSample = true;
                    ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1512153525), 54, replyTelemetry);
                    // The process id is null, so only network rates are computed and the disk
                    // baselines are reset.
                    var complete = AttachTransferRates(lastSystemPayload, bestSnapshot, sessionId, null);
                    return WithReplyDiagnostics(complete, replyTelemetry with { FailureStage = SampleStage.Completed });
                }

                ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1306948078), 60, replyTelemetry);
                // The process payload is laid over the last system payload, so system values fill
                // keys the process sample lacks and the process sample wins on shared keys.
                var combinedProjectionPayload = lastSystemPayload is null
                    ? projectionPayload
                    : MergeProjectionPayload(lastSystemPayload, projectionPayload);
                var diagnosticSnapshot = DecorateDiagnostics(IosMetricSnapshotBuilder.BuildSnapshot(combinedProjectionPayload, processId), selectionBeforeSnapshot);
                var publishedSnapshot = AttachTransferRates(combinedProjectionPayload, diagnosticSnapshot, sessionId, processId);
                return WithReplyDiagnostics(publishedSnapshot, replyTelemetry with { FailureStage = SampleStage.Completed });
            }
        }
    }

    /// <summary>
    /// Returns a new dictionary. Keys from processPayload overwrite keys from systemPayload, and
    /// neither input is changed.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> MergeProjectionPayload(
        IReadOnlyDictionary<string, object?> systemPayload,
        IReadOnlyDictionary<string, object?> processPayload)
    {
        var merged = new Dictionary<string, object?>(systemPayload, StringComparer.Ordinal);
        foreach (var item in processPayload)
        {
            merged[item.Key] = item.Value;
        }

        return merged;
    }

    /// <summary>
    /// Convenience overload that takes the session id from the context.
    /// </summary>
    private static void ProgressMark(IosSamplingContext context, string message, double progress, ProbeTelemetry? replyTelemetry = null, IReadOnlyDictionary<string, double>? extraCounters = null)
    {
        ProgressMark(context.SessionId, message, progress, replyTelemetry, extraCounters);
    }

    /// <summary>
    /// Records a progress step for the session, with the extra counters plus, when telemetry is
    /// given, one counter per telemetry field. Booleans become 1 or 0 and the stage becomes its
    /// enum integer.
    /// </summary>
    private static void ProgressMark(string sessionId, string message, double progress, ProbeTelemetry? replyTelemetry = null, IReadOnlyDictionary<string, double>? extraCounters = null)
    {
        // The extra counters are copied so the caller's dictionary is never changed.
        var counters = extraCounters is null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(extraCounters, StringComparer.Ordinal);

        if (replyTelemetry.HasValue)
        {
            var telemetry = replyTelemetry.Value;
            counters[ClientInvariantResourceRuntime.Get(1328675800)] = telemetry.AttemptOrdinal;
            counters[ClientInvariantResourceRuntime.Get(1633990487)] = telemetry.BootstrapServiceIndex;
            counters[ClientInvariantResourceRuntime.Get(1438518385)] = telemetry.ChannelIdentifierIndex;
            counters[ClientInvariantResourceRuntime.Get(1412928668)] = telemetry.PublishCapabilitiesFirst ? 1 : 0;
            counters[ClientInvariantResourceRuntime.Get(1544633362)] = (int)telemetry.FailureStage;
            counters[ClientInvariantResourceRuntime.Get(1543484832)] = telemetry.GreetingRead ? 1 : 0;
            counters[ClientInvariantResourceRuntime.Get(1458631725)] = telemetry.NotifyReplyRead ? 1 : 0;
            counters[ClientInvariantResourceRuntime.Get(1483883789)] = telemetry.ChannelReplyRead ? 1 : 0;
            counters[ClientInvariantResourceRuntime.Get(1679229385)] = telemetry.ConfigReplyRead ? 1 : 0;
            counters[ClientInvariantResourceRuntime.Get(1584596310)] = telemetry.StartReplyRead ? 1 : 0;
            counters[ClientInvariantResourceRuntime.Get(1630705007)] = telemetry.SampleFrameCount;
            counters[ClientInvariantResourceRuntime.Get(1534936431)] = telemetry.PayloadParseSuccesses;
            counters[ClientInvariantResourceRuntime.Get(1507242909)] = telemetry.PayloadParseFailures;
            counters[ClientInvariantResourceRuntime.Get(1693731029)] = telemetry.LastMessageType;
            counters[ClientInvariantResourceRuntime.Get(1481324697)] = telemetry.LastChannelCode;
        }

        PhaseTracker.Record(sessionId, message, progress, counters);
    }

    /// <summary>
    /// Runs the operation on the thread pool and waits up to the timeout. On time it returns the
    /// result or rethrows the original exception, since GetResult does not wrap it. Otherwise it
    /// records the timeout and throws TimeoutException while the operation keeps running.
    /// </summary>
    private static IosMetricSnapshot RunWithTimeout(
        string sessionId,
        string label,
        double progress,
        ProbeTelemetry telemetry,
        TimeSpan timeout,
        Func<IosMetricSnapshot> operation)
    {
        var task = Task.Run(operation);
        // Task.Delay's task is not cancelled when the operation finishes first. It just completes
        // later on its own.
        if (Task.WhenAny(task, Task.Delay(timeout)).GetAwaiter().GetResult() == task)
        {
            return task.GetAwaiter().GetResult();
        }

        // The timeout in milliseconds is recorded as a counter before throwing, so diagnostics
        // show which limit was hit.
        ProgressMark(
            sessionId,
            string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1306329782), label),
            progress,
            telemetry,
            new Dictionary<string, double>(StringComparer.Ordinal) { [ClientInvariantResourceRuntime.Get(1557138406)] = timeout.TotalMilliseconds });
        throw new TimeoutException(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1442514548), label, timeout.TotalMilliseconds));
    }

    /// <summary>
    /// Returns the cached alias set for this UDID and bundle id, building it on first use.
    /// </summary>
    internal IReadOnlySet<string> ResolveAliasSet(IosSamplingContext context)
    {
        var cacheKey = string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1365647534), context.Udid, context.BundleId);
        // ConcurrentDictionary may run this factory more than once under contention, though only
        // one result is kept. Any failure of ListApps is swallowed.
        return _aliasCache.GetOrAdd(cacheKey, _ =>
        {
            AppInfoDto? app = null;
            try
            {
                // Exact, case-sensitive bundle id match. When there is no match or the query
                // failed, aliases come from the bundle id alone.
                app = _query.ListApps(context.Udid).FirstOrDefault(candidate => string.Equals(candidate.BundleId, context.BundleId, StringComparison.Ordinal));
            }
            catch
            {
            }

            return BuildAliasSet(context.BundleId, app);
        });
    }

    /// <summary>
    /// Case-insensitive set of names the app's process might show. For bundle id "x.y.Notes" it
    /// contains "x.y.Notes" and "Notes", plus the display name, the display name with one resource
    /// substring removed, and the executable name when app info is present.
    /// </summary>
    private static IReadOnlySet<string> BuildAliasSet(string bundleId, AppInfoDto? app)
    {
        var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddAlias(aliases, bundleId);
        // The last dot-separated segment. A bundle id with no dot yields the whole id again, which
        // the set removes as a duplicate.
        AddAlias(aliases, bundleId.Split('.', StringSplitOptions.None).LastOrDefault());
        AddAlias(aliases, app?.DisplayName);
        AddAlias(aliases, app?.DisplayName?.Replace(StringTable.Text198(), string.Empty, StringComparison.Ordinal));
        AddAlias(aliases, app?.ExecutableName);
        return aliases;
    }

    /// <summary>
    /// Null, empty and whitespace values are skipped. Others are trimmed before adding, so scoring
    /// compares trimmed forms.
    /// </summary>
    private static void AddAlias(ISet<string> aliases, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        aliases.Add(value.Trim());
    }

    /// <summary>
    /// Chooses the process id to report from the processes entry, a dictionary keyed by process id.
    /// It returns an empty match when that entry is missing or not a dictionary, or when there are
    /// neither aliases nor pid candidates.
    /// </summary>
    internal static ProcessMatch SelectProcess(
        IReadOnlyDictionary<string, object?> payload,
        IReadOnlySet<string> aliases,
        IReadOnlySet<string> pidCandidates)
    {
        if (!payload.TryGetValue(ClientInvariantResourceRuntime.Get(1697933401), out var processesValue)
            || processesValue is not IReadOnlyDictionary<string, object?> processes
            || (aliases.Count == 0 && pidCandidates.Count == 0))
        {
            return new ProcessMatch(null, 0, pidCandidates.Count, false, 0);
        }

        // A pid candidate present in the sample wins at once with score 100. When several
        // candidates are present, the set's iteration order decides which one.
        foreach (var pid in pidCandidates)
        {
            if (processes.TryGetValue(pid, out _))
            {
                return new ProcessMatch(pid, processes.Count, pidCandidates.Count, true, 100);
            }
        }

        string? bestProcessId = null;
        var bestScore = 0;
        // Otherwise the highest alias score wins, and ties keep the first process seen. For
        // example, a 50 then a 100 picks the second, while two 50s pick the first.
        foreach (var process in processes)
        {
            if (process.Value is IReadOnlyDictionary<string, object?> values)
            {
                var score = ScoreProcessValues(values, aliases);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestProcessId = process.Key;
                }
            }
        }

        return new ProcessMatch(bestProcessId, processes.Count, pidCandidates.Count, false, bestScore);
    }

    /// <summary>
    /// Five selection counters attached to progress marks and snapshot diagnostics: process count,
    /// candidate count, candidate hit, best score, and whether a process was chosen.
    /// </summary>
    private static IReadOnlyDictionary<string, double> BuildSelectionCounters(ProcessMatch selection)
    {
        return new Dictionary<string, double>(StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1588523292)] = selection.ProcessCount,
            [ClientInvariantResourceRuntime.Get(1321315317)] = selection.PidCandidateCount,
            [ClientInvariantResourceRuntime.Get(1489080400)] = selection.PidCandidateHit ? 1 : 0,
            [ClientInvariantResourceRuntime.Get(1589440523)] = selection.BestAliasScore,
            [ClientInvariantResourceRuntime.Get(1380698531)] = string.IsNullOrWhiteSpace(selection.ProcessId) ? 0 : 1
        };
    }

    /// <summary>
    /// Background loop of LiveSessionWorker: each pass opens the tunnel service and streams until
    /// the stream fails or cancellation is requested. After a failure it records the error and
    /// retries 500 ms later. It runs until the token is cancelled.
    /// </summary>
    private void RunSharedSampling(
        IosSamplingContext context,
        IReadOnlySet<string> aliases,
        Action<IosMetricSnapshot> publishSnapshot,
        CancellationToken ct)
    {
        // Fixed telemetry for the shared path, with ordinal 1 and bootstrap index 100 like the
        // tunnel attempts. The same starting telemetry is reused on every reconnect.
        var replyTelemetry = new ProbeTelemetry(1, 100, 0, true, ClientInvariantResourceRuntime.Get(1460844079), RsdChannelIdentifiers[0], SampleStage.Handshake, 0, 0, 0, false, false, false, false, false, 0, 0);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                ProgressMark(context, ClientInvariantResourceRuntime.Get(1449783413), 70, replyTelemetry);
                _serviceOpener.Exchange(
                    context.Udid,
                    ClientInvariantResourceRuntime.Get(1460844079),
                    TimeSpan.FromSeconds(5),
                    stream =>
                    {
                        // The streaming Explore returns only when cancellation is requested, and
                        // it publishes through the callback. The Unavailable value just satisfies
                        // the opener's reader signature.
                        Explore(stream, aliases, replyTelemetry, RsdChannelIdentifiers[0], true, context.SessionId, publishSnapshot, ct);

                        return IosMetricSnapshot.Unavailable(StringTable.Text201(), ClientInvariantResourceRuntime.Get(1547593216));
                    });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation that matches this token ends the loop. Other
                // OperationCanceledExceptions fall to the general catch and are retried.
                break;
            }
            catch (Exception ex)
            {
                // The error is not rethrown, so faults inside a pass do not fault the worker's
                // task. The loop reconnects instead.
                ProgressMark(context, ClientInvariantResourceRuntime.Get(1310790062), 79, replyTelemetry, new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    [ClientInvariantResourceRuntime.Get(1309024848)] = 1,
                    [ClientInvariantResourceRuntime.Get(1677061109)] = ex.Message.Length
                });
            }

            if (!ct.IsCancellationRequested)
            {
                // Pause before reconnecting, so a device that keeps failing is not reopened in a
                // tight loop.
                Thread.Sleep(TimeSpan.FromMilliseconds(500));
            }
        }
    }

    /// <summary>
    /// Streaming form of Explore for the live worker. It runs the same handshake and channel setup,
    /// then publishes a snapshot per usable payload until the token is cancelled. Process samples
    /// are merged with the latest system sample, and system-only samples are re-published under the
    /// last matched process.
    /// </summary>
    private void Explore(
        Stream stream,
        IReadOnlySet<string> aliases,
        ProbeTelemetry replyTelemetry,
        string channelIdentifier,
        bool publishCapabilitiesFirst,
        string sessionId,
        Action<IosMetricSnapshot> publishSnapshot,
        CancellationToken ct)
    {
        ConfigureTimeouts(stream);
        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1385101319), 71, replyTelemetry);
        uint messageId = 1;
        // Despite the name, this holds the latest system-only payload, which is merged under
        // process payloads.
        IReadOnlyDictionary<string, object?>? lastMatchedProcessData = null;
        // The latest payload that matched a process, along with its selection. They let
        // system-only frames keep reporting that process.
        IReadOnlyDictionary<string, object?>? lastMatchedProcess = null;
        ProcessMatch? lastMatchedSelection = null;
        // MinValue makes the first unforced publish pass the 500 ms throttle.
        var lastProjectionPublish = DateTimeOffset.MinValue;

        if (publishCapabilitiesFirst)
        {
            ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1416240328), 72, replyTelemetry);
            WriteMessage(stream, PacketBuilder.CreateCapabilitiesRequest(messageId++, StartArguments));
            replyTelemetry = ConsumeReply(stream, replyTelemetry);
        }
        else
        {
            replyTelemetry = ConsumeReply(stream, replyTelemetry);
            ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1416240328), 72, replyTelemetry);
            WriteMessage(stream, PacketBuilder.CreateCapabilitiesRequest(messageId++, StartArguments));
        }

        // Checked after the handshake so a cancel during the greeting wait stops before channel
        // setup.
        ct.ThrowIfCancellationRequested();

        var channel = OpenSysmontapChannel(stream, aliases, ref messageId, 2);
        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1401065700), 73, replyTelemetry, new Dictionary<string, double>(StringComparer.Ordinal) { [ClientInvariantResourceRuntime.Get(1492756247)] = channel.ProcessAttributes.Count, [ClientInvariantResourceRuntime.Get(1311144774)] = channel.SystemAttributes.Count, [ClientInvariantResourceRuntime.Get(1623986685)] = channel.PidCandidates.Count });
        WriteMessage(stream, PacketBuilder.CreateTextRequest(messageId++, 1, channelIdentifier));
        replyTelemetry = ConsumeReplyFor(stream, replyTelemetry, messageId - 1, SampleStage.ChannelReply);
        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1404043321), 74, replyTelemetry);
        WriteMessage(stream, PacketBuilder.CreateBytesRequest(messageId++, 1, SnapshotRequestBuilder.BuildRequest(channel.ProcessAttributes, channel.SystemAttributes)));
        WriteMessage(stream, PacketBuilder.CreateRequest(messageId++, 1));
        ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1403402319), 75, replyTelemetry);

        // The token is checked only between frames, so a blocked read ends only when it times out
        // or the stream is closed.
        while (!ct.IsCancellationRequested)
        {
            Packet frame;
            try
            {
                // Read errors after cancellation become OperationCanceledException, so
                // RunSharedSampling exits quietly. Errors without cancellation propagate and cause
                // a reconnect.
                frame = PacketReader.ReadPacket(stream);
            }
            catch (Exception ex) when (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ClientInvariantResourceRuntime.Get(1565494464), ex, ct);
            }
            replyTelemetry = replyTelemetry with
            {
                SampleFrameCount = replyTelemetry.SampleFrameCount + 1,
                LastMessageType = frame.PayloadHeader.MessageType,
                LastChannelCode = frame.Header.ChannelCode
            };
            TraceFrame(ClientInvariantResourceRuntime.Get(1427528693), replyTelemetry, frame);
            // Non-zero conversation indexes are replies, not samples, and are skipped here as in
            // the one-shot Explore.
            if (frame.Header.ConversationIndex != 0)
            {
                continue;
            }

            if (!TryDecodePayload(frame, out var payload))
            {
                replyTelemetry = replyTelemetry with { PayloadParseFailures = replyTelemetry.PayloadParseFailures + 1 };
                ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1482021683), 76, replyTelemetry);
                continue;
            }

            TracePayload(frame, payload);

            foreach (var entry in EnumeratePayloadCandidates(payload))
            {
                // Checked per entry, since one frame can hold many entries.
                ct.ThrowIfCancellationRequested();
                var projectionPayload = MergeProjectionPayload(entry, channel.ProcessAttributes, channel.SystemAttributes);
                TracePayloadShape(projectionPayload, aliases);
                replyTelemetry = replyTelemetry with { PayloadParseSuccesses = replyTelemetry.PayloadParseSuccesses + 1 };

                var selection = SelectProcess(projectionPayload, aliases, channel.PidCandidates);
                ProgressMark(sessionId, ClientInvariantResourceRuntime.Get(1481607065), 77, replyTelemetry, BuildSelectionCounters(selection));

                // No process matched this entry. It is still used as system data.
                if (string.IsNullOrWhiteSpace(selection.ProcessId))
                {
                    if (!IosMetricSnapshotBuilder.TryBuildSnapshot(projectionPayload, out var systemLogSnapshot))
                    {
                        continue;
                    }

                    // Updated before publishing, so the merge below uses this newest system
                    // sample.
                    lastMatchedProcessData = projectionPayload;

                    // When a process matched earlier, the new system data is merged under the last
                    // process payload and published under the earlier selection. The publish is
                    // throttled, not forced.
                    if (lastMatchedProcess is not null && lastMatchedSelection is { } previousSelection && !string.IsNullOrWhiteSpace(previousSelection.ProcessId))
                    {
                        var mergedPayload = MergeProjectionPayload(lastMatchedProcessData, lastMatchedProcess);
                        PublishSnapshot(mergedPayload, previousSelection, sessionId, replyTelemetry, publishSnapshot, ref lastProjectionPublish, false);
                        continue;
                    }

                    // Before any process has matched, system snapshots are published. They are
                    // forced past the throttle only when they carry a total CPU value.
                    PublishSnapshot(projectionPayload, selection, sessionId, replyTelemetry, publishSnapshot, ref lastProjectionPublish, systemLogSnapshot.CpuTotalPercent.HasValue);
                    continue;
                }

                lastMatchedProcess = projectionPayload;
                lastMatchedSelection = selection;

                // Process matches are always published, forced past the throttle, with the latest
                // system data merged underneath when there is any.
                var resolvedProjectionPayload = lastMatchedProcessData is null ? projectionPayload : MergeProjectionPayload(lastMatchedProcessData, projectionPayload);
                PublishSnapshot(resolvedProjectionPayload, selection, sessionId, replyTelemetry, publishSnapshot, ref lastProjectionPublish, true);
            }
        }
    }

    /// <summary>
    /// Builds and publishes one snapshot unless the throttle rejects it. The throttle timestamp
    /// advances only when a snapshot is actually published, so a rejected or unbuildable payload
    /// does not delay the next one.
    /// </summary>
    private void PublishSnapshot(
        IReadOnlyDictionary<string, object?> projectionPayload,
        ProcessMatch sel,
        string sessionId,
        ProbeTelemetry tel,
        Action<IosMetricSnapshot> pub,
        ref DateTimeOffset lastT,
        bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        // Example: a publish at 1000 ms, then an unforced call at 1300 ms, returns early because
        // 300 ms is less than 500 ms.
        if (!force && now - lastT < MinimumProjectionPublishInterval) return;

        IosMetricSnapshot snapshot;
        // Without a process id, the payload must yield a system snapshot or nothing is published.
        if (string.IsNullOrWhiteSpace(sel.ProcessId))
        {
            if (!IosMetricSnapshotBuilder.TryBuildSnapshot(projectionPayload, out var systemSnapshot))
            {
                return;
            }

            snapshot = DecorateDiagnostics(systemSnapshot, sel);
        }
        else
        {
            snapshot = DecorateDiagnostics(IosMetricSnapshotBuilder.BuildSnapshot(projectionPayload, sel.ProcessId), sel);
        }

        lastT = now;
        var publishedSnapshot = AttachTransferRates(projectionPayload, snapshot, sessionId, sel.ProcessId);
        // Every published snapshot is marked Completed and carries the stream's running telemetry
        // counters.
        pub(WithReplyDiagnostics(publishedSnapshot, tel with { FailureStage = SampleStage.Completed }));
    }

    /// <summary>
    /// Copies the selection counters into both the GpuCounters and the Diagnostics dictionaries.
    /// The copies leave the original snapshot's dictionaries unchanged.
    /// </summary>
    private static IosMetricSnapshot DecorateDiagnostics(IosMetricSnapshot snapshot, ProcessMatch selection)
    {
        var gpuCounters = snapshot.GpuCounters is null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(snapshot.GpuCounters, StringComparer.Ordinal);
        var diagnostics = snapshot.Diagnostics is null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(snapshot.Diagnostics, StringComparer.Ordinal);

        foreach (var counter in BuildSelectionCounters(selection))
        {
            gpuCounters[counter.Key] = counter.Value;
            diagnostics[counter.Key] = counter.Value;
        }

        return snapshot with { GpuCounters = gpuCounters, Diagnostics = diagnostics };
    }

    /// <summary>
    /// Scores a process entry by three of its string fields against the aliases. Missing or
    /// non-string fields are ignored.
    /// </summary>
    private static int ScoreProcessValues(IReadOnlyDictionary<string, object?> process, IReadOnlySet<string> aliases)
    {
        return ScoreAliasMatch(
            aliases,
            FindString(process, ClientInvariantResourceRuntime.Get(1575916386)),
            FindString(process, ClientInvariantResourceRuntime.Get(1475818607)),
            FindString(process, ClientInvariantResourceRuntime.Get(1314482098))
        );
    }

    private static string? FindString(IReadOnlyDictionary<string, object?> values, string name)
        => values.TryGetValue(name, out var value) ? value as string : null;

    /// <summary>
    /// Accepts byte, short, int and long values only. Any other type, such as unsigned or floating
    /// values, yields null, as does a missing key.
    /// </summary>
    private static long? FindInt64(IReadOnlyDictionary<string, object?> values, string name)
    {
        if (!values.TryGetValue(name, out var value) || value is null)
        {
            return null;
        }

        return value switch
        {
            byte byteValue => byteValue,
            short shortValue => shortValue,
            int intValue => intValue,
            long longValue => longValue,
            _ => null
        };
    }

    /// <summary>
    /// Returns 100 at the first case-insensitive exact match, 50 if any name and alias contain one
    /// another, and 0 otherwise. For example, the alias "Notes" against the name "NotesHelper"
    /// scores 50.
    /// </summary>
    private static int ScoreAliasMatch(IReadOnlySet<string> aliases, params string?[] names)
    {
        var best = 0;
        foreach (var name in names)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var trimmed = name.Trim();
            foreach (var alias in aliases)
            {
                if (string.Equals(trimmed, alias, StringComparison.OrdinalIgnoreCase))
                {
                    return 100;
                }

                if (trimmed.Contains(alias, StringComparison.OrdinalIgnoreCase) || alias.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    best = Math.Max(best, 50);
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Decodes the body of message types 1 and 3 only. Empty bodies, other types and decoder
    /// exceptions all return false, so callers count a failure instead of throwing.
    /// </summary>
    private static bool TryDecodePayload(Packet frame, out object? payload)
    {
        payload = null;
        if (frame.PayloadBodyBytes.Length == 0)
        {
            return false;
        }

        switch (frame.PayloadHeader.MessageType)
        {
            case 1:
            case 3:
                try
                {
                    var decoded = ObjectDecoder.Deserialize(frame.PayloadBodyBytes);
                    // Dictionaries holding one specific key are passed through ReferenceResolver,
                    // and anything else is used as decoded.
                    payload = decoded is IReadOnlyDictionary<string, object?> dictionary && dictionary.ContainsKey(ClientInvariantResourceRuntime.Get(1447870062))
                        ? ReferenceResolver.ResolveResponse(decoded)
                        : decoded;
                    return payload is not null;
                }
                catch
                {
                    return false;
                }
            default:
                return false;
        }
    }

    /// <summary>
    /// Opens the sampling channel and asks for attribute names and running-process candidates. Any
    /// failure returns the builder's default attribute lists and an empty candidate set. Message
    /// ids used before the failure stay consumed, since messageId is passed by ref.
    /// </summary>
    private static ProcessAttributeSet OpenSysmontapChannel(Stream stream, IReadOnlySet<string> aliases, ref uint messageId, int channelCode)
    {
        try
        {
            // Channel-open request. Its reply must arrive before the attribute requests go out on
            // the same channel code.
            WriteMessage(stream, PacketBuilder.CreateTextRequest(messageId++, channelCode, StringTable.Text199()));
            ReadMatchingReply(stream, messageId - 1);
            // A reply that does not decode, or that is not a list, falls back to the builder's
            // default names.
            var processAttributes = RequestAttributeNames(stream, ref messageId, channelCode, ClientInvariantResourceRuntime.Get(1356719854)) ?? SnapshotRequestBuilder.GetProcessAttributes();
            var systemAttributes = RequestAttributeNames(stream, ref messageId, channelCode, ClientInvariantResourceRuntime.Get(1607820246)) ?? SnapshotRequestBuilder.GetSystemAttributes();
            var pidCandidates = RequestPidCandidates(stream, aliases, ref messageId, channelCode);
            return new ProcessAttributeSet(processAttributes, systemAttributes, pidCandidates);
        }
        catch
        {
            return new ProcessAttributeSet(SnapshotRequestBuilder.GetProcessAttributes(), SnapshotRequestBuilder.GetSystemAttributes(), new HashSet<string>(StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Sends a named request and returns the string items of its reply list. Non-string items are
    /// dropped, and the result is null when the reply does not decode or is not a list.
    /// </summary>
    private static IReadOnlyList<string>? RequestAttributeNames(Stream stream, ref uint messageId, int channelCode, string selector)
    {
        WriteMessage(stream, PacketBuilder.CreateNamedRequest(messageId++, channelCode, selector, null));
        if (!TryDecodePayload(ReadMatchingReply(stream, messageId - 1), out var payload))
        {
            return null;
        }

        return payload switch
        {
            IReadOnlyList<object?> list => list.OfType<string>().ToArray(),
            IEnumerable<object?> items => items.OfType<string>().ToArray(),
            _ => null
        };
    }

    /// <summary>
    /// Asks the device for its process list and keeps the pids of processes whose names match an
    /// alias. An undecodable reply gives an empty set.
    /// </summary>
    private static IReadOnlySet<string> RequestPidCandidates(Stream stream, IReadOnlySet<string> aliases, ref uint messageId, int channelCode)
    {
        WriteMessage(stream, PacketBuilder.CreateNamedRequest(messageId++, channelCode, ClientInvariantResourceRuntime.Get(1574211972), null));
        if (!TryDecodePayload(ReadMatchingReply(stream, messageId - 1), out var payload))
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        return ExtractPidCandidates(payload, aliases);
    }

    /// <summary>
    /// Non-enumerable payloads and non-dictionary items are skipped. Each name field has a fallback
    /// key when the first key is missing.
    /// </summary>
    private static IReadOnlySet<string> ExtractPidCandidates(object? payload, IReadOnlySet<string> aliases)
    {
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        if (payload is not IEnumerable<object?> items)
        {
            return candidates;
        }

        foreach (var item in items)
        {
            if (item is not IReadOnlyDictionary<string, object?> process)
            {
                continue;
            }

            var primaryName = FindString(process, ClientInvariantResourceRuntime.Get(1433541649)) ?? FindString(process, ClientInvariantResourceRuntime.Get(1361179976));
            var displayName = FindString(process, ClientInvariantResourceRuntime.Get(1575916386));
            var bundleName = FindString(process, ClientInvariantResourceRuntime.Get(1314482098)) ?? FindString(process, ClientInvariantResourceRuntime.Get(1313850207));
            if (ScoreAliasMatch(aliases, primaryName, displayName, bundleName) > 0)
            {
                // A pid is added only when it is a small integer type, as FindInt64 requires. It
                // is formatted with invariant culture to match the string keys of the processes
                // entry.
                var pid = FindInt64(process, ClientInvariantResourceRuntime.Get(1408999307));
                if (pid.HasValue)
                {
                    candidates.Add(pid.Value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        return candidates;
    }

    /// <summary>
    /// Flattens a decoded payload into its dictionaries, depth-first in list order. Scalars and
    /// strings yield nothing, and mutable dictionaries are copied with an ordinal comparer.
    /// </summary>
    private static IEnumerable<IReadOnlyDictionary<string, object?>> EnumeratePayloadCandidates(object? payload)
    {
        switch (payload)
        {
            case IReadOnlyDictionary<string, object?> readOnlyDictionary:
                yield return readOnlyDictionary;
                break;
            case IDictionary<string, object?> dictionary:
                yield return new Dictionary<string, object?>(dictionary, StringComparer.Ordinal);
                break;
            case IReadOnlyList<object?> list:
                foreach (var item in list)
                {
                    foreach (var nested in EnumeratePayloadCandidates(item))
                    {
                        yield return nested;
                    }
                }
                break;
            case IEnumerable<object?> items:
                foreach (var item in items)
                {
                    foreach (var nested in EnumeratePayloadCandidates(item))
                    {
                        yield return nested;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Returns a copy of the payload with name-keyed values. List-shaped process entries are zipped
    /// with the process attribute names and a list-shaped system entry with the system attribute
    /// names. When a summary dictionary exists, two top-level values are also copied into it.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> MergeProjectionPayload(
        IReadOnlyDictionary<string, object?> payload,
        IReadOnlyList<string> processAttributes,
        IReadOnlyList<string> systemAttributes)
    {
        var projected = new Dictionary<string, object?>(payload, StringComparer.Ordinal);
        // Process values that are already dictionaries pass through unchanged, so samples that
        // arrive keyed by name still work.
        if (projected.TryGetValue(ClientInvariantResourceRuntime.Get(1697933401), out var processesValue)
            && processesValue is IReadOnlyDictionary<string, object?> processes)
        {
            var mappedProcesses = new Dictionary<string, object?>(processes.Count, StringComparer.Ordinal);
            foreach (var process in processes)
            {
                mappedProcesses[process.Key] = ProjectProcessValue(process.Value, processAttributes);
            }

            projected[ClientInvariantResourceRuntime.Get(1697933401)] = mappedProcesses;
        }

        if (projected.TryGetValue(ClientInvariantResourceRuntime.Get(1334263105), out var systemValue)
            && systemValue is IReadOnlyList<object?> systemValues)
        {
            projected[ClientInvariantResourceRuntime.Get(1334263105)] = ZipAttributes(systemValues, systemAttributes);
        }

        // The summary is copied before enrichment, so the decoded payload is never changed.
        if (projected.TryGetValue(ClientInvariantResourceRuntime.Get(1461540909), out var summaryValue)
            && summaryValue is IReadOnlyDictionary<string, object?> summary)
        {
            var enrichedSummary = new Dictionary<string, object?>(summary, StringComparer.Ordinal);
            if (projected.TryGetValue(ClientInvariantResourceRuntime.Get(1332931368), out var firstExtra))
            {
                enrichedSummary[ClientInvariantResourceRuntime.Get(1332931368)] = firstExtra;
            }

            if (projected.TryGetValue(ClientInvariantResourceRuntime.Get(1566021850), out var secondExtra))
            {
                enrichedSummary[ClientInvariantResourceRuntime.Get(1566021850)] = secondExtra;
            }

            projected[ClientInvariantResourceRuntime.Get(1461540909)] = enrichedSummary;
        }

        return projected;
    }

    /// <summary>
    /// Writes payload shape details when tracing is enabled. Recognized payloads are described up
    /// to 4 times and the general shape up to 8 times per process.
    /// </summary>
    private static void TracePayloadShape(IReadOnlyDictionary<string, object?> payload, IReadOnlySet<string> aliases)
    {
        if (!IsTraceEnabled())
        {
            return;
        }

        if (payload.ContainsKey(ClientInvariantResourceRuntime.Get(1461540909))
            || payload.ContainsKey(ClientInvariantResourceRuntime.Get(1484393878))
            || payload.ContainsKey(ClientInvariantResourceRuntime.Get(1697933401)))
        {
            if (Interlocked.Increment(ref _payloadCandidateLogCount) <= 4)
            {
                WriteTrace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1616391325), DescribePayload(payload)));
            }
        }

        // The counter keeps rising past 8, so the cap holds for the life of the process.
        if (Interlocked.Increment(ref _payloadShapeLogCount) > 8)
        {
            return;
        }

        var processSummary = string.Empty;
        if (payload.TryGetValue(ClientInvariantResourceRuntime.Get(1697933401), out var processesValue)
            && processesValue is IReadOnlyDictionary<string, object?> processes)
        {
            var processNames = processes.Values
                .OfType<IReadOnlyDictionary<string, object?>>()
                .Select(process => FindString(process, ClientInvariantResourceRuntime.Get(1575916386))
                    ?? FindString(process, ClientInvariantResourceRuntime.Get(1475818607))
                    ?? ClientInvariantResourceRuntime.Get(1583896788))
                .Take(5);
            processSummary = string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1540133439), processes.Count, string.Join(ClientInvariantResourceRuntime.Get(1541534600), processNames));
        }
        else if (payload.TryGetValue(ClientInvariantResourceRuntime.Get(1697933401), out processesValue))
        {
            processSummary = string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1482198808), processesValue?.GetType().FullName);
        }

        if (payload.TryGetValue(ClientInvariantResourceRuntime.Get(1484393878), out var secondaryValue))
        {
            processSummary += string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1544481821), secondaryValue?.GetType().FullName);
        }

        if (payload.TryGetValue(ClientInvariantResourceRuntime.Get(1526509881), out var tertiaryValue))
        {
            processSummary += string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1439736351), tertiaryValue?.GetType().FullName);
        }

        WriteTrace(string.Format(
            CultureInfo.CurrentCulture,
            ClientInvariantResourceRuntime.Get(1455054098),
            string.Join(ClientInvariantResourceRuntime.Get(1303886568), payload.Keys),
            string.Join(ClientInvariantResourceRuntime.Get(1541534600), aliases.Take(4)),
            processSummary));
        WriteTrace(string.Format(
            CultureInfo.CurrentCulture,
            ClientInvariantResourceRuntime.Get(1594291993),
            payload.ContainsKey(ClientInvariantResourceRuntime.Get(1697933401)),
            payload.ContainsKey(ClientInvariantResourceRuntime.Get(1484393878)),
            payload.ContainsKey(ClientInvariantResourceRuntime.Get(1461540909)),
            payload.ContainsKey(ClientInvariantResourceRuntime.Get(1334263105))));
    }

    /// <summary>
    /// Describes at most the first 12 entries, each with a bounded DescribeValue.
    /// </summary>
    private static string DescribePayload(IReadOnlyDictionary<string, object?> payload)
    {
        var parts = new List<string>();
        foreach (var item in payload.Take(12))
        {
            parts.Add(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1622264419), item.Key, DescribeValue(item.Value)));
        }

        return string.Join(ClientInvariantResourceRuntime.Get(1489845453), parts);
    }

    /// <summary>
    /// Short readable form of a value: strings cut to 80 characters, dictionaries as a count plus
    /// up to 8 keys, and lists as a count plus up to 5 items. For other enumerables the shown count
    /// is at most 5, because only five items are enumerated.
    /// </summary>
    private static string DescribeValue(object? value)
    {
        return value switch
        {
            null => ClientInvariantResourceRuntime.Get(1390066205),
            string text => Truncate(text, 80),
            IReadOnlyDictionary<string, object?> dictionary => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1684375937), dictionary.Count, string.Join(ClientInvariantResourceRuntime.Get(1303886568), dictionary.Keys.Take(8))),
            IReadOnlyList<object?> list => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1514583300), list.Count, string.Join(ClientInvariantResourceRuntime.Get(1541534600), list.Take(5).Select(DescribeItem))),
            IEnumerable<object?> items => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1515939693), items.Take(5).Count(), string.Join(ClientInvariantResourceRuntime.Get(1541534600), items.Take(5).Select(DescribeItem))),
            _ => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1368660184), value, value.GetType().Name)
        };
    }

    /// <summary>
    /// Single-item form used inside list descriptions: strings cut to 40 characters and nested
    /// collections shown by count only.
    /// </summary>
    private static string DescribeItem(object? value)
    {
        return value switch
        {
            null => ClientInvariantResourceRuntime.Get(1390066205),
            string text => Truncate(text, 40),
            IReadOnlyDictionary<string, object?> dictionary => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1649572720), dictionary.Count),
            IReadOnlyList<object?> list => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1582592692), list.Count),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? value.GetType().Name
        };
    }

    /// <summary>
    /// Strings longer than the limit are cut and a suffix is appended, so the result can be
    /// slightly longer than maxLength.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        if (text.Length > maxLength)
        {
            return text.Substring(0, maxLength) + ClientInvariantResourceRuntime.Get(1323664208);
        }

        return text;
    }

    /// <summary>
    /// Dumps only type-1 payloads, and at most four times per process.
    /// </summary>
    private static void TracePayload(Packet frame, object? payload)
    {
        if (!IsTraceEnabled())
        {
            return;
        }

        if (frame.PayloadHeader.MessageType != 1 || Interlocked.Increment(ref _payloadDumpLogCount) > 4)
        {
            return;
        }

        WriteTrace(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1490091458), payload?.GetType().FullName, DescribeValue(payload)));
    }

    /// <summary>
    /// Always writes to standard error. If the trace-path environment variable is set, it also
    /// appends to that file, ignoring IO and permission errors. Callers check IsTraceEnabled first.
    /// </summary>
    private static void WriteTrace(string message)
    {
        Console.Error.WriteLine(message);
        var tracePath = Environment.GetEnvironmentVariable(ClientInvariantResourceRuntime.Get(1410565128));
        if (string.IsNullOrWhiteSpace(tracePath))
        {
            return;
        }

        try
        {
            File.AppendAllText(tracePath, message + Environment.NewLine);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Tracing is on only when the environment variable equals one exact value under ordinal
    /// comparison, and it is read again on every call.
    /// </summary>
    private static bool IsTraceEnabled()
    {
        return string.Equals(
            Environment.GetEnvironmentVariable(ClientInvariantResourceRuntime.Get(1364694078)),
            ClientInvariantResourceRuntime.Get(1621154635),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// List values become name-keyed dictionaries, mutable dictionaries are copied, and anything
    /// else is kept as is.
    /// </summary>
    private static object? ProjectProcessValue(object? value, IReadOnlyList<string> processAttributeNames)
    {
        return value switch
        {
            IReadOnlyDictionary<string, object?> readOnlyDictionary => readOnlyDictionary,
            IDictionary<string, object?> dictionary => new Dictionary<string, object?>(dictionary, StringComparer.Ordinal),
            IReadOnlyList<object?> list => ZipAttributes(list, processAttributeNames),
            _ => value
        };
    }

    /// <summary>
    /// Pairs values with names by position and stops at the shorter list. Values [5, 7, 9] with
    /// names ["a", "b"] give {a: 5, b: 7}.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> ZipAttributes(IReadOnlyList<object?> values, IReadOnlyList<string> names)
    {
        var zipped = new Dictionary<string, object?>(StringComparer.Ordinal);
        var count = Math.Min(values.Count, names.Count);
        for (var index = 0; index < count; index++)
        {
            zipped[names[index]] = values[index];
        }

        return zipped;
    }

    /// <summary>
    /// Replaces the snapshot's network and disk rates with rates computed against the previous
    /// call's cumulative counters. Network rates are in KB/s from the system entry and disk rates
    /// in bytes/s from the target process. A first sample yields 0.
    /// </summary>
    private IosMetricSnapshot AttachTransferRates(
        IReadOnlyDictionary<string, object?> payload,
        IosMetricSnapshot snapshot,
        string? sessionId,
        string? targetProcessId)
    {
        lock (_transferRateLock)
        {
            // A new session id discards all baselines, so rates never span two sessions.
            if (!string.Equals(_rateSessionId, sessionId, StringComparison.Ordinal))
            {
                ResetTransferRates();
                _rateSessionId = sessionId;
            }

            var nowMs = _currentTimeUnixMs();
            double? sendRate = null;
            double? receiveRate = null;
            // Rates are computed only when the system entry is a dictionary. Otherwise the
            // snapshot's own network values are kept.
            if (payload.TryGetValue(ClientInvariantResourceRuntime.Get(1334263105), out var systemValue)
                && systemValue is IReadOnlyDictionary<string, object?> system)
            {
                var sentBytes = FindInt64(system, ClientInvariantResourceRuntime.Get(1459214189));
                var receivedBytes = FindInt64(system, ClientInvariantResourceRuntime.Get(1519694614));
                if (sentBytes.HasValue)
                {
                    // ComputeRate stores the new count as the next baseline. A null result,
                    // meaning no baseline yet, is reported as 0.
                    sendRate = ComputeRate(_networkSendTimeMs, nowMs, _networkSendBytes, sentBytes, 1024d, out _networkSendBytes) ?? 0d;
                    _networkSendTimeMs = nowMs;
                }

                if (receivedBytes.HasValue)
                {
                    receiveRate = ComputeRate(_networkReceiveTimeMs, nowMs, _networkReceiveBytes, receivedBytes, 1024d, out _networkReceiveBytes) ?? 0d;
                    _networkReceiveTimeMs = nowMs;
                }
            }

            double? diskReadRate = null;
            double? diskWriteRate = null;
            // Disk rates start at 0 once the target process is found, so a process without byte
            // counters reports 0 and not the snapshot's values.
            if (TryGetTargetProcess(payload, targetProcessId, out var targetProcess))
            {
                diskReadRate = 0d;
                diskWriteRate = 0d;
                // Baselines are keyed by session and process id, so switching to another process
                // restarts from zero.
                var rateKey = string.Concat(sessionId ?? string.Empty, StringTable.Text200(), targetProcessId);
                if (!string.Equals(_processRateKey, rateKey, StringComparison.Ordinal))
                {
                    ResetProcessRates();
                    _processRateKey = rateKey;
                }

                var readBytes = FindInt64(targetProcess, ClientInvariantResourceRuntime.Get(1625113436));
                var writtenBytes = FindInt64(targetProcess, ClientInvariantResourceRuntime.Get(1405171711));
                if (readBytes.HasValue)
                {
                    diskReadRate = ComputeRate(_diskReadTimeMs, nowMs, _diskReadBytes, readBytes, 1d, out _diskReadBytes) ?? 0d;
                    _diskReadTimeMs = nowMs;
                }

                if (writtenBytes.HasValue)
                {
                    diskWriteRate = ComputeRate(_diskWriteTimeMs, nowMs, _diskWriteBytes, writtenBytes, 1d, out _diskWriteBytes) ?? 0d;
                    _diskWriteTimeMs = nowMs;
                }
            }
            else
            {
                // No target process: the disk baselines are dropped, and the snapshot's own disk
                // values are kept because the rates stay null.
                ResetProcessRates();
            }

            // Null rates fall back to the snapshot's existing values and non-null rates replace
            // them.
            return snapshot with
            {
                NetworkSendKbPerSecond = sendRate ?? snapshot.NetworkSendKbPerSecond,
                NetworkReceiveKbPerSecond = receiveRate ?? snapshot.NetworkReceiveKbPerSecond,
                DiskReadBytesPerSecond = diskReadRate ?? snapshot.DiskReadBytesPerSecond,
                DiskWriteBytesPerSecond = diskWriteRate ?? snapshot.DiskWriteBytesPerSecond
            };
        }
    }

    /// <summary>
    /// Finds the target process's values in the processes entry. It fails for a blank id, a missing
    /// entry, or a value that is not a dictionary.
    /// </summary>
    private static bool TryGetTargetProcess(
        IReadOnlyDictionary<string, object?> payload,
        string? processId,
        out IReadOnlyDictionary<string, object?> targetProcess)
    {
        if (!string.IsNullOrWhiteSpace(processId)
            && payload.TryGetValue(ClientInvariantResourceRuntime.Get(1697933401), out var processesValue)
            && processesValue is IReadOnlyDictionary<string, object?> processes
            && processes.TryGetValue(processId, out var processValue)
            && processValue is IReadOnlyDictionary<string, object?> process)
        {
            targetProcess = process;
            return true;
        }

        targetProcess = null!;
        return false;
    }

    /// <summary>
    /// Clears the network baselines and, through ResetProcessRates, the disk baselines.
    /// </summary>
    private void ResetTransferRates()
    {
        _networkSendTimeMs = null;
        _networkReceiveTimeMs = null;
        _networkReceiveBytes = null;
        _networkSendBytes = null;
        ResetProcessRates();
    }

    /// <summary>
    /// Clears only the per-process disk baselines and their key.
    /// </summary>
    private void ResetProcessRates()
    {
        _processRateKey = null;
        _diskReadTimeMs = null;
        _diskWriteTimeMs = null;
        _diskReadBytes = null;
        _diskWriteBytes = null;
    }

    /// <summary>
    /// Computes the per-second rate between two cumulative readings, divided by the divisor. It
    /// returns null without a baseline. updatedValue is always set to the current reading, so the
    /// baseline advances even when no rate is produced.
    /// </summary>
    private static double? ComputeRate(long? lastTimeMs, long nowMs, long? lastValue, long? currentValue, double divisor, out long? updatedValue)
    {
        updatedValue = currentValue;
        if (!lastTimeMs.HasValue || !lastValue.HasValue || !currentValue.HasValue)
        {
            return null;
        }

        var elapsedMs = nowMs - lastTimeMs.Value;
        var delta = currentValue.Value - lastValue.Value;
        // A counter that fell, for example after the device reset it, or a clock that did not
        // advance, gives 0 instead of a negative or infinite rate.
        if (delta <= 0 || elapsedMs <= 0)
        {
            return 0d;
        }

        // Example: 1000 bytes at 0 ms, then 3048 bytes at 2000 ms with divisor 1024, gives 2048 ×
        // 1000 / 2000 / 1024 = 1 KB/s.
        return delta * 1000d / elapsedMs / divisor;
    }

    /// <summary>
    /// The flush pushes the whole packet out before the caller blocks on a reply read.
    /// </summary>
    private static void WriteMessage(Stream stream, DtxRequest message)
    {
        var packet = PacketBuilder.Serialize(message);
        stream.Write(packet, 0, packet.Length);
        stream.Flush();
    }

    /// <summary>
    /// Read limit 5 s and write limit 3 s, only on streams that support timeouts. These turn a
    /// silent device into an exception in the reply loops.
    /// </summary>
    private static void ConfigureTimeouts(Stream stream)
    {
        if (!stream.CanTimeout)
        {
            return;
        }

        stream.ReadTimeout = 5000;
        stream.WriteTimeout = 3000;
    }

    /// <summary>
    /// Reads frames until a conversation-0 frame carries one specific selector, then marks the
    /// greeting and notify reply as read. Other frames are traced and skipped, and read errors
    /// propagate.
    /// </summary>
    private static ProbeTelemetry ConsumeReply(Stream stream, ProbeTelemetry telemetry)
    {
        while (true)
        {
            var frame = PacketReader.ReadPacket(stream);
            TraceFrame(ClientInvariantResourceRuntime.Get(1495239804), telemetry, frame);
            telemetry = telemetry with
            {
                LastMessageType = frame.PayloadHeader.MessageType,
                LastChannelCode = frame.Header.ChannelCode
            };
            // Replies to our own requests are skipped. Only frames with conversation index 0 can
            // carry the selector this loop waits for.
            if (frame.Header.ConversationIndex != 0)
            {
                continue;
            }

            if (SelectorParser.TryParse(frame, out var methodCallName))
            {
                TraceSelector(ClientInvariantResourceRuntime.Get(1495239804), methodCallName, frame);
                if (string.Equals(methodCallName, ClientInvariantResourceRuntime.Get(1398861651), StringComparison.Ordinal))
                {
                    break;
                }
            }
        }

        return telemetry with
        {
            GreetingRead = true,
            NotifyReplyRead = true,
            FailureStage = SampleStage.Handshake
        };
    }

    /// <summary>
    /// Waits for the reply to one request id and sets the flag matching the expected stage. Stages
    /// without a case return the frame fields only.
    /// </summary>
    private static ProbeTelemetry ConsumeReplyFor(Stream stream, ProbeTelemetry telemetry, uint replyTo, SampleStage stageOnSuccess)
    {
        var frame = ReadMatchingReply(stream, replyTo);
        TraceFrame(ClientInvariantResourceRuntime.Get(1618446237), telemetry, frame);
        var withFrameTelemetry = telemetry with
        {
            LastMessageType = frame.PayloadHeader.MessageType,
            LastChannelCode = frame.Header.ChannelCode
        };
        if (SelectorParser.TryParse(frame, out var methodCallName))
        {
            TraceSelector(ClientInvariantResourceRuntime.Get(1618446237), methodCallName, frame);
        }

        switch (stageOnSuccess)
        {
            case SampleStage.ChannelReply:
                return withFrameTelemetry with { ChannelReplyRead = true, FailureStage = SampleStage.Handshake };
            case SampleStage.ConfigReply:
                return withFrameTelemetry with { ConfigReplyRead = true, FailureStage = SampleStage.Handshake };
            case SampleStage.StartReply:
                return withFrameTelemetry with { StartReplyRead = true, FailureStage = SampleStage.Handshake };
            case SampleStage.NotifyReply:
                return withFrameTelemetry with { NotifyReplyRead = true, FailureStage = SampleStage.Handshake };
            default:
                return withFrameTelemetry;
        }
    }

    /// <summary>
    /// Returns the first frame with the given identifier and a non-zero conversation index. Every
    /// other frame is discarded, so unsolicited frames read in the meantime are lost. The loop ends
    /// only by a match or a read exception.
    /// </summary>
    private static Packet ReadMatchingReply(Stream stream, uint replyTo)
    {
        while (true)
        {
            var frame = PacketReader.ReadPacket(stream);
            if (frame.Header.Identifier != replyTo)
            {
                continue;
            }

            if (frame.Header.ConversationIndex == 0)
            {
                continue;
            }

            return frame;
        }
    }

    /// <summary>
    /// Adds the telemetry counters to copies of the snapshot's counter dictionaries.
    /// </summary>
    private static IosMetricSnapshot WithReplyDiagnostics(IosMetricSnapshot snapshot, ProbeTelemetry telemetry)
    {
        var counters = snapshot.GpuCounters is null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(snapshot.GpuCounters, StringComparer.Ordinal);
        var diagnostics = snapshot.Diagnostics is null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(snapshot.Diagnostics, StringComparer.Ordinal);

        AddReplyCounters(counters, diagnostics, telemetry);
        return snapshot with { GpuCounters = counters, Diagnostics = diagnostics };
    }

    /// <summary>
    /// Snapshot for when every attempt threw. It starts from the session's recorded progress
    /// counters plus two fixed values, adds reply counters from the last telemetry when there is
    /// one, and flags an error in the diagnostics.
    /// </summary>
    private static IosMetricSnapshot Unavailable(string sessionId, ProbeTelemetry? telemetry, Exception? error)
    {
        var counters = new Dictionary<string, double>(PhaseTracker.GetCounters(sessionId), StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1472148945)] = 0,
            [ClientInvariantResourceRuntime.Get(1377716393)] = 6
        };

        var diagnostics = new Dictionary<string, double>(counters, StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1636831618)] = 0
        };
        if (telemetry is not null)
        {
            AddReplyCounters(counters, diagnostics, telemetry.Value);
        }

        if (error is not null)
        {
            diagnostics[ClientInvariantResourceRuntime.Get(1527731360)] = 1;
        }

        return IosMetricSnapshot.Unavailable(StringTable.Text201(), ClientInvariantResourceRuntime.Get(1547593216)) with { GpuCounters = counters, Diagnostics = diagnostics };
    }

    /// <summary>
    /// Placeholder returned by GetSnapshot until the live worker publishes its first snapshot. The
    /// counters mark that no projection exists yet.
    /// </summary>
    private static IosMetricSnapshot PreProjectionSnapshot(string sessionId)
    {
        var counters = new Dictionary<string, double>(PhaseTracker.GetCounters(sessionId), StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1472148945)] = 0,
            [ClientInvariantResourceRuntime.Get(1636831618)] = 0,
            [ClientInvariantResourceRuntime.Get(1547349430)] = 1
        };

        return IosMetricSnapshot.Unavailable(ClientInvariantResourceRuntime.Get(1657820178), ClientInvariantResourceRuntime.Get(1547593216)) with
        {
            GpuCounters = counters,
            Diagnostics = new Dictionary<string, double>(counters, StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Writes every telemetry field into the counters and only the failure stage into the
    /// diagnostics. The counter keys differ from those used by ProgressMark.
    /// </summary>
    private static void AddReplyCounters(
        IDictionary<string, double> counters,
        IDictionary<string, double> diagnostics,
        ProbeTelemetry telemetry)
    {
        counters[ClientInvariantResourceRuntime.Get(1543151346)] = telemetry.AttemptOrdinal;
        counters[ClientInvariantResourceRuntime.Get(1309069543)] = telemetry.BootstrapServiceIndex;
        counters[ClientInvariantResourceRuntime.Get(1338659070)] = telemetry.ChannelIdentifierIndex;
        counters[ClientInvariantResourceRuntime.Get(1339269344)] = telemetry.PublishCapabilitiesFirst ? 1 : 0;
        counters[ClientInvariantResourceRuntime.Get(1623001660)] = (int)telemetry.FailureStage;
        counters[ClientInvariantResourceRuntime.Get(1510811873)] = telemetry.SampleFrameCount;
        counters[ClientInvariantResourceRuntime.Get(1544368152)] = telemetry.PayloadParseSuccesses;
        counters[ClientInvariantResourceRuntime.Get(1646781079)] = telemetry.PayloadParseFailures;
        counters[ClientInvariantResourceRuntime.Get(1692372425)] = telemetry.GreetingRead ? 1 : 0;
        counters[ClientInvariantResourceRuntime.Get(1603179445)] = telemetry.NotifyReplyRead ? 1 : 0;
        counters[ClientInvariantResourceRuntime.Get(1670733184)] = telemetry.ChannelReplyRead ? 1 : 0;
        counters[ClientInvariantResourceRuntime.Get(1669966333)] = telemetry.ConfigReplyRead ? 1 : 0;
        counters[ClientInvariantResourceRuntime.Get(1342043290)] = telemetry.StartReplyRead ? 1 : 0;
        counters[ClientInvariantResourceRuntime.Get(1649955902)] = telemetry.LastMessageType;
        counters[ClientInvariantResourceRuntime.Get(1480409719)] = telemetry.LastChannelCode;
        diagnostics[ClientInvariantResourceRuntime.Get(1623001660)] = (int)telemetry.FailureStage;
    }

    /// <summary>
    /// Default exchange: client, device session and service are opened in order and disposed in
    /// reverse when the reader returns. The reader must finish with the stream before returning.
    /// </summary>
    private static IosMetricSnapshot ExchangeService(string udid, string service, TimeSpan timeout, Func<Stream, IosMetricSnapshot> read)
    {
        using var client = new DeviceServiceClient();
        using var session = client.OpenSession(udid, timeout);
        using var connection = session.StartService(service);
        return read(connection.Stream);
    }

    /// <summary>
    /// Attempt-level trace lines go straight to standard error. They are not added to the optional
    /// trace file.
    /// </summary>
    private static void TraceAttemptFailure(string message, ProbeTelemetry telemetry, Exception error)
    {
        if (!IsTraceEnabled())
        {
            return;
        }

        Console.Error.WriteLine(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1473756162), message, telemetry.AttemptOrdinal, telemetry.BootstrapServiceName, telemetry.ChannelIdentifier, telemetry.PublishCapabilitiesFirst, (int)telemetry.FailureStage, error.GetType().Name, error.Message));
    }

    private static void TraceAttempt(string message, ProbeTelemetry telemetry)
    {
        if (!IsTraceEnabled())
        {
            return;
        }

        Console.Error.WriteLine(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1436229546), message, telemetry.AttemptOrdinal, telemetry.BootstrapServiceName, telemetry.ChannelIdentifier, telemetry.PublishCapabilitiesFirst));
    }

    private static void TraceFrame(string message, ProbeTelemetry telemetry, Packet frame)
    {
        if (!IsTraceEnabled())
        {
            return;
        }

        Console.Error.WriteLine(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1659650133), message, telemetry.AttemptOrdinal, frame.Header.Identifier, frame.Header.ConversationIndex, frame.Header.ChannelCode, frame.PayloadHeader.MessageType, frame.AuxiliaryBytes.Length, frame.PayloadBodyBytes.Length));
    }

    private static void TraceSelector(string message, string selector, Packet frame)
    {
        if (!IsTraceEnabled())
        {
            return;
        }

        Console.Error.WriteLine(string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1377284822), message, frame.Header.Identifier, frame.Header.ConversationIndex, frame.Header.ChannelCode, selector));
    }

    /// <summary>
    /// True when any per-process field is present. System-only snapshots never count as useful,
    /// whatever their system values.
    /// </summary>
    private static bool HasUsefulObservation(IosMetricSnapshot snapshot)
    {
        return snapshot.AppPid is not null
            || snapshot.CpuProcessPercent is not null
            || snapshot.MemoryPssKb is not null
            || snapshot.MemoryRssKb is not null
            || snapshot.MemoryVirtualKb is not null
            || snapshot.Wakeups is not null
            || snapshot.ContextSwitches is not null;
    }

    /// <summary>
    /// Keeps the first result unless the candidate adds per-process data or a provider that the
    /// current one lacks. Ties keep the earlier result.
    /// </summary>
    private static IosMetricSnapshot MergePreferred(IosMetricSnapshot? current, IosMetricSnapshot candidate)
    {
        if (current is null)
        {
            return candidate;
        }

        if (HasUsefulObservation(candidate) && !HasUsefulObservation(current))
        {
            return candidate;
        }

        if (candidate.IsProviderAvailable(StringTable.Text104()) && !current.IsProviderAvailable(StringTable.Text104()))
        {
            return candidate;
        }

        return current;
    }

    /// <summary>
    /// Results of sampling-channel setup: attribute names for positional values, and pids
    /// pre-matched to the app.
    /// </summary>
    private readonly record struct ProcessAttributeSet(
        IReadOnlyList<string> ProcessAttributes,
        IReadOnlyList<string> SystemAttributes,
        IReadOnlySet<string> PidCandidates);

    /// <summary>
    /// Outcome of process selection. ProcessId is null when nothing matched, and BestAliasScore is
    /// 100 for a pid-candidate hit.
    /// </summary>
    internal readonly record struct ProcessMatch(
        string? ProcessId,
        int ProcessCount,
        int PidCandidateCount,
        bool PidCandidateHit,
        int BestAliasScore);

    /// <summary>
    /// Per-attempt progress state. As a readonly record struct it is updated by copying with
    /// `with`, and each method returns its updated copy.
    /// </summary>
    private readonly record struct ProbeTelemetry(
        int AttemptOrdinal,
        int BootstrapServiceIndex,
        int ChannelIdentifierIndex,
        bool PublishCapabilitiesFirst,
        string BootstrapServiceName,
        string ChannelIdentifier,
        SampleStage FailureStage = SampleStage.Handshake,
        int SampleFrameCount = 0,
        int PayloadParseSuccesses = 0,
        int PayloadParseFailures = 0,
        bool GreetingRead = false,
        bool NotifyReplyRead = false,
        bool ChannelReplyRead = false,
        bool ConfigReplyRead = false,
        bool StartReplyRead = false,
        int LastMessageType = 0,
        int LastChannelCode = 0);

    /// <summary>
    /// Keeps one streaming connection open on a pool thread and caches the latest published
    /// snapshot for polling callers. It is tied to one UDID and bundle id, and its session id stays
    /// fixed from creation.
    /// </summary>
    private sealed class LiveSessionWorker : IDisposable
    {
        private readonly SysmonTapSampler _owner;
        private readonly string _udid;
        private readonly string _bundleId;
        private readonly string _sessionId;
        private readonly IReadOnlySet<string> _aliases;
        private readonly CancellationTokenSource _cancellation = new();
        private readonly object _snapshotLock = new();
        private Task? _worker;
        private IosMetricSnapshot? _latestSnapshot;
        private bool _disposed;

        public LiveSessionWorker(SysmonTapSampler owner, IosSamplingContext context, IReadOnlySet<string> aliases)
        {
            _owner = owner;
            _udid = context.Udid;
            _bundleId = context.BundleId;
            _sessionId = context.SessionId;
            _aliases = aliases;
        }

        /// <summary>
        /// A faulted task makes SampleReusingProjectionSession replace this worker on the next
        /// call.
        /// </summary>
        public bool IsFaulted => _worker is { IsFaulted: true };

        /// <summary>
        /// Compares UDID and bundle id only, so a new session id for the same app reuses this
        /// worker.
        /// </summary>
        public bool Matches(IosSamplingContext context)
        {
            return string.Equals(_udid, context.Udid, StringComparison.Ordinal)
                && string.Equals(_bundleId, context.BundleId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Starts the task only once. Later calls do nothing.
        /// </summary>
        public void Start()
        {
            if (_worker is not null)
            {
                return;
            }

            // The worker always runs in LiveSample mode with a zero final argument, whatever the
            // mode of the first caller.
            var context = new IosSamplingContext(IosCollectionMode.LiveSample, _udid, _bundleId, _sessionId, 0);
            _worker = Task.Run(() => _owner.RunSharedSampling(context, _aliases, Publish, _cancellation.Token));
        }

        /// <summary>
        /// Returns the newest published snapshot, or the placeholder built for the caller's session
        /// id.
        /// </summary>
        public IosMetricSnapshot GetSnapshot(string sessionId)
        {
            lock (_snapshotLock)
            {
                return _latestSnapshot ?? PreProjectionSnapshot(sessionId);
            }
        }

        /// <summary>
        /// Cancels the loop and waits up to 500 ms for the task, so Dispose stays bounded. An
        /// AggregateException made only of cancellations is swallowed, and the token source is
        /// disposed in every case.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _cancellation.Cancel();
            try
            {
                _worker?.Wait(TimeSpan.FromMilliseconds(500));
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(inner => inner is OperationCanceledException))
            {
            }
            finally
            {
                _cancellation.Dispose();
            }
        }

        /// <summary>
        /// Called from the worker thread. The lock pairs with GetSnapshot so readers see either the
        /// old snapshot or the new one.
        /// </summary>
        private void Publish(IosMetricSnapshot snapshot)
        {
            lock (_snapshotLock)
            {
                _latestSnapshot = snapshot;
            }
        }
    }

    /// <summary>
    /// The integer values are written into diagnostics counters, so changing them changes the
    /// reported numbers.
    /// </summary>
    private enum SampleStage
    {
        Completed = 0,
        Connecting = 1,
        NotifyReply = 2,
        ChannelReply = 3,
        ConfigReply = 4,
        StartReply = 5,
        Handshake = 6,
        Faulted = 7,
    }
}
