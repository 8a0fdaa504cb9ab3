using JsonContexts;
using SessionExport;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Desktop;
using ZalvaRel.Infrastructure.Auth;

namespace ZalvaRel.Tests;

// The desktop's sampling start (SamplingStart, called by MainWindow.AwaitFlowAsync): entitlement, then the admission
// lease, then the session start; a refused step ends it, and a failed start gives the lease back.
public sealed class SamplingStartTests
{
    private static readonly AuthenticatedSession Session = new(
        "http://localhost",
        new AuthTokenPair("access", DateTimeOffset.UtcNow.AddHours(1), "refresh", DateTimeOffset.UtcNow.AddDays(1)),
        new AuthUserProfile(Guid.NewGuid(), "ana@example.com", "Ana", null, null, false, DateTimeOffset.UtcNow));

    private readonly List<string> calls = [];

    [Fact]
    public async Task StartsAfterTheEntitlementAndAnAcceptedLease()
    {
        var admission = new AdmissionLeaseClient(new Gateway(calls, accept: true), null, null);

        var (stage, _, _) = await RunAsync(admission, entitled: true, startSucceeds: true);

        Assert.Equal(SamplingStartStage.Started, stage);
        Assert.Equal(["entitlement", "admission", "start"], calls);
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
        Assert.False(admission.HasAdmission);
    }

    [Fact]
    public async Task AFailedStartGivesTheLeaseBack()
    {
        var admission = new AdmissionLeaseClient(new Gateway(calls, accept: true), null, null);

        var (stage, _, attempt) = await RunAsync(admission, entitled: true, startSucceeds: false);

        Assert.Equal(SamplingStartStage.StartFailed, stage);
        Assert.Equal("no device", attempt!.Result.ErrorText);
        Assert.Equal(["entitlement", "admission", "start", "release"], calls);
        Assert.False(admission.HasAdmission);
    }

    [Fact]
    public void AnIosSampleWithGpuCountersOpensTheIosStartGate()
    {
        // With GPU selected, the iOS start waits in GpuSampleAggregator for a sample with the GPU counters the helper
        // sends (IosGraphicsSampler.cs: the graphics.opengl values as "ios.gpu.dtx.<name>", then "ios.gpu.dtx.enabled").
        var gate = new GpuSampleAggregator();
        gate.Reset(SamplingSelection.Gpu);
        gate.Arm();
        var sample = new SampleNotification("S1", "00008110-001A2B3C4D5E6F70", 4242, 58, 17.2, 25, 40, "ios_native", 350000, 0, 0,
            GpuUsagePercent: 42, RelativeMs: 1000, GpuCounters: new Dictionary<string, double>
            {
                ["ios.graphics.opengl.available"] = 1,
                ["ios.gpu.dtx.Device Utilization %"] = 42,
                ["ios.gpu.dtx.enabled"] = 1,
            });

        Assert.Equal(0, gate.CaptureSample(sample)?.RelativeMs);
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
