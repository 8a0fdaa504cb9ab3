/*
 * Exercises the iOS device helper in-process: its argument parser, its JSON answers, the DTX
 * packet and keyed-archive codecs, the sysmontap snapshot builder, a pymobiledevice3-backed
 * provider, the graphics channel handshake, the length-framed protobuf stream and the metric
 * sampler. OneDevice answers device queries with one fixed phone, detail record and app, so the
 * results need no hardware. RecordedDevice replays frames built by Frame and keeps each message
 * the helper writes, together with how many bytes it had read by then. That lets the graphics test
 * check that each handshake step waited for the device's answer to the one before.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using Adapters;
using App.Capture;
using Google.Protobuf;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.IosDeviceService;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.Contracts;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Sampling;
using Envelope = ZalvaRel.Contracts.iOS.Protocol.Proto.Envelope;

namespace ZalvaRel.Tests;

public class IosDeviceServiceTests
{
    [Fact]
    public void ParserBuildsEachCommandWithItsOptions()
    {
        // Operation names in PascalCase pick their command type, and each option value lands in
        // its matching property.
        Assert.IsType<ListDevicesCommand>(DeviceServiceCommandParser.Parse(["ListDevices"]));
        Assert.Equal("U1", Assert.IsType<ReadDeviceCommand>(DeviceServiceCommandParser.Parse(["ReadDevice", "--udid", "U1"])).Udid);
        Assert.Equal("U1", Assert.IsType<ListAppsCommand>(DeviceServiceCommandParser.Parse(["ListApps", "--udid", "U1"])).Udid);
        Assert.Equal(new ProbeCapabilitiesCommand("U1", "com.example.game"), DeviceServiceCommandParser.Parse(["ProbeCapabilities", "--udid", "U1", "--bundle-id", "com.example.game"]));
        Assert.Equal(new ProbeSamplingCommand("U1", "com.example.game", "S1"), DeviceServiceCommandParser.Parse(["ProbeSampling", "--udid", "U1", "--bundle-id", "com.example.game", "--session", "S1"]));
        Assert.Equal(DeviceServiceCommandKind.ProbeTransport, DeviceServiceCommandParser.Parse(["ProbeTransport", "--udid", "U1"]).Kind);
        Assert.Equal(DeviceServiceCommandKind.PrewarmTunnel, DeviceServiceCommandParser.Parse(["PrewarmTunnel", "--udid", "U1"]).Kind);

        // The client sends the operation "sample" in lower case, with the sampling flags.
        var sample = Assert.IsType<SampleCommand>(DeviceServiceCommandParser.Parse(["sample", "--udid", "U1", "--bundle-id", "com.example.game", "--session", "S1", "--sampling-flags", "6", "--interval-ms", "500"]));
        // Transport stays null when no transport option is given.
        Assert.Equal(("U1", "com.example.game", "S1", 6, null as string), (sample.Udid, sample.BundleId, sample.SessionId, sample.SamplingFlags, sample.Transport));
    }

    /// <summary>
    /// The cases are a missing --udid, a missing --udid on Sample, a flag with no value, an unknown
    /// flag and an unknown operation.
    /// </summary>
    [Theory]
    [InlineData("ReadDevice")]
    [InlineData("Sample", "--bundle-id", "com.example.game", "--session", "S1")]
    [InlineData("ListApps", "--udid")]
    [InlineData("ListApps", "--device", "U1")]
    [InlineData("Unknown", "--udid", "U1")]
    public void ParserRejectsMissingValuesAndUnknownNames(params string[] args)
    {
        Assert.Throws<InvalidOperationException>(() => DeviceServiceCommandParser.Parse(args));
    }

    [Fact]
    public void HelperAnswersWithTheCamelCaseJsonAndExitCodeTheClientReads()
    {
        // Main writes its answer to Console.Out, so the console is pointed at a StringWriter and
        // restored in finally, even if Main throws.
        var output = new StringWriter();
        var standardOutput = Console.Out;
        Console.SetOut(output);
        int exitCode;
        try
        {
            // ReadDevice without --udid fails inside Main, and the failure comes back as printed
            // JSON with exit code 1 rather than as an exception.
            exitCode = Program.Main(["ReadDevice"]);
        }
        finally
        {
            Console.SetOut(standardOutput);
        }

        Assert.Equal(1, exitCode);
        var failure = JsonDocument.Parse(output.ToString()).RootElement;
        Assert.False(failure.GetProperty("ok").GetBoolean());
        Assert.Equal("IOS_DEVICE_QUERY_FAILED", failure.GetProperty("errorCode").GetString());
        Assert.Contains("--udid", failure.GetProperty("errorMessage").GetString());

        // The success path goes through the runner with OneDevice and is serialized with
        // Program.JsonOptions, so the camelCase names can be checked.
        var listed = new DeviceServiceCommandRunner(new OneDevice()).Run(new ListDevicesCommand());
        var device = JsonDocument.Parse(JsonSerializer.Serialize(listed, Program.JsonOptions)).RootElement;
        Assert.True(device.GetProperty("ok").GetBoolean());
        // The payload is the device list, and U1 is its only entry.
        Assert.Equal("U1", device.GetProperty("payload")[0].GetProperty("udid").GetString());
        Assert.Equal("Phone", device.GetProperty("payload")[0].GetProperty("displayName").GetString());
    }

    [Fact]
    public void DtxMessageBuiltForADeviceReadsBackWithItsSelectorAndArguments()
    {
        // This builds a named request with identifier 7 on channel 2, whose arguments are the
        // integer 5 and an archived string.
        var bytes = PacketBuilder.Serialize(PacketBuilder.CreateNamedRequest(7, 2, "setSamplingRate:", [DtxArgument.A(5), DtxArgument.A(ObjectEncoder.SerializeDocument("x"))]));

        var packet = PacketReader.ReadPacket(new MemoryStream(bytes));

        // The header reads back the same identifier and channel, with ExpectsReply 1 and payload
        // message type 2.
        Assert.Equal((7u, 2, 1u, (byte)2), (packet.Header.Identifier, packet.Header.ChannelCode, packet.Header.ExpectsReply, packet.PayloadHeader.MessageType));
        Assert.True(SelectorParser.TryParse(packet, out string selector));
        Assert.Equal("setSamplingRate:", selector);
        // With includeAux the list holds the selector followed by each decoded argument: 5 and
        // "x".
        Assert.True(SelectorParser.TryParse(packet, out IReadOnlyList<object> payloads, includeAux: true));
        Assert.Equal(new object[] { "setSamplingRate:", 5, "x" }, payloads);
        // The first 40 bytes cut the packet short, and ReadPacket throws rather than return a
        // partial packet.
        Assert.Throws<InvalidOperationException>(() => PacketReader.ReadPacket(new MemoryStream(bytes[..40])));
    }

    [Fact]
    public void KeyedArchiveRoundTripsNestedValues()
    {
        // A string, a non-ASCII string, a long, a bool, a list and a byte array all go into one
        // dictionary.
        var value = new Dictionary<string, object?>
        {
            ["name"] = "sysmontap",
            ["title"] = "Café",
            ["interval"] = 500L,
            ["enabled"] = true,
            ["attributes"] = new List<object?> { "pid", "cpuUsage" },
            ["data"] = new byte[] { 1, 2, 3 },
        };

        // ResolveResponse turns the decoded archive back into the nested dictionary that IsType
        // checks for.
        var decoded = Assert.IsType<Dictionary<string, object?>>(ReferenceResolver.ResolveResponse(ObjectDecoder.Deserialize(ObjectEncoder.SerializeDocument(value))));

        Assert.Equal("sysmontap", decoded["name"]);
        Assert.Equal("Café", decoded["title"]);
        // The long comes back as a long, not as an int.
        Assert.Equal(500L, decoded["interval"]);
        Assert.Equal(true, decoded["enabled"]);
        Assert.Equal(new object[] { "pid", "cpuUsage" }, Assert.IsType<List<object?>>(decoded["attributes"]));
        Assert.Equal(new byte[] { 1, 2, 3 }, decoded["data"]);
    }

    [Fact]
    public void SnapshotBuilderReadsTheAppProcessAndCpuLoadFromASysmontapPayload()
    {
        var payload = new Dictionary<string, object?>
        {
            ["Processes"] = new Dictionary<string, object?>
            {
                ["42"] = new Dictionary<string, object?> { ["pid"] = 42L, ["cpuUsage"] = 30.0, ["physFootprint"] = 100L * 1024 * 1024, ["ctxSwitch"] = 9L },
                ["7"] = new Dictionary<string, object?> { ["pid"] = 7L, ["cpuUsage"] = 90.0 },
            },
            ["SystemCPUUsage"] = new Dictionary<string, object?> { ["CPU_TotalLoad"] = 150.0 },
            ["EnabledCPUs"] = 6L,
            ["PerCPUUsage"] = new List<object?>
            {
                new Dictionary<string, object?> { ["CPU_TotalLoad"] = 50.0 },
                new Dictionary<string, object?> { ["CPU_TotalLoad"] = 20.0 },
            },
        };

        // The app process is looked up by its pid key "42" under Processes.
        var snapshot = IosMetricSnapshotBuilder.BuildSnapshot(payload, "42");

        // A 100 MiB footprint is 104857600 bytes, which is 102400 KB.
        Assert.Equal((42, 102400, 9L), (snapshot.AppPid, snapshot.MemoryPssKb, snapshot.ContextSwitches));
        // The process load of 30.0 divided by 6 enabled CPUs gives 5.0.
        Assert.Equal(5.0, snapshot.CpuProcessPercent);
        // The system load of 150.0 divided by 6 enabled CPUs gives 25.0.
        Assert.Equal(25.0, snapshot.CpuTotalPercent);
        // Per-core loads pass through unscaled.
        Assert.Equal(new[] { 50.0, 20.0 }, snapshot.CpuCorePercents);
        Assert.True(snapshot.IsProviderAvailable("sysmontap"));
        // An unknown pid still gives a snapshot, with no AppPid set.
        Assert.Null(IosMetricSnapshotBuilder.BuildSnapshot(payload, "99").AppPid);
    }

    [Fact]
    public void Pymobiledevice3BackendFindsTheAppUnderItsExecutableNameInSysmonProcessSingle()
    {
        // A "python" that prints what `pymobiledevice3 developer dvt sysmon process single` prints: a JSON list of processes.
        var python = Path.GetTempFileName();
        // The raw string drops its shared indentation, so the shebang starts the file.
        File.WriteAllText(python, """
            #!/bin/sh
            echo '[{"pid":90,"name":"gamed","cpuUsage":0.5},{"pid":4242,"name":"Runner","cpuUsage":30.5}]'
            """);
        // The script has to be executable to run, and SetUnixFileMode works only on Unix-like
        // systems.
        File.SetUnixFileMode(python, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The temp script is used as the python path, and OneDevice supplies the device and app
        // lists.
        var provider = new Pymobiledevice3IosRuntimeMetricsProvider("sysmontap", "available", "collector", "error", python, null, new IosSamplingConfiguration(), new OneDevice());

        var snapshot = provider.Collect(new IosSamplingContext(IosCollectionMode.LiveSample, "U1", "com.example.game", "S1"));

        File.Delete(python);
        // pid 4242 is picked over gamed because OneDevice gives com.example.game the executable
        // name Runner, which matches the process name.
        Assert.Equal((4242, "ok"), (snapshot.AppPid, provider.LastStatusPhase));
    }

    [Fact]
    public void GraphicsChannelOpensOnceAndGivesTheLatestRecordedSample()
    {
        // What the device sends: its capabilities, the reply to the channel request, then samples faster than they are read.
        byte[] capabilities = Frame(1, 0, 0, ObjectEncoder.SerializeDocument("_notifyOfPublishedCapabilities:")), reply = Frame(2, 1, 0, []);
        using var device = new RecordedDevice([
            .. capabilities,
            .. reply,
            .. Frame(5, 0, -1, ObjectEncoder.SerializeDocument(new Dictionary<string, object?> { ["CoreAnimationFramesPerSecond"] = 58L })),
            .. Frame(6, 0, -1, ObjectEncoder.SerializeDocument(new Dictionary<string, object?> { ["CoreAnimationFramesPerSecond"] = 60L, ["Device Utilization %"] = 41L, ["IOGLBundleName"] = "AGXMetal" })),
        ]);

        // Open writes the handshake and keeps reading, and reads block in RecordedDevice once
        // every frame has been consumed.
        using var channel = GraphicsChannel.Open("U1", device);

        // Drained is set when the reader reaches the end of the frames, so both samples have
        // arrived before ReadSample runs.
        Assert.True(device.Drained.Wait(TimeSpan.FromSeconds(10)));
        // Only the latest sample is returned (60, not 58), and it holds numeric values only, so
        // the IOGLBundleName string is left out.
        Assert.Equal(new Dictionary<string, double> { ["CoreAnimationFramesPerSecond"] = 60, ["Device Utilization %"] = 41 }, channel.ReadSample());
        // Sent once, each after the device's answer to the one before; the samples are read on the channel left open.
        long handshake = capabilities.Length + reply.Length;
        // ReadBytes is 0 for the first message, the capabilities length for the channel request,
        // and the whole handshake length for the last two.
        Assert.Equal([("_notifyOfPublishedCapabilities:", 0), ("_requestChannelWithCode:identifier:", capabilities.Length), ("setSamplingRate:", handshake), ("startSamplingAtTimeInterval:", handshake)], device.Sent);
    }

    /// <summary>
    /// Builds one serialized frame with a fixed header, varying only the identifier, conversation
    /// index and channel code.
    /// </summary>
    private static byte[] Frame(uint identifier, uint conversationIndex, int channelCode, byte[] body) =>
        PacketBuilder.Serialize(new DtxRequest("", new DtxHeader(0x1F3D5B79, 32, 0, 1, 0, identifier, conversationIndex, channelCode, 0), new DtxPayloadHeader(2, 0, 0, 0, 0, 0, 0), [], body));

    // A device connection that replays recorded frames, then stays open; each message the helper writes is kept with how far it had read.
    private sealed class RecordedDevice(byte[] frames) : MemoryStream(frames)
    {
        /// <summary>
        /// Write never calls the base, so writes do not move Position or alter the replayed bytes,
        /// and Position stays the count of bytes read.
        /// </summary>
        public List<(string Selector, long ReadBytes)> Sent { get; } = [];

        /// <summary>
        /// Dispose releases this, so a read blocked at the end can return and the reader can
        /// finish.
        /// </summary>
        private readonly ManualResetEventSlim closed = new();

        public ManualResetEventSlim Drained { get; } = new();

        public override int Read(byte[] buffer, int offset, int count)
        {
            // At the end of the frames, Read signals Drained and blocks until disposal instead of
            // returning 0, so the reader sees an open connection rather than end of stream.
            if (Position == Length)
            {
                Drained.Set();
                closed.Wait();
            }

            return base.Read(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            closed.Set();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each write has to hold one whole packet, since it is parsed on its own. A message whose
        /// selector cannot be parsed is kept as an empty string.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) =>
            Sent.Add((SelectorParser.TryParse(PacketReader.ReadPacket(new MemoryStream(buffer, offset, count)), out string selector) ? selector : "", Position));
    }

    [Fact]
    public async Task SampleStreamsStatusSamplesAndScreenshotAnswersUntilItsInputCloses()
    {
        // Two anonymous pipes connect the test and the helper: the test writes requests into input
        // and reads answers from output, and the helper holds the opposite ends.
        using var input = new AnonymousPipeServerStream(PipeDirection.Out);
        using var helperInput = new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle);
        using var output = new AnonymousPipeServerStream(PipeDirection.In);
        using var helperOutput = new AnonymousPipeClientStream(PipeDirection.Out, output.ClientSafePipeHandle);
        var command = new SampleCommand("U1", "com.example.game", "S1");
        // The stream runs on another task, and its result is the exit code checked below.
        var run = Task.Run(() => SampleStream.Run(command, new OneDevice(), helperInput, helperOutput));

        var request = IosProtobufWireMapper.CreateProtoEnvelope(new IosHelperTransportMessage(IosHelperStreamMessageKind.ScreenshotRequest, ScreenshotRequest: new ScreenshotRequest("S1", ScreenshotMode.Single, Format: ScreenshotImageFormat.Unspecified))).ToByteArray();
        var length = new byte[4];
        // Each message is a 4-byte big-endian length followed by the protobuf envelope, the same
        // framing the loop below reads back.
        BinaryPrimitives.WriteInt32BigEndian(length, request.Length);
        input.Write([.. length, .. request]);
        input.Flush();

        var kinds = new List<IosHelperStreamMessageKind>();
        // Frames are read until both a sample and a screenshot have arrived, in whatever order
        // they come.
        while (!kinds.Contains(IosHelperStreamMessageKind.Sample) || !kinds.Contains(IosHelperStreamMessageKind.Screenshot))
        {
            output.ReadExactly(length);
            var frame = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
            output.ReadExactly(frame);
            var message = IosProtobufWireMapper.MapProtoEnvelope(Envelope.Parser.ParseFrom(frame));
            kinds.Add(message.Kind);
            // A sample or screenshot must carry S1, and the final fallback lets other kinds pass.
            Assert.Equal("S1", message.Sample?.SessionId ?? message.Screenshot?.SessionId ?? "S1");
        }

        // Closing the input ends the stream, which must then return 0 within 10 seconds.
        input.Dispose();
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(IosHelperStreamMessageKind.Status, kinds[0]);
    }

    [Fact]
    public async Task SamplerGivesTheLastSampleMarkedStaleAfterTheDeviceFails()
    {
        var collected = 0;
        // The first collection returns 60 fps and every later one throws, with collections 10 ms
        // apart.
        using var sampler = new MetricSampler(() => collected++ == 0 ? new IosMetricSnapshot(Fps: 60) : throw new IOException("device gone"), "S1", TimeSpan.FromMilliseconds(10), CancellationToken.None);
        await sampler.StartAsync();
        // This waits until at least one failing collection has happened.
        while (collected < 2)
        {
            await Task.Delay(10);
        }

        // The loop spins until the sampler hands out a snapshot without Fps. The next call must
        // then return the last good snapshot, marked as reused.
        while ((await sampler.GetFreshSnapshotAsync(CancellationToken.None)).Fps is not null)
        {
        }

        var later = await sampler.GetFreshSnapshotAsync(CancellationToken.None);

        // The reuse diagnostic is 1 and the Fps is still the 60 from the first collection.
        Assert.Equal((60d, 1d), (later.Fps, later.Diagnostics!["ios.helper.stream.latest_snapshot_reused"]));
    }

    private sealed class OneDevice : IAppleDeviceQuery
    {
        public IReadOnlyList<DeviceSummaryDto> ListDevices() => [new DeviceSummaryDto("U1", "Phone", "usb", true, true)];

        public DeviceDetailsDto ReadDevice(string udid) => new(udid, "Phone", "iPhone14,5", "16.0", "SN", "arm64", "1170x2532");

        /// <summary>
        /// Runner is the executable name the pymobiledevice3 test finds in the process list.
        /// </summary>
        public IReadOnlyList<AppInfoDto> ListApps(string udid) => [new("com.example.game", "Example Game", true, "1.0", ExecutableName: "Runner")];
    }
}
