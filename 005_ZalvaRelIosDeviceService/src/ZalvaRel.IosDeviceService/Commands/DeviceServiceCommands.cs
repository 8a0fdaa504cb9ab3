/*
 * Models requests to the device service as immutable records. A base record carries a command kind
 * plus optional target and sampling fields, and sealed subtypes fix the kind and require the
 * fields that kind needs. The display Name is derived from Kind, and a second constructor parses a
 * textual name into a kind, so both directions go through DeviceServiceCommandNames.
 */
namespace ZalvaRel.IosDeviceService.Commands;

public record DeviceServiceCommand
{
    public DeviceServiceCommand(
        DeviceServiceCommandKind kind,
        string? udid = null,
        string? bundleId = null,
        string? sessionId = null,
        int samplingFlags = 0,
        string? transport = null,
        string? host = null,
        int? port = null)
    {
        Kind = kind;
        Udid = udid;
        BundleId = bundleId;
        SessionId = sessionId;
        SamplingFlags = samplingFlags;
        Transport = transport;
        Host = host;
        Port = port;
    }

    public DeviceServiceCommandKind Kind { get; }
    /// <summary>
    /// Computed on each access from Kind rather than stored, so it cannot differ from the kind the
    /// command was built with.
    /// </summary>
    public string Name => DeviceServiceCommandNames.ToName(Kind);
    /// <summary>
    /// Virtual so subtypes can return their own positional parameter; they also pass that same
    /// value to the base constructor, so both stay equal.
    /// </summary>
    public virtual string? Udid { get; }
    public virtual string? BundleId { get; }
    public virtual string? SessionId { get; }
    public virtual int SamplingFlags { get; }
    public virtual string? Transport { get; }
    public virtual string? Host { get; }
    public virtual int? Port { get; }

    /// <summary>
    /// Builds a command from a textual name; sampling flags stay 0 and transport, host and port
    /// stay null.
    /// </summary>
    public DeviceServiceCommand(
        string name,
        string? udid,
        string? bundleId = null,
        string? sessionId = null)
        : this(DeviceServiceCommandNames.ParseKind(name), udid, bundleId, sessionId)
    {
    }
}

public sealed record ListDevicesCommand() : DeviceServiceCommand(DeviceServiceCommandKind.ListDevices);

public sealed record ReadDeviceCommand(string TargetUdid)
    : DeviceServiceCommand(DeviceServiceCommandKind.ReadDevice, udid: TargetUdid)
{
    public override string? Udid => TargetUdid;
}

public sealed record ListAppsCommand(string TargetUdid)
    : DeviceServiceCommand(DeviceServiceCommandKind.ListApps, udid: TargetUdid)
{
    public override string? Udid => TargetUdid;
}

/// <summary>
/// Only subtype that fills the sampling fields; flags default to 0 and transport, host and port to
/// null when not given.
/// </summary>
public sealed record SampleCommand(
    string TargetUdid,
    string TargetBundleId,
    string TargetSessionId,
    int RequestedSamplingFlags = 0,
    string? RequestedTransport = null,
    string? RequestedHost = null,
    int? RequestedPort = null)
    : DeviceServiceCommand(
        DeviceServiceCommandKind.Sample,
        udid: TargetUdid,
        bundleId: TargetBundleId,
        sessionId: TargetSessionId,
        samplingFlags: RequestedSamplingFlags,
        transport: RequestedTransport,
        host: RequestedHost,
        port: RequestedPort)
{
    public override string? Udid => TargetUdid;
    public override string? BundleId => TargetBundleId;
    public override string? SessionId => TargetSessionId;
    public override int SamplingFlags => RequestedSamplingFlags;
    public override string? Transport => RequestedTransport;
    public override string? Host => RequestedHost;
    public override int? Port => RequestedPort;
}
