/*
 * Declares the capture layer's contracts with no implementations: a service connector, a
 * disposable binary channel, an instrument request sender, a notification publisher, a worker loop
 * and a tunnel operation runner, plus connection, sampling, process and read-mode enums and
 * instrument channel names. The runner and ProbeContext are the only types that link: the runner's
 * operation receives a ProbeContext that carries tunnel addresses, RSD port, MTU and diagnostics.
 */
using ZalvaRel.Contracts.Messages;

namespace App.Capture;

internal interface IServiceConnector {
    DeviceMetrics Connect(string udid);
}

/// <summary>
/// Extends IDisposable, so whoever creates a channel owns it and must dispose it.
/// </summary>
internal interface IBinaryChannel : IDisposable {
    byte[] ReadBytes(string serviceName, CancellationToken cancellationToken);
}

internal enum ConnectionState {
    Idle,
    Connecting,
    Connected
}

internal interface ProbeContext {
    string ClientAddress { get; }
    string ServerAddress { get; }
    int ServerRsdPort { get; }
    int Mtu { get; }
    Adapters.CoreDeviceTunnel.TunnelDiagnostics Diagnostics { get; }
}

internal enum TunnelProtocol {
    Tcp,
    Udp
}

internal interface IInstrumentRequestSender {
    IReadOnlyDictionary<string, object?> Send(string channel, IReadOnlyList<string> arguments, IReadOnlyDictionary<string, object?> request);
}

internal interface INotificationPublisher {
    Task PublishSample(SampleNotification notification);
    Task PublishStatus(IosHelperStatusPayload status);
    Task PublishMessage(string kind, string message);
}

internal interface IWorkerLoop {
    void Run();
}

internal enum SamplingPhase {
    Starting,
    Running,
    Stopping
}

internal enum ProcessState {
    Stopped,
    Started,
    Faulted
}

internal enum ReadMode {
    Sequential,
    Streaming
}

internal interface ITunnelOperationRunner {
    /// <summary>
    /// The caller supplies the operation as a delegate that takes a ProbeContext and returns T, and
    /// Execute's return type is that same T.
    /// </summary>
    T Execute<T>(string udid, TimeSpan timeout, Func<ProbeContext, T> operation);
}

internal interface ICapabilityCatalog {
    IReadOnlyList<ZalvaRel.IosDeviceService.Sampling.IosCapabilityCheck> GetCapabilityChecks();
}

internal static class InstrumentChannels {
    public const string SysmontapChannel = "sysmontap";
    public const string GraphicsOpenglChannel = "graphics.opengl";
}
