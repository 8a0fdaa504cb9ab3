namespace ZalvaRel.IosDeviceService.Sampling.Dvt;

/// <summary>
/// Represents the result of probing a DVT service for a device.
/// </summary>
/// <param name="Available">Whether the service is currently available.</param>
/// <param name="ErrorKind">The failure category emitted by the service probe.</param>
/// <param name="ErrorDetail">The human-readable failure detail emitted by the service probe.</param>
public sealed record IosDvtServiceProbeResult(bool Available, string ErrorKind, string ErrorDetail);
