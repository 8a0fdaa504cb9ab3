namespace ZalvaRel.IosDeviceService.Sampling;

/// <summary>Aggregates the results of an iOS capability probe for a device and bundle.</summary>
public sealed record IosCapabilityProbeReport(
    string Udid,
    string BundleId,
    IReadOnlyList<IosCapabilityCheck> Checks);

/// <summary>
/// Outcome of a single iOS capability check.
/// </summary>
public sealed record IosCapabilityCheck(
    string Name,
    bool Passed,
    string Error,
    string Detail);
