// Stand-in for what runs on an iPhone behind the helper's samplers: the instruments collectors that the runtime metrics
// providers run (sysmontap for CPU and memory, SysmonTapSampler; graphics.opengl for FPS and GPU, IosGraphicsSampler),
// the CoreDevice tunnel with its RSD port (CoreDeviceTunnel over wintun) and the pymobiledevice3 tunnel prewarm.
// IosStandIn wires these and StandInIosDevice into the helper's real runner, probes and Sample stream.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Adapters;
using App.Capture;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling;
using static ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime;

namespace ZalvaRel.IosDeviceService.StandIn;

/// <summary>The helper's commands against the stand-in device, when ZALVAREL_IOS_STANDIN=1.</summary>
internal static class IosStandIn
{
    private static readonly StandInIosDevice Device = new();

    public static DeviceServiceCommandRunner CreateRunner() => new(
        Device,
        new DeviceSamplingProbe(new AppleMobileDeviceMetricCollector(Device, CreateHub())),
        new IosCapabilityProbe(Device, Device),
        new DefaultTransportProbe(new CapabilityCatalog(), () => new StandInTunnel()),
        new StandInTunnel());

    public static int Sample(SampleCommand command, Stream input, Stream output) => SampleStream.Run(command, Device, input, output, CreateHub(), Device);

    /// <summary>The two providers RuntimeMetricsHub builds for csharp_native, over the stand-in device.</summary>
    private static RuntimeMetricsHub CreateHub() => new(
    [
        new CSharpNativeIosRuntimeMetricsProvider(StringTable.Text105(), Get(1484224483), Get(1605523408), Get(1544114294), StringTable.Text195(), StringTable.Text289(), Device, null, Collect),
        new CSharpNativeIosRuntimeMetricsProvider(StringTable.Text104(), Get(1472148945), Get(1636831618), Get(1377716393), Get(1673307713), Get(1427950757), Device, Collect),
    ]);

    /// <summary>One tick of the app's metrics, computed from the time: FPS 54-60, CPU, memory and GPU load.</summary>
    private static IosMetricSnapshot Collect(IosSamplingContext context)
    {
        var app = Array.FindIndex(StandInIosDevice.Apps, app => app.BundleId == context.BundleId);
        if (context.Udid != StandInIosDevice.Udid || app < 0)
        {
            throw new InvalidOperationException($"{context.BundleId} is not running on {context.Udid}.");
        }

        var t = Environment.TickCount64 / 1000.0;
        var fps = 57 + 3 * Math.Sin(t / 3);
        return new IosMetricSnapshot(
            AppPid: 4242 + app,
            Fps: fps,
            FrameTimeMs: 1000 / fps,
            CpuProcessPercent: 25 + 10 * Math.Sin(t / 5),
            CpuTotalPercent: 40 + 15 * Math.Sin(t / 7),
            CpuCorePercents: [.. Enumerable.Range(0, 6).Select(core => 30 + 20 * Math.Sin(t / 4 + core))],
            GpuUsagePercent: 50 + 20 * Math.Sin(t / 4),
            GpuFreqKhz: 1_000_000 + (long)(338_000 * Math.Abs(Math.Sin(t / 6))),
            MemoryPssKb: 350_000 + (int)(t * 256 % 65_536),
            MemoryRssKb: 420_000 + (int)(t * 256 % 65_536),
            SampleTimestampUnixMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            GpuCounters: new Dictionary<string, double> { [Get(1472148945)] = 1, [Get(1484224483)] = 1 },
            Diagnostics: new Dictionary<string, double> { [Get(1636831618)] = 1, [Get(1605523408)] = 1 });
    }

    /// <summary>The device's CoreDevice tunnel: its RSD port listens on the IPv6 loopback while an operation runs.</summary>
    private sealed class StandInTunnel : ITunnelOperationRunner, ProbeContext, IIosTunnelPrewarmer
    {
        public string ClientAddress => "fd00::2";

        public string ServerAddress => IPAddress.IPv6Loopback.ToString();

        public int ServerRsdPort { get; private set; }

        public int Mtu => 16000;

        public CoreDeviceTunnel.TunnelDiagnostics Diagnostics { get; } = new();

        public T Execute<T>(string udid, TimeSpan timeout, Func<ProbeContext, T> operation)
        {
            if (udid != StandInIosDevice.Udid)
            {
                throw new InvalidOperationException("DeviceNotConnected");
            }

            var rsd = new TcpListener(IPAddress.IPv6Loopback, 0);
            rsd.Start();
            try
            {
                ServerRsdPort = ((IPEndPoint)rsd.LocalEndpoint).Port;
                return operation(this);
            }
            finally
            {
                rsd.Stop();
            }
        }

        /// <summary>Opens the tunnel and reports "address port" of its RSD service, as pymobiledevice3's script mode prints it.</summary>
        public IosTunnelPrewarmReport Prewarm(PrewarmTunnelCommand command)
        {
            var opened = Stopwatch.StartNew();
            try
            {
                return Execute(command.TargetUdid, TimeSpan.FromSeconds(30), tunnel => new IosTunnelPrewarmReport(true, $"{tunnel.ServerAddress} {tunnel.ServerRsdPort}", opened.Elapsed.TotalMilliseconds, null));
            }
            catch (InvalidOperationException exception)
            {
                return new(false, null, opened.Elapsed.TotalMilliseconds, exception.Message);
            }
        }
    }
}
