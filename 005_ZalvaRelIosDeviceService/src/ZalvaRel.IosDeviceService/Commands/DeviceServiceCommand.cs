namespace ZalvaRel.IosDeviceService.Commands;

/// <summary>
/// Asks for a one-shot sampling probe of an application on an iOS device.
/// </summary>
/// <param name="TargetUdid">The target device UDID that should produce the one-shot sample.</param>
/// <param name="TargetBundleId">The target application bundle identifier.</param>
/// <param name="TargetSessionId">The adapter-supplied target session identifier.</param>
public sealed record ProbeSamplingCommand(string TargetUdid, string TargetBundleId, string? TargetSessionId) : DeviceServiceCommand(DeviceServiceCommandKind.ProbeSampling, TargetUdid, TargetBundleId, TargetSessionId)
{
    /// <inheritdoc cref="DeviceServiceCommand.Udid" />
    public override string Udid => TargetUdid;

    /// <inheritdoc cref="DeviceServiceCommand.BundleId" />
    public override string BundleId => TargetBundleId;
}

/// <summary>
/// Asks for the capabilities of an iOS device or one of its applications.
/// </summary>
/// <param name="TargetUdid">The target device UDID.</param>
/// <param name="TargetBundleId">The target application bundle identifier, or <see langword="null" /> for a device-level probe.</param>
public sealed record ProbeCapabilitiesCommand(string TargetUdid, string? TargetBundleId) : DeviceServiceCommand(DeviceServiceCommandKind.ProbeCapabilities, TargetUdid, TargetBundleId)
{
    /// <inheritdoc cref="DeviceServiceCommand.Udid" />
    public override string Udid => TargetUdid;
}

/// <summary>
/// Asks for the transport that reaches an iOS device.
/// </summary>
/// <param name="TargetUdid">The target device UDID.</param>
public sealed record ProbeTransportCommand(string TargetUdid) : DeviceServiceCommand(DeviceServiceCommandKind.ProbeTransport, TargetUdid)
{
    /// <inheritdoc cref="DeviceServiceCommand.Udid" />
    public override string Udid => TargetUdid;
}

/// <summary>
/// Asks for the tunnel of an iOS device to be warmed up.
/// </summary>
/// <param name="TargetUdid">The target device UDID whose tunnel and diagnostics relay should be warmed.</param>
public sealed record PrewarmTunnelCommand(string TargetUdid) : DeviceServiceCommand(DeviceServiceCommandKind.PrewarmTunnel, TargetUdid)
{
    /// <inheritdoc cref="DeviceServiceCommand.Udid" />
    public override string Udid => TargetUdid;
}
