/*
 * Builds an iOS session starter whose realtime sampler feeds device samples and screenshots into
 * the session store. Each raw sample first passes through the handshake gate, and until the gate
 * releases it, only startup progress is reported. Released samples are appended to the session
 * log, annotated, and queued through a refresh coordinator that records them on the UI side. The
 * timeline generation is captured when data arrives, so queued work can recognise a timeline that
 * changed in the meantime. Start and stop hooks open and close log capture, and a stop the user
 * did not request marks the session failed on the dispatcher.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows.Threading;
using App.Resources;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.iOS;
using ZalvaRel.Infrastructure.iOS.Native;
using ZalvaRel.Infrastructure.Storage;
using SessionExport;

namespace JsonContexts;

internal static class SessionStartupHelpers
{
    /// <summary>
    /// Every call creates its own refresh coordinator, annotator and count dictionary, and the
    /// sampler callbacks close over them, so separate starters never share this state.
    /// </summary>
    public static IosSessionStarter CreateSessionStarter(
        IosDeviceServiceClient client,
        SessionLogFileAppender sessionLogAppender,
        SessionStore sessionStore,
        SessionRunner sessionRunner,
        Dispatcher dispatcher,
        Action refreshViewModel,
        GpuSampleAggregator handshakeGate,
        Action<PhaseSnapshot> reportStartupProgress)
    {
        // Only these two arguments are checked up front; other null arguments would surface only
        // when a callback uses them.
        ArgumentNullException.ThrowIfNull(handshakeGate, StringTable.ResourceString289());
        ArgumentNullException.ThrowIfNull(reportStartupProgress, StringTable.ResourceString290());

        // The coordinator is given the dispatcher, the view-model refresh action, the 150 ms
        // window declared at the bottom and a logging sink.
        var refreshCoordinator = new RefreshCoordinator(
            dispatcher,
            refreshViewModel,
            FirstSampleRefreshDebounceWindow,
            static text => Logger.Write(text));
        var postProcessor = new SampleAnnotator();
        var acceptedSampleCounts = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);

        return new IosSessionStarter(
            new IosDeviceServiceRealtimeSampler(
                client,
                rawSample =>
                {
                    // A null result means the gate has not released this sample yet, so only the
                    // gate's current phase is reported and the sample goes no further.
                    var orderedSample = handshakeGate.CaptureSample(rawSample);
                    if (orderedSample is null)
                    {
                        reportStartupProgress(handshakeGate.Evaluate(rawSample));
                        return;
                    }

                    // A released sample at relative time 0 also reports a Textures snapshot with
                    // no sources, carrying the metrics the gate lists as skipped; processing then
                    // continues as normal.
                    if (orderedSample.RelativeMs == 0)
                    {
                        reportStartupProgress(new PhaseSnapshot(
                            GpuMetricKind.Textures,
                            Array.Empty<SampleSource>(),
                            handshakeGate.Evaluate(rawSample).SkippedMetrics));
                    }

                    var sample = orderedSample;
                    // The generation is read on arrival, before queuing, so the queued action can
                    // tell whether the timeline was reset in between.
                    var timelineGeneration = sessionStore.TimelineGeneration;
                    // The result of the log append and the appender's disabled state are handed to
                    // the annotator, which decides whether this counts as the first sample.
                    var acceptedSampleForLog = sessionLogAppender.TryAppendSample(sample);
                    var processedSample = postProcessor.Annotate(
                        sample,
                        acceptedSampleForLog,
                        sessionLogAppender.IsDisabled);
                    sample = processedSample.Sample;
                    if (processedSample.IsFirstSample)
                    {
                        Logger.Write(string.Format(
                            CultureInfo.CurrentCulture,
                            ClientInvariantResourceRuntime.Get(1615799902),
                            sample.SessionId,
                            sample.RelativeMs,
                            sample.Fps));
                    }
                    BindPresentSubscribeStatus(sample, acceptedSampleCounts);
                    refreshCoordinator.Enqueue(
                        () =>
                        {
                            // If, for example, generation 3 was captured but the store is now at
                            // 4, the sample belongs to a discarded timeline and is dropped without
                            // completing the gate.
                            if (sessionStore.TimelineGeneration != timelineGeneration)
                            {
                                return;
                            }

                            sessionStore.RecordSample(sample, timelineGeneration);
                            if (processedSample.IsFirstSample)
                            {
                                // The gate is completed only after the first sample has actually
                                // been recorded, not when it arrives.
                                handshakeGate.Complete();
                            }
                        },
                        processedSample.IsFirstSample ? ClientInvariantResourceRuntime.Get(1453241879) : null);
                },
                screenshot =>
                {
                    // Screenshots capture the generation in the same way, but they pass it to
                    // RecordScreenshot instead of checking it here.
                    var timelineGeneration = sessionStore.TimelineGeneration;
                    Logger.Write(
                        string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1324327228), screenshot.SessionId, screenshot.DeviceId) +
                        string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1396186659), screenshot.TimestampUnixMs, screenshot.RelativeMs, !string.IsNullOrWhiteSpace(screenshot.ImageBase64)) +
                        string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1494651569), screenshot.ImageBase64?.Length ?? 0, screenshot.Format, screenshot.Kind) +
                        string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1343933955), screenshot.MaxLongEdge, screenshot.Error ?? ClientInvariantResourceRuntime.Get(1566581133)));
                    refreshCoordinator.Enqueue(() =>
                    {
                        // Alignment runs inside the queued action, so it sees every sample
                        // recorded by actions that ran before it.
                        var alignedScreenshot = SampleTiming.ApplyAlignment(
                            screenshot,
                            sessionStore.Samples,
                            out var alignmentSource);
                        sessionStore.RecordScreenshot(alignedScreenshot, timelineGeneration);
                        Logger.Write(
                            string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1328367321), screenshot.SessionId, sessionStore.Screenshots.Count) +
                            string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1641337586), sessionStore.Screenshots.LastOrDefault()?.TimestampUnixMs) +
                            string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1652580888), screenshot.RelativeMs, alignedScreenshot.RelativeMs, alignmentSource));
                    }, ClientInvariantResourceRuntime.Get(1571044824));
                },
                static text => Logger.Write(text),
                StringTable.ResourceString291()),
            null,
            () =>
            {
                sessionLogAppender.BeginSessionCapture();
            },
            () =>
            {
                // The finally block makes sure pending handshake work is cancelled even if ending
                // log capture throws.
                try
                {
                    sessionLogAppender.EndSessionCapture();
                }
                finally
                {
                    handshakeGate.CancelPending();
                }
            },
            (handle, completion) =>
            {
                // A stop requested by the user is not a failure, so the session is left as it is.
                if (completion.StoppedByUser)
                {
                    return;
                }

                dispatcher.BeginInvoke(new Action(() =>
                {
                    // The failure is applied only while this handle is still the active session,
                    // so a newer session is never marked failed by an older completion.
                    if (!sessionRunner.ClearActiveSession(handle))
                    {
                        return;
                    }

                    // The last capability text is passed through unchanged, so only the failure
                    // message changes.
                    sessionStore.MarkFailed(
                        BuildSamplingFailureMessage(completion),
                        sessionStore.LastCapabilityText);
                    refreshViewModel();
                }));
            });
    }

    private static string BuildSamplingFailureMessage(IosSamplingCompletion completion)
    {
        // An explicit failure reason always takes precedence over the kind mapping; any kind
        // without its own case falls back to the generic message.
        if (!string.IsNullOrWhiteSpace(completion.FailureReason))
        {
            return completion.FailureReason!;
        }

        return completion.FailureKind switch
        {
            IosSamplingFailureKind.BridgeRestartLimit => Localizer.Service.Get(208540793),
            IosSamplingFailureKind.BridgeUnexpectedExit => Localizer.Service.Get(172189446),
            IosSamplingFailureKind.BridgeFatalOutput => Localizer.Service.Get(166178665),
            IosSamplingFailureKind.BridgeStartupStalled => Localizer.Service.Get(348005662),
            IosSamplingFailureKind.BridgeStreamStalled => Localizer.Service.Get(108954408),
            _ => Localizer.Service.Get(292687834),
        };
    }

    private static void BindPresentSubscribeStatus(
        SampleNotification sample,
        ConcurrentDictionary<string, int> acceptedSampleCounts)
    {
    }

    /// <summary>
    /// A window of 150 ms is passed to the refresh coordinator when it is created.
    /// </summary>
    private static readonly TimeSpan FirstSampleRefreshDebounceWindow = TimeSpan.FromMilliseconds(150);
}
