/*
 * Runs SamplingStart.RunAsync with an entitlement delegate, a start delegate and a gateway, each
 * of which appends its step name to a shared list. That lets each test assert the exact call
 * sequence beside the returned stage and whether the lease is still held. A further test builds
 * one iOS sample from sysmontap and graphics.opengl snapshots through IosMetricSampler and
 * SampleStream, then feeds it to GpuSampleAggregator with every metric selected.
 */
using Adapters;
using App.Capture;
using JsonContexts;
using SessionExport;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Desktop;
using ZalvaRel.Infrastructure.Auth;
using ZalvaRel.IosDeviceService;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.Sampling;

namespace ZalvaRel.Tests;

// The desktop's sampling start (SamplingStart, called by MainWindow.AwaitFlowAsync): entitlement, then the admission
// lease, then the session start; a refused step ends it, and a failed start gives the lease back.
public sealed class SamplingStartTests
{
    /// <summary>
    /// One shared signed-in session for all tests. Its tokens expire an hour and a day after the
    /// class loads, so they are valid for the whole run.
    /// </summary>
    private static readonly AuthenticatedSession Session = new(
        "http://localhost",
        new AuthTokenPair("access", DateTimeOffset.UtcNow.AddHours(1), "refresh", DateTimeOffset.UtcNow.AddDays(1)),
        new AuthUserProfile(Guid.NewGuid(), "ana@example.com", "Ana", null, null, false, DateTimeOffset.UtcNow));

    /// <summary>
    /// Each step appends its name here, and since xUnit builds a new instance per test, every test
    /// starts with an empty list.
    /// </summary>
    private readonly List<string> calls = [];

    [Fact]
    public async Task StartsAfterTheEntitlementAndAnAcceptedLease()
    {
        // The two nulls are passed as they stand, and the gateway alone answers the lease calls.
        var admission = new AdmissionLeaseClient(new Gateway(calls, accept: true), null, null);

        var (stage, _, _) = await RunAsync(admission, entitled: true, startSucceeds: true);

        Assert.Equal(SamplingStartStage.Started, stage);
        Assert.Equal(["entitlement", "admission", "start"], calls);
        // The lease is still held after a successful start, so the test releases it itself.
        Assert.True(admission.HasAdmission);
        await admission.ReleaseAdmissionAsync(CancellationToken.None);
    }

    [Theory]
    [InlineData(false, true, nameof(SamplingStartStage.NotEntitled), new[] { "entitlement" })]
    [InlineData(true, false, nameof(SamplingStartStage.AdmissionRefused), new[] { "entitlement", "admission" })]
    public async Task ARefusedCheckStartsNothing(bool entitled, bool accept, string expected, string[] expectedCalls)
    {
        var admission = new AdmissionLeaseClient(new Gateway(calls, accept), null, null);

        var (stage, _, _) = await RunAsync(admission, entitled, startSucceeds: true);

        Assert.Equal(expected, stage.ToString());
        Assert.Equal(expectedCalls, calls);
        // With accept false the gateway's decision carries no lease id, and no lease is held
        // afterwards.
        Assert.False(admission.HasAdmission);
    }

    [Fact]
    public async Task AFailedStartGivesTheLeaseBack()
    {
        var admission = new AdmissionLeaseClient(new Gateway(calls, accept: true), null, null);

        var (stage, _, attempt) = await RunAsync(admission, entitled: true, startSucceeds: false);

        Assert.Equal(SamplingStartStage.StartFailed, stage);
        // The error text comes from the failed SessionStartResult that RunAsync's start delegate
        // builds.
        Assert.Equal("no device", attempt!.Result.ErrorText);
        // release is logged by RemoveSessionAsync after start, so the lease is given back only
        // once the start has failed.
        Assert.Equal(["entitlement", "admission", "start", "release"], calls);
        Assert.False(admission.HasAdmission);
    }

    [Fact]
    public void TheIosHelpersFirstSampleOpensTheStartGateForTheDefaultSelection()
    {
        // The helper's Sample stream as SampleStream.Run joins it: the sysmontap and graphics.opengl providers'
        // snapshots (no per-core frequency on an iPhone), IosMetricSampler's merge, then the SampleNotification it sends.
        var sysmontap = IosMetricSnapshotBuilder.BuildSnapshot(new Dictionary<string, object?>
        {
            ["Processes"] = new Dictionary<string, object?> { ["42"] = new Dictionary<string, object?> { ["pid"] = 42L, ["cpuUsage"] = 30.0, ["physFootprint"] = 100L * 1024 * 1024 } },
            ["SystemCPUUsage"] = new Dictionary<string, object?> { ["CPU_TotalLoad"] = 150.0 },
            ["EnabledCPUs"] = 6L,
            ["PerCPUUsage"] = new List<object?> { new Dictionary<string, object?> { ["CPU_TotalLoad"] = 50.0 } },
        }, "42");
        // The graphics snapshot starts from Unavailable and sets 58 FPS, a frame time of 1000/58,
        // about 17.24 ms, and 42 percent GPU use with matching counters.
        var graphics = IosMetricSnapshot.Unavailable("ios_csharp_native") with
        {
            Fps = 58, FrameTimeMs = 1000 / 58d, GpuUsagePercent = 42,
            GpuCounters = new Dictionary<string, double> { ["ios.graphics.opengl.available"] = 1, ["ios.gpu.dtx.Device Utilization %"] = 42, ["ios.gpu.dtx.enabled"] = 1 },
        };
        // TCP resolves to sysmontap and UDP to graphics.opengl, and each provider name maps to the
        // snapshot built above.
        var record = new ExecutionRecord(null, new DeviceMetrics(),
            new Dictionary<TunnelProtocol, ProviderResolution>
            {
                [TunnelProtocol.Tcp] = new(TunnelProtocol.Tcp, "sysmontap", null, false, false),
                [TunnelProtocol.Udp] = new(TunnelProtocol.Udp, "graphics.opengl", null, false, true),
            },
            new Dictionary<string, ProviderExecution> { ["sysmontap"] = new(sysmontap, null), ["graphics.opengl"] = new(graphics, null) });
        // The sample time is fixed at 1000 ms so that the notification's timestamp is known.
        var snapshot = new IosMetricSampler(new IosMetricMerger(), new SnapshotResolver()).Sample(record) with { SampleTimestampUnixMs = 1000 };
        var sample = SampleStream.ToSampleNotification(snapshot, new SampleCommand("00008110-001A2B3C4D5E6F70", "com.example.game", "S1"), 0);

        var gate = new GpuSampleAggregator();
        // The gate is reset with every metric selected and then armed before the first sample
        // arrives.
        gate.Reset(SamplingSelection.All);
        gate.Arm();

        // The first sample after arming is placed at relative time 0.
        Assert.Equal(0, gate.CaptureSample(sample)?.RelativeMs);
        // No selected metric is left pending, so this one merged sample is enough to open the gate
        // for the default selection.
        Assert.Empty(gate.Evaluate(sample).PendingMetrics);
    }

    private Task<(SamplingStartStage, AdmissionDecision?, SessionStartAttempt?)> RunAsync(
        AdmissionLeaseClient admission, bool entitled, bool startSucceeds) =>
        SamplingStart.RunAsync(
            () =>
            {
                calls.Add("entitlement");
                return Task.FromResult(entitled);
            },
            admission,
            Session,
            "client-1",
            null,
            SamplingSelection.All,
            _ =>
            {
                calls.Add("start");
                return startSucceeds
                    ? new SessionStartAttempt(new SessionStartResult(true, null, null, null), new SessionHandle(() => { }, () => { }))
                    : new SessionStartAttempt(new SessionStartResult(false, null, null, "no device"), null);
            },
            CancellationToken.None);

    /// <summary>
    /// The gateway logs admission and release. It returns a new lease id only when accepting, with
    /// fixed counts and durations. The heartbeat call throws, so any lease check during a test
    /// makes it fail.
    /// </summary>
    private sealed class Gateway(List<string> calls, bool accept) : ISessionGateway
    {
        public Task<AdmissionDecision> GetSessionByNameAsync(AuthenticatedSession session, string name, CancellationToken cancellationToken)
        {
            calls.Add("admission");
            return Task.FromResult(new AdmissionDecision(accept, accept ? Guid.NewGuid() : null, 1, 1, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(10)));
        }

        public Task<LeaseCheckResult> GetSessionDataAsync(AuthenticatedSession session, Guid sessionId, bool includeDetails, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("no heartbeat within the test");

        public Task RemoveSessionAsync(AuthenticatedSession session, Guid sessionId, CancellationToken cancellationToken)
        {
            calls.Add("release");
            return Task.CompletedTask;
        }
    }
}
