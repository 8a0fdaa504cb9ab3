/*
 * Declares the sampling layer's contracts: capability, sampling and transport probes, a metric
 * collector, a tunnel prewarmer, a runtime metrics provider and a remote environment view. It also
 * holds collection mode and field state enums and the names of two sampling backends. Each probe,
 * collector and prewarmer takes one command type from ZalvaRel.IosDeviceService.Commands and
 * returns its own report or snapshot type.
 */
using ZalvaRel.IosDeviceService.Commands;

namespace ZalvaRel.IosDeviceService.Sampling;

public interface IIosCapabilityProbe
{
    IosCapabilityProbeReport Probe(ProbeCapabilitiesCommand command);
}

public interface IIosMetricCollector
{
    IosMetricSnapshot Collect(DeviceServiceCommand command);
}

public interface IIosTunnelPrewarmer
{
    IosTunnelPrewarmReport Prewarm(PrewarmTunnelCommand command);
}

public enum IosCollectionMode
{
    Snapshot,
    LiveSample,
    ProbeSampling
}

public enum IosMetricFieldState
{
    Unknown,
    Available,
    Missing,
    Unavailable,
    Warmup
}

public interface IIosRuntimeMetricsProvider
{
    /// <summary>
    /// The Last* properties expose the provider's state, kept apart from the snapshot that Collect
    /// returns.
    /// </summary>
    string ProviderName { get; }
    string LastErrorText { get; }
    string LastStatusPhase { get; }
    string LastStatusText { get; }
    IosMetricSnapshot Collect(IosSamplingContext context);
    /// <summary>
    /// This overload takes an explicit waitTimeout in addition to the context.
    /// </summary>
    IosMetricSnapshot Collect(IosSamplingContext context, TimeSpan waitTimeout);
}

public interface IIosSamplingProbe
{
    IosSamplingProbeReport Probe(ProbeSamplingCommand command);
}

public interface IIosTransportProbe
{
    IosTransportProbeReport Probe(ProbeTransportCommand command);
}

public interface IIosRemoteEnvironment
{
    IReadOnlyList<RemoteNetworkAdapterSnapshot> GetNetworkAdapters();
    IReadOnlyList<RemoteTcpListenerSnapshot> GetTcpListeners();
    /// <summary>
    /// The return is nullable, so callers must handle a null path.
    /// </summary>
    string? FindWintunDll();
}

public static class IosSamplingRuntimeBackends
{
    public const string PythonMobileDevice3 = "pythonmobiledevice3";
    public const string CSharpNative = "csharp_native";
}
