using System.Net;
using System.Net.Sockets;
using Google.Protobuf;
using ZalvaRel.Application.Sessions;
using ZalvaRel.Contracts.Devices;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Infrastructure.Android.Adb;
using ZalvaRel.Infrastructure.Android.Deployment;
using ZalvaRel.Infrastructure.Android.Protocol;
using ZalvaRel.Infrastructure.Android.Protocol.Mapping;
using ZalvaRel.Infrastructure.Android.Protocol.Proto;
using SampleNotification = ZalvaRel.Contracts.Messages.SampleNotification;
using ProtoSample = ZalvaRel.Infrastructure.Android.Protocol.Proto.SampleNotification;
using HelloResponse = ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloResponse;
using ScreenshotNotification = ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotNotification;
using UnityCustomMetricPoint = ZalvaRel.Infrastructure.Android.Protocol.Proto.UnityCustomMetricPoint;
using StopSessionRequest = ZalvaRel.Infrastructure.Android.Protocol.Proto.StopSessionRequest;

namespace ZalvaRel.Tests;

public class AndroidTests
{
    private sealed class FakeRunner(Func<string[], CommandResult> answer) : IAdbCommandRunner
    {
        public List<string> Calls { get; } = [];

        public CommandResult Run(TimeSpan timeout, params string[] argumentTokens) => Run(argumentTokens);

        public CommandResult Run(CancellationToken cancellationToken, params string[] argumentTokens) => Run(argumentTokens);

        public CommandResult Run(params string[] argumentTokens)
        {
            lock (Calls)
            {
                Calls.Add(string.Join(' ', argumentTokens));
            }

            return answer(argumentTokens);
        }
    }

    private sealed class FakeShells : IAdbProcessSessionFactory, IAdbProcessSession
    {
        public List<string> Commands { get; } = [];
        public bool Disposed { get; private set; }
        public IAdbProcessSession StartShell(string deviceSerial, string shellCommand)
        {
            Commands.Add(deviceSerial + ": " + shellCommand);
            return this;
        }

        public string ReadLine() => string.Empty;
        public void WriteLine(string line) { }
        public bool HasExited => Disposed;
        public int? ExitCode => null;
        public string StandardError => string.Empty;
        public void Dispose() => Disposed = true;
    }

    private static CommandResult Ok(string stdout = "") => new(0, stdout, string.Empty);

    private static HelloResponse Hello(string status) => new()
    {
        DeviceId = "dev1", AndroidVersion = "14", Abi = "arm64-v8a", GpuBackend = "kgsl", GpuModel = "Adreno740",
        MemoryProvider = "dumpsys", FpsProvider = "gfxinfo", TimestampUnixMs = 5, Status = status,
    };

    private static void Write(Stream stream, Envelope envelope) => ProtobufFrameWriter.WriteFrame(stream, envelope.ToByteArray());

    private static Envelope Read(Stream stream) => Envelope.Parser.ParseFrom(ProtobufFrameReader.ReadFrame(stream, 1 << 20));

    [Fact]
    public void LauncherDeploysForwardsHandshakesAndPumpsSamplesUntilStopped()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var received = new List<Envelope>();
        var agent = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            Write(stream, new Envelope { ProtocolVersion = 1, HelloResponse = Hello("ok") });
            var start = Read(stream);
            received.Add(start);
            Write(stream, new Envelope { SessionId = start.SessionId, SampleNotification = new ProtoSample { DeviceId = "dev1", Fps = 60, GpuBackend = "kgsl" } });
            for (var envelope = Read(stream); ; envelope = Read(stream))
            {
                received.Add(envelope);
                if (envelope.PayloadCase == Envelope.PayloadOneofCase.StopSessionRequest)
                {
                    return;
                }
            }
        });
        var runner = new FakeRunner(_ => Ok());
        var shells = new FakeShells();
        var deployed = new List<string>();
        var samples = new List<SampleNotification>();
        var launcher = new RemoteSessionLauncher(
            deployed.Add,
            shells,
            samples.Add,
            sessionIdFactory: () => "s1",
            portForwarder: new AdbPortForwarder(runner),
            localPortFactory: () => port);

        var attempt = launcher.StartSession(new SessionStartOptions("dev1", "com.example.game"), CancellationToken.None);
        attempt.Handle!.CaptureScreenshot();
        attempt.Handle.Stop();
        Assert.True(agent.Wait(TimeSpan.FromSeconds(10)));
        listener.Stop();

        Assert.True(attempt.Result.IsSuccess);
        Assert.Equal("kgsl", attempt.Result.Capability!.GpuBackend);
        Assert.Equal(["dev1"], deployed);
        Assert.Equal(
            ["dev1: CLASSPATH=/data/local/tmp/zalvarel-console.jar app_process /data/local/tmp com.example.zalvarel.ConsoleMain dev1 --transport socket-protobuf --socket zalvarel_dev1"],
            shells.Commands);
        Assert.Equal([$"-s dev1 forward tcp:{port} localabstract:zalvarel_dev1", $"-s dev1 forward --remove tcp:{port}"], runner.Calls);
        Assert.True(shells.Disposed);
        Assert.Equal(("s1", "dev1", 60d), (samples[0].SessionId, samples[0].DeviceId, samples[0].Fps));
        Assert.Equal(
            [Envelope.PayloadOneofCase.StartSessionRequest, Envelope.PayloadOneofCase.ScreenshotRequest, Envelope.PayloadOneofCase.StopSessionRequest],
            received.Select(envelope => envelope.PayloadCase));
        Assert.Equal(("s1", "com.example.game", 0), (received[0].SessionId, received[0].StartSessionRequest.TargetPackage, received[0].StartSessionRequest.SamplingFlags));
    }

    [Fact]
    public void DevicesListsOnlyReadySerialsWithTheirNamesAndConnectionKinds()
    {
        var runner = new FakeRunner(args => string.Join(' ', args) switch
        {
            "devices" => Ok("List of devices attached\nR58M1\tdevice\n192.168.1.23:5555\tdevice\nOFF1\toffline\nNEW1\tunauthorized\n"),
            "-s R58M1 shell getprop ro.product.manufacturer" => Ok("samsung\n"),
            "-s R58M1 shell getprop ro.product.model" => Ok("SM-S918B\n"),
            _ => new CommandResult(1, string.Empty, "error"),
        });

        var devices = new ConnectedDeviceService(runner).ListDevices();

        Assert.Equal(
            [("R58M1", "samsung SM-S918B", ConnectedDeviceConnectionKind.Usb), ("192.168.1.23:5555", "192.168.1.23:5555", ConnectedDeviceConnectionKind.Tcp)],
            devices.Select(device => (device.Serial, device.DisplayName, device.LegacyConnectionKind)));
        Assert.Throws<InvalidOperationException>(() => new ConnectedDeviceService(new FakeRunner(_ => new CommandResult(1, "", "no adb"))).ListDevices());
    }

    [Theory]
    [InlineData("ok", true)]
    [InlineData("degraded", true)]
    [InlineData("unsupported", false)]
    [InlineData("crashed", false)]
    public void HelloResponseBecomesTheCapabilityTheStartAcceptsOrRefuses(string status, bool started)
    {
        var line = AndroidWireMapper.MapProtoHelloResponseToJsonLine(new Envelope { HelloResponse = Hello(status) });

        var result = CapabilityParser.Parse(line);

        Assert.Equal(started, result.IsSuccess);
        Assert.Equal(started ? "Adreno740" : null, result.Capability?.GpuModel);
        Assert.Equal(started, result.ErrorText is null);
        Assert.False(CapabilityParser.Parse("not json").IsSuccess);
    }

    [Fact]
    public void WireMapperBuildsTheStartStopAndScreenshotEnvelopes()
    {
        var start = AndroidWireMapper.CreateProtoStartSessionEnvelope("s1", "com.example.game", 1000, 500, 6, ["group10.countable74"], "com.example.game:ui");
        var shot = AndroidWireMapper.CreateProtoScreenshotRequestEnvelope("s1", ScreenshotMode.Live, 1000, ScreenshotKind.FullDisplay, ScreenshotImageFormat.Jpeg, 70, 640);
        var stop = AndroidWireMapper.CreateProtoStopSessionEnvelope("s1");
        var shotStop = AndroidWireMapper.CreateProtoScreenshotStopEnvelope("s1");

        Assert.All(new[] { start, shot, stop, shotStop }, envelope => Assert.Equal((1u, "s1"), (envelope.ProtocolVersion, envelope.SessionId)));
        Assert.Equal(
            ("com.example.game", 1000, 500, 6, "group10.countable74", "com.example.game:ui"),
            (start.StartSessionRequest.TargetPackage, start.StartSessionRequest.CpuGpuIntervalMs, start.StartSessionRequest.MemoryIntervalMs,
                start.StartSessionRequest.SamplingFlags, start.StartSessionRequest.AdrenoCounterRequestSpecs.Single(), start.StartSessionRequest.TargetProcessName));
        Assert.Equal(
            ((int)ScreenshotMode.Live, 1000, (int)ScreenshotKind.FullDisplay, (int)ScreenshotImageFormat.Jpeg, 70, 640),
            (shot.ScreenshotRequest.Mode, shot.ScreenshotRequest.IntervalMs, shot.ScreenshotRequest.Kind, shot.ScreenshotRequest.Format, shot.ScreenshotRequest.Quality, shot.ScreenshotRequest.MaxLongEdge));
        Assert.Equal(Envelope.PayloadOneofCase.StopSessionRequest, stop.PayloadCase);
        Assert.Equal(Envelope.PayloadOneofCase.ScreenshotStopRequest, shotStop.PayloadCase);
    }

    [Fact]
    public void WireMapperMapsSamplesAndScreenshotsWithTheEnvelopeSession()
    {
        var proto = new ProtoSample { DeviceId = "dev1", AppPid = 42, Fps = 59.5, GpuBackend = "kgsl", MemoryPssKb = 1000, RelativeMs = 2000, GpuModel = "", MemoryAvailableKb = 77, UnityCustomLabel = "boss" };
        proto.GpuCounters["group10.countable74"] = 3;
        proto.CpuCorePercents.Add([10, 20]);
        proto.FrameTimesMsX10.Add(166);
        proto.UnityCustomMetrics.Add(new UnityCustomMetricPoint { Category = "game", Key = "enemies", Type = "count", Aggregate = "last", Value = 12 });

        var sample = AndroidWireMapper.MapProtoSampleNotification(new Envelope { SessionId = "s1", SampleNotification = proto });
        var shot = AndroidWireMapper.MapProtoScreenshotNotification(new Envelope
        {
            SessionId = "s1",
            ScreenshotNotification = new ScreenshotNotification { DeviceId = "dev1", ImageData = ByteString.CopyFrom(1, 2, 3), Format = (int)ScreenshotImageFormat.Png, Kind = (int)ScreenshotKind.FullDisplay },
        });

        Assert.Equal(("s1", "dev1", 42, 59.5, 1000, 2000L, 77), (sample.SessionId, sample.DeviceId, sample.AppPid, sample.Fps, sample.MemoryPssKb, sample.RelativeMs, sample.MemoryAvailableKb));
        Assert.Null(sample.GpuModel);
        Assert.Null(sample.CpuCoreFreqKhz);
        Assert.Equal(3d, sample.GpuCounters!["group10.countable74"]);
        Assert.Equal([10d, 20d], sample.CpuCorePercents!);
        Assert.Equal([(short)166], sample.FrameTimesMsX10!);
        Assert.Equal(("enemies", 12d, "boss"), (sample.UnityCustomMetrics!.Single().Key, sample.UnityCustomMetrics!.Single().Value, sample.UnityCustomLabel));
        Assert.Equal(("s1", "AQID", ScreenshotImageFormat.Png, ScreenshotKind.FullDisplay, null), (shot.SessionId, shot.ImageBase64, shot.Format, shot.Kind, shot.Error));
    }

    [Fact]
    public void FramesCarryBigEndianLengthsAndRejectEmptyOversizedAndTruncatedFrames()
    {
        var stream = new MemoryStream();
        var envelope = new Envelope { ProtocolVersion = 1, SessionId = "s1", StopSessionRequest = new StopSessionRequest() };
        Write(stream, envelope);
        var bytes = stream.ToArray();

        Assert.Equal([0, 0, 0, (byte)(bytes.Length - 4)], bytes[..4]);
        Assert.Equal(envelope, Read(new MemoryStream(bytes)));
        Assert.Same(HelloResponse.Descriptor, Envelope.Descriptor.FindFieldByName("hello_response").MessageType);
        Assert.Same(ProtoSample.Descriptor, Envelope.Descriptor.FindFieldByName("sample_notification").MessageType);
        Assert.Throws<InvalidOperationException>(() => ProtobufFrameWriter.WriteFrame(new MemoryStream(), ReadOnlySpan<byte>.Empty));
        Assert.Throws<InvalidOperationException>(() => ProtobufFrameReader.ReadFrame(new MemoryStream([0, 0, 0, 0]), 16));
        Assert.Throws<InvalidOperationException>(() => ProtobufFrameReader.ReadFrame(new MemoryStream(bytes), 2));
        Assert.Throws<EndOfStreamException>(() => ProtobufFrameReader.ReadFrame(new MemoryStream(bytes[..^1]), 1 << 20));
    }

    [Fact]
    public void ShellQuotingLeavesPlainPathsAndQuotesTheRest()
    {
        Assert.Equal("/data/local/tmp/zalvarel-console.jar", AndroidShellQuoter.FormatValue("/data/local/tmp/zalvarel-console.jar"));
        Assert.Equal("'a b'", AndroidShellQuoter.FormatValue("a b"));
        Assert.Equal("'it'\\''s'", AndroidShellQuoter.QuoteArgument("it's"));
        Assert.Equal("NAME='x;y'", AndroidShellQuoter.FormatAssignment("NAME", "x;y"));
    }

    [Fact]
    public void AgentCommandLineCarriesTheCounterReadersBackendTransportAndSocket()
    {
        var layout = AgentArtifactLayout.CreateVersioned("console.jar", "gpu-counters", "mali-counters", versionToken: "v7");

        var command = new AgentShellCommandBuilder(layout.ConsoleCommandTemplate).Build("dev1", "mali", "zalvarel_dev1");

        Assert.Equal(
            "ZALVAREL_GPU_COUNTER_BACKEND=mali ZALVAREL_NATIVE_GPU_COUNTER_PATH=/data/local/tmp/zalvarel-gpu-counters "
            + "ZALVAREL_MALI_GPU_COUNTER_PATH=/data/local/tmp/zalvarel-mali-counters ZALVAREL_MALI_GPU_COUNTERS=1 "
            + "CLASSPATH=/data/local/tmp/zalvarel-console-v7.jar app_process /data/local/tmp com.example.zalvarel.ConsoleMain dev1 "
            + "--transport socket-protobuf --socket zalvarel_dev1",
            command);
        Assert.Throws<ArgumentException>(() => new AgentShellCommandBuilder(layout.ConsoleCommandTemplate, "adb-stdout"));
    }

    [Fact]
    public void DeploymentPushesEachArtifactOncePerDevice()
    {
        var runner = new FakeRunner(_ => Ok());
        var service = new AgentDeploymentService(runner, AgentArtifactLayout.CreateVersioned("console.jar", "gpu-counters", versionToken: "v7"));

        service.Deploy("dev1");
        service.Deploy(" dev1 ");

        Assert.Equal(
            [
                "-s dev1 shell mkdir -p '/data/local/tmp'",
                "-s dev1 push console.jar /data/local/tmp/zalvarel-console-v7.jar",
                "-s dev1 push console.jar /data/local/tmp/zalvarel-console.jar",
                "-s dev1 push gpu-counters /data/local/tmp/zalvarel-gpu-counters",
                "-s dev1 shell chmod 755 '/data/local/tmp/zalvarel-gpu-counters'",
            ],
            runner.Calls);
        Assert.Throws<InvalidOperationException>(() => new AgentDeploymentService(new FakeRunner(_ => new CommandResult(1, "", "denied")), AgentArtifactLayout.CreateVersioned("console.jar", versionToken: "v7")).Deploy("dev2"));
    }
}
