// Stand-in for the on-device ZalvaRel agent (com.example.zalvarel.ConsoleMain, started by app_process on the phone).
// It speaks the socket protocol the host reads: frames of a 4-byte big-endian length and an Envelope; a hello with
// its capability on connect, a sample every cpu_gpu_interval_ms after StartSession (values computed per tick),
// screenshots on request (single, or live until ScreenshotStop) as a small PNG drawn here, and the end on StopSession.
using System.Buffers.Binary;
using System.Diagnostics;
using Google.Protobuf;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.Infrastructure.Android.Protocol.Proto;
using ScreenshotNotification = ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotNotification;
using ScreenshotRequest = ZalvaRel.Infrastructure.Android.Protocol.Proto.ScreenshotRequest;
using SampleNotification = ZalvaRel.Infrastructure.Android.Protocol.Proto.SampleNotification;
using StartSessionRequest = ZalvaRel.Infrastructure.Android.Protocol.Proto.StartSessionRequest;
using HelloResponse = ZalvaRel.Infrastructure.Android.Protocol.Proto.HelloResponse;

namespace ZalvaRel.Stubs.FakeAdb;

public static class FakeAgent
{
    public const string GpuBackend = "adreno";
    public const string GpuModel = "Adreno (TM) 740";

    /// <summary>Serves one host connection until StopSession or until the host closes it.</summary>
    public static void Serve(Stream stream, string deviceId)
    {
        var writeLock = new object();
        var clock = Stopwatch.StartNew();
        void Send(Envelope envelope)
        {
            envelope.ProtocolVersion = 1;
            envelope.MonotonicTimeMs = clock.ElapsedMilliseconds;
            var payload = envelope.ToByteArray();
            var header = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(header, payload.Length);
            lock (writeLock)
            {
                stream.Write(header);
                stream.Write(payload);
                stream.Flush();
            }
        }

        Send(new Envelope
        {
            HelloResponse = new HelloResponse
            {
                DeviceId = deviceId, AndroidVersion = FakePhone.AndroidVersion, Abi = FakePhone.Abi, GpuBackend = GpuBackend,
                GpuModel = GpuModel, MemoryProvider = "dumpsys meminfo", FpsProvider = "SurfaceFlinger",
                TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Status = "ok", AgentVersion = "stand-in",
            },
        });
        using var end = new CancellationTokenSource();
        CancellationTokenSource? live = null;
        var loops = new List<Task>();
        void Loop(int intervalMs, CancellationToken token, Action tick) => loops.Add(Task.Run(() =>
        {
            try
            {
                do
                {
                    tick();
                }
                while (!token.WaitHandle.WaitOne(intervalMs > 0 ? intervalMs : 1000));
            }
            catch (IOException)
            {
                // The host went away.
            }
        }));

        try
        {
            while (ReadFrame(stream) is { } request)
            {
                var sessionId = request.SessionId;
                switch (request.PayloadCase)
                {
                    case Envelope.PayloadOneofCase.StartSessionRequest:
                        var sampler = new Sampler(deviceId, request.StartSessionRequest);
                        Loop(request.StartSessionRequest.CpuGpuIntervalMs, end.Token, () => Send(new Envelope { SessionId = sessionId, SampleNotification = sampler.Next() }));
                        break;
                    case Envelope.PayloadOneofCase.ScreenshotRequest:
                        var shot = request.ScreenshotRequest;
                        if (shot.Mode == (int)ScreenshotMode.Live)
                        {
                            live?.Cancel();
                            live = CancellationTokenSource.CreateLinkedTokenSource(end.Token);
                            Loop(shot.IntervalMs, live.Token, () => Send(Screenshot(sessionId, deviceId, shot, clock)));
                        }
                        else
                        {
                            Send(Screenshot(sessionId, deviceId, shot, clock));
                        }

                        break;
                    case Envelope.PayloadOneofCase.ScreenshotStopRequest:
                        live?.Cancel();
                        break;
                    case Envelope.PayloadOneofCase.StopSessionRequest:
                        return;
                }
            }
        }
        catch (IOException)
        {
            // The host went away.
        }
        finally
        {
            end.Cancel();
            Task.WaitAll(loops);
        }
    }

    private static Envelope? ReadFrame(Stream stream)
    {
        var header = new byte[4];
        if (stream.ReadAtLeast(header, 4, throwOnEndOfStream: false) < 4)
        {
            return null;
        }

        var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        stream.ReadExactly(payload);
        return Envelope.Parser.ParseFrom(payload);
    }

    private static Envelope Screenshot(string sessionId, string deviceId, ScreenshotRequest request, Stopwatch clock) => new()
    {
        SessionId = sessionId,
        ScreenshotNotification = new ScreenshotNotification
        {
            DeviceId = deviceId, TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), RelativeMs = clock.ElapsedMilliseconds,
            ImageData = ByteString.CopyFrom(StandInPng.Encode(64, 36, (int)(clock.ElapsedMilliseconds / 10 % 256))), Format = (int)ScreenshotImageFormat.Png,
            Kind = request.Kind, MaxLongEdge = request.MaxLongEdge,
        },
    };

    /// <summary>Computes one sample per tick: load curves over time, cumulative Adreno counters over the GPU clock.</summary>
    private sealed class Sampler(string deviceId, StartSessionRequest request)
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly int _pid = FakePhone.PidOf(request.TargetProcessName is { Length: > 0 } process ? process : request.TargetPackage);
        private readonly int _intervalMs = request.CpuGpuIntervalMs > 0 ? request.CpuGpuIntervalMs : 1000;
        private readonly Dictionary<string, double> _counters = new(StringComparer.Ordinal);
        private int _tick;

        public SampleNotification Next()
        {
            var t = _tick++;
            var fps = 60 - 6 * Math.Abs(Math.Sin(t / 3d));
            var cpu = 35 + 15 * Math.Sin(t / 5d);
            var gpuBusy = 0.45 + 0.2 * Math.Sin(t / 4d);
            var gpuFreqKhz = 500_000 + (long)(180_000 * gpuBusy);
            var sample = new SampleNotification
            {
                DeviceId = deviceId, AppPid = _pid, Fps = Math.Round(fps, 1), FrameTimeMs = Math.Round(1000 / fps, 2),
                CpuProcessPercent = Math.Round(cpu * 0.6, 1), CpuTotalPercent = Math.Round(cpu, 1), CpuTemperatureCelsius = Math.Round(38 + cpu / 10, 1),
                GpuBackend = GpuBackend, GpuModel = GpuModel, GpuUsagePercent = Math.Round(gpuBusy * 100, 1), GpuFreqKhz = gpuFreqKhz,
                GpuTemperatureCelsius = Math.Round(36 + gpuBusy * 10, 1),
                MemoryPssKb = 350_000 + t * 512, MemoryJavaKb = 90_000 + t * 128, MemoryNativeKb = 160_000 + t * 256,
                MemoryAvailableKb = 3_200_000 - t * 512, TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                RelativeMs = _clock.ElapsedMilliseconds,
            };
            for (var core = 0; core < 8; core++)
            {
                sample.CpuCorePercents.Add(Math.Round(Math.Clamp(cpu * (1 + 0.4 * Math.Sin(t + core)), 0, 100), 1));
                sample.CpuCoreFreqKhz.Add((core < 4 ? 1_200_000 : 2_000_000) + (long)(cpu * 10_000));
            }

            for (var frame = (int)Math.Round(fps * _intervalMs / 1000); frame > 0; frame--)
            {
                sample.FrameTimesMsX10.Add((int)Math.Round(10_000 / fps));
            }

            var cycles = gpuFreqKhz * (double)_intervalMs;
            Add("adreno.perfcounter.group0.countable0", cycles);
            Add("adreno.perfcounter.group0.countable2", cycles * gpuBusy);
            Add("adreno.perfcounter.group10.countable0", cycles * gpuBusy * 0.9);
            Add("adreno.perfcounter.group10.countable74", cycles * gpuBusy * 0.25);
            Add("adreno.perfcounter.group10.countable76", cycles * gpuBusy * 0.6);
            Add("adreno.perfcounter.group10.countable78", cycles * gpuBusy * 0.05);
            _counters["adreno.perfcounters.read_groups"] = 2;
            sample.GpuCounters.Add(_counters);
            return sample;
        }

        private void Add(string counter, double increment) => _counters[counter] = _counters.GetValueOrDefault(counter) + Math.Round(increment);
    }
}
