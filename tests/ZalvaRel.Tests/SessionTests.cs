/*
 * Tests the session lifecycle against an in-memory store and runner. A fake platform starter
 * drives the start use case through its progress callbacks. The store's state, error text and the
 * runner's active-session flag are then checked after starts that succeed, fail, throw or find no
 * platform, and after stops that succeed or throw. Samples recorded under an older timeline
 * generation are expected to be left out of the export, which is then reloaded into a fresh store.
 * The last test sends each iOS helper message kind through protobuf bytes and back.
 */
using Google.Protobuf;
using ZalvaRel.Application.Platforms;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Contracts.Sessions;
using ProtoEnvelope = ZalvaRel.Contracts.iOS.Protocol.Proto.Envelope;

namespace ZalvaRel.Tests;

public class SessionTests
{
    /// <summary>
    /// Its Start only forwards the progress callback to the supplied delegate, so each test decides
    /// what progress is reported and whether the attempt starts, fails or throws; SeenStates lets
    /// that delegate log the store state after each report.
    /// </summary>
    private sealed class FakeStarter(Func<Action<SessionStartProgress>, SessionStartAttempt> start) : IPlatformSessionStarter
    {
        public List<SessionState> SeenStates { get; } = [];
        public DevicePlatform Platform => DevicePlatform.Android;

        public SessionStartAttempt Start(SessionStartOptions options, CancellationToken cancellationToken, Action<SessionStartProgress> reportProgress)
            => start(reportProgress);
    }

    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets a fresh store and runner,
    /// which the start and stop use cases share.
    /// </summary>
    private readonly SessionStore store = new();
    private readonly SessionRunner runner = new();

    private static CapabilitySnapshot Capability(string status) => new()
    {
        DeviceId = "dev1", AndroidVersion = "14", Abi = "arm64-v8a", GpuBackend = "kgsl",
        MemoryProvider = "dumpsys", FpsProvider = "gfxinfo", TimestampUnixMs = 1, Status = status
    };

    /// <summary>
    /// Only the relative time and the FPS vary between calls; every other field is fixed.
    /// </summary>
    private static SampleNotification Sample(long relativeMs, double fps) =>
        new("s1", "dev1", 42, fps, 16.6, 10, 20, "kgsl", 1000, 200, 300, RelativeMs: relativeMs);

    /// <summary>
    /// The package name is padded with spaces so the tests can check that the started session keeps
    /// it trimmed.
    /// </summary>
    private SessionStartAttempt Start(FakeStarter starter) =>
        new StartSessionUseCase(store, runner, new PlatformServiceRegistry([starter]))
            .Execute(new SessionStartOptions("dev1", " com.example.game "));


    [Theory]
    [InlineData("ok", SessionState.Running)]
    [InlineData("degraded", SessionState.Degraded)]
    public void StartMovesThroughTheStartPhasesAndKeepsTheSession(string status, SessionState expected)
    {
        // Declared before it is assigned so the lambda can reach the starter's own SeenStates.
        FakeStarter? starter = null;
        starter = new FakeStarter(report =>
        {
            foreach (var step in new[] { SessionStartProgress.QueueingAgentAction, SessionStartProgress.DeployingAgent, SessionStartProgress.AgentStartAccepted })
            {
                report(step);
                // The state is read right after each report, so the list holds the state each
                // progress step moved the store to.
                starter!.SeenStates.Add(store.State);
            }

            return SessionStartAttempt.Started(new SessionStartResult(true, Capability(status), "hello", null), new SessionHandle(() => { }, () => { }));
        });

        Start(starter);

        // Each step maps to one state: queueing to Deploying, deploying to Handshaking, start
        // accepted to Sampling.
        Assert.Equal([SessionState.Deploying, SessionState.Handshaking, SessionState.Sampling], starter.SeenStates);
        // The capability status picks the final state: "ok" gives Running and "degraded" gives
        // Degraded.
        Assert.Equal(expected, store.State);
        Assert.Equal("com.example.game", store.TargetPackage);
        Assert.Equal("hello", store.LastCapabilityText);
        Assert.True(runner.HasActiveSession);
    }

    [Fact]
    public void FailedStartMarksTheSessionFailedWithoutAnActiveSession()
    {
        // A refused attempt copies the result's error text into LastError and registers no session
        // with the runner.
        Start(new FakeStarter(_ => SessionStartAttempt.Failed(new SessionStartResult(false, null, "raw", "agent refused"))));
        Assert.Equal(SessionState.Failed, store.State);
        Assert.Equal("agent refused", store.LastError);
        Assert.False(runner.HasActiveSession);

        // A starter that throws lets the exception out of Execute, yet the store is still left
        // Failed with the exception's message.
        Assert.Throws<InvalidOperationException>(() => Start(new FakeStarter(_ => throw new InvalidOperationException("adb gone"))));
        Assert.Equal(SessionState.Failed, store.State);
        Assert.Equal("adb gone", store.LastError);

        // With no starter registered, an iOS selection throws NotSupportedException and the store
        // is still marked Failed.
        var iosOnly = new StartSessionUseCase(store, runner, new PlatformServiceRegistry([]));
        Assert.Throws<NotSupportedException>(() => iosOnly.Execute(new SessionStartOptions(new DeviceSelection("u1", DevicePlatform.iOS), "app")));
        Assert.Equal(SessionState.Failed, store.State);
    }

    [Fact]
    public void StopStopsTheCollectorAndExportsTheStoppedSession()
    {
        var stops = 0;
        Start(new FakeStarter(_ => SessionStartAttempt.Started(new SessionStartResult(true, Capability("ok"), "hello", null), new SessionHandle(() => stops++, () => { }))));
        // Samples carry the generation they belong to; the third one uses an older generation and
        // must not appear in the export.
        var generation = store.TimelineGeneration;
        store.RecordSample(Sample(0, 60), generation);
        store.RecordSample(Sample(500, 58), generation);
        store.RecordSample(Sample(900, 1), generation - 1);

        new StopSessionUseCase(store, runner).Execute();

        // The handle's first delegate is the stop callback, and a stop runs it exactly once.
        Assert.Equal(1, stops);
        Assert.Equal(SessionState.Stopped, store.State);
        Assert.False(runner.HasActiveSession);
        var package = store.CreateExportPackage();
        Assert.Equal(SessionExportPackage.CurrentSchemaVersion, package.FormatVersion);
        Assert.Equal("com.example.game", package.TargetPackage);
        // Only the two current-generation samples are exported, with milliseconds turned into
        // seconds: 0 ms gives 0 and 500 ms gives 0.5.
        Assert.Equal([0, 0.5], package.Timeline.Samples.Select(point => point.RelativeSeconds));

        var reloaded = new SessionStore();
        reloaded.LoadExportPackage(package);
        // After reloading, the last exported sample, at 58 FPS, becomes the store's LastSample.
        Assert.Equal(58, reloaded.LastSample!.Fps);
    }

    [Fact]
    public void FailedStopKeepsTheSessionActive()
    {
        // The stop callback throws, so this stop must fail.
        Start(new FakeStarter(_ => SessionStartAttempt.Started(new SessionStartResult(true, Capability("ok"), "hello", null), new SessionHandle(() => throw new IOException("socket closed"), () => { }))));

        new StopSessionUseCase(store, runner).Execute();

        Assert.Equal(SessionState.Failed, store.State);
        Assert.Equal("socket closed", store.LastError);
        // A failed stop sets Failed with the exception message, but the runner keeps the session
        // registered.
        Assert.True(runner.HasActiveSession);
    }

    [Fact]
    public void IosWireMapperRoundTripsEveryEnvelopeKind()
    {
        // The optional collections are filled so that their mapping is covered as well.
        var sample = Sample(250, 59.5) with
        {
            CpuCorePercents = [10, 20], GpuCounters = new Dictionary<string, double> { ["alu"] = 0.5 },
            GpuSemanticCounters = [new GpuSemanticCounter("gpu", "ALU", 0.5, "%", "alu", "ALU_BUSY", "ok")],
            UnityCustomMetrics = [new UnityCustomMetricPoint("c", "k", "t", "avg", 2)], FrameTimesMsX10 = [166]
        };
        var messages = new[]
        {
            new IosHelperTransportMessage(IosHelperStreamMessageKind.Sample, Sample: sample),
            new IosHelperTransportMessage(IosHelperStreamMessageKind.Status, Status: new IosHelperStatusPayload("dvt", "ready", "up")),
            new IosHelperTransportMessage(IosHelperStreamMessageKind.Error, Fatal: true, Code: "E1", Message: "lost"),
            new IosHelperTransportMessage(IosHelperStreamMessageKind.Screenshot, Screenshot: new ScreenshotNotification("s1", "u1", 5, 6, null, ScreenshotImageFormat.Jpeg, ScreenshotKind.Preview, 320, null, [1, 2, 3])),
            new IosHelperTransportMessage(IosHelperStreamMessageKind.ScreenshotRequest, ScreenshotRequest: new ScreenshotRequest("s1", ScreenshotMode.Continuous, 1000, ScreenshotKind.Preview, ScreenshotImageFormat.Jpeg, 80, 320)),
            new IosHelperTransportMessage(IosHelperStreamMessageKind.ScreenshotStop, ScreenshotStopRequest: new ScreenshotStopRequest("s1")),
        };

        // Each message is written to protobuf bytes, parsed with the generated parser and mapped
        // back, so both directions of the mapper are checked in one pass.
        foreach (var message in messages)
        {
            var bytes = IosProtobufWireMapper.CreateProtoEnvelope(message).ToByteArray();
            var envelope = ProtoEnvelope.Parser.ParseFrom(bytes);
            var mapped = IosProtobufWireMapper.MapProtoEnvelope(envelope);

            // The protobuf text form leaves out default values, so the mapper must put a
            // non-default protocol version on every envelope.
            Assert.Contains("protocolVersion", envelope.ToString());
            Assert.Equal(message.Kind, mapped.Kind);
            Assert.Equal(message.Status, mapped.Status);
            Assert.Equal((message.Fatal, message.Code, message.Message), (mapped.Fatal, mapped.Code, mapped.Message));
            Assert.Equal(message.ScreenshotRequest, mapped.ScreenshotRequest);
            Assert.Equal(message.ScreenshotStopRequest, mapped.ScreenshotStopRequest);
        }

        // Sample and screenshot payloads are compared field by field; the frame time comes back as
        // a numeric type that is cast to int before comparing.
        var back = IosProtobufWireMapper.MapProtoEnvelope(ProtoEnvelope.Parser.ParseFrom(IosProtobufWireMapper.CreateProtoEnvelope(messages[0]).ToByteArray())).Sample!;
        Assert.Equal((59.5, 250L, 0.5, 166), (back.Fps, back.RelativeMs, back.GpuCounters!["alu"], (int)back.FrameTimesMsX10![0]));
        Assert.Equal(sample.GpuSemanticCounters, back.GpuSemanticCounters);
        Assert.Equal(sample.UnityCustomMetrics, back.UnityCustomMetrics);
        var shot = IosProtobufWireMapper.MapProtoEnvelope(ProtoEnvelope.Parser.ParseFrom(IosProtobufWireMapper.CreateProtoEnvelope(messages[3]).ToByteArray())).Screenshot!;
        // The three raw image bytes come back as Base64 text in ImageBase64, together with format,
        // kind and max long edge.
        Assert.Equal(("AQID", ScreenshotImageFormat.Jpeg, ScreenshotKind.Preview, 320), (shot.ImageBase64, shot.Format, shot.Kind, shot.MaxLongEdge));
    }
}
