using System.Runtime.ExceptionServices;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// Reads the agent's notifications on a background thread: samples go through the semantic enricher to
/// <c>onSample</c>, screenshots to <c>onScreenshot</c>. A read failure that no stop request explains is passed to
/// <c>onUnexpectedFailure</c> and kept for <see cref="ThrowIfFailed"/>.
/// </summary>
internal sealed class SamplePump
{
    private readonly IAgentSessionTransport _transport;
    private readonly Action<SampleNotification> _onSample;
    private readonly Action<ScreenshotNotification>? _onScreenshot;
    private readonly IGpuSemanticSampleEnricher _enricher;
    private readonly Action<Exception> _onUnexpectedFailure;
    private readonly ManualResetEventSlim _firstSampleOrEnd = new();
    private readonly Thread _thread;
    private volatile bool _stopRequested;
    private volatile ExceptionDispatchInfo? _failure;

    private SamplePump(
        IAgentSessionTransport transport,
        Action<SampleNotification> onSample,
        Action<ScreenshotNotification>? onScreenshot,
        IGpuSemanticSampleEnricher enricher,
        Action<Exception> onUnexpectedFailure)
    {
        _transport = transport;
        _onSample = onSample;
        _onScreenshot = onScreenshot;
        _enricher = enricher;
        _onUnexpectedFailure = onUnexpectedFailure;
        _thread = new Thread(Run) { IsBackground = true, Name = nameof(SamplePump) };
    }

    public static SamplePump Start(
        IAgentSessionTransport transport,
        Action<SampleNotification> onSample,
        Action<ScreenshotNotification>? onScreenshot,
        IGpuSemanticSampleEnricher enricher,
        Action<string>? diagnosticTrace,
        Action<Exception> onUnexpectedFailure)
    {
        var pump = new SamplePump(transport, onSample, onScreenshot, enricher, onUnexpectedFailure);
        pump._thread.Start();
        return pump;
    }

    /// <summary>
    /// Waits for the first sample; throws the pump's failure, or <see cref="TimeoutException"/> when none came in time.
    /// </summary>
    public void WaitForSample(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!_firstSampleOrEnd.Wait(timeout, cancellationToken))
        {
            throw new TimeoutException(timeout.ToString());
        }

        ThrowIfFailed();
    }

    /// <summary>
    /// Waits for the read loop to end (not when called from the loop itself, as a failure callback does).
    /// </summary>
    public void WaitForCompletion(bool stopRequested)
    {
        _stopRequested |= stopRequested;
        if (Thread.CurrentThread != _thread)
        {
            _thread.Join();
        }
    }

    public void RequestStop() => _stopRequested = true;

    public void ThrowIfFailed() => _failure?.Throw();

    private void Run()
    {
        try
        {
            while (!_stopRequested)
            {
                var notification = _transport.ReadNotification() ?? throw new EndOfStreamException();
                if (notification.Sample is not null)
                {
                    _onSample(_enricher.Enrich(notification.Sample));
                    _firstSampleOrEnd.Set();
                }

                if (notification.Screenshot is not null)
                {
                    _onScreenshot?.Invoke(notification.Screenshot);
                }
            }
        }
        catch (Exception exception) when (!_stopRequested)
        {
            _failure = ExceptionDispatchInfo.Capture(exception);
            _firstSampleOrEnd.Set();
            _onUnexpectedFailure(exception);
        }
        catch (Exception)
        {
            // The transport was closed by the stop request.
        }
        finally
        {
            _firstSampleOrEnd.Set();
        }
    }
}
