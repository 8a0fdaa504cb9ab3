/*
 * Records for a sampling probe report on one device: availability and errors for each provider,
 * and for each capability whether it is available, which provider served it and whether a fallback
 * was used.
 */
namespace ZalvaRel.IosDeviceService.Sampling;

public sealed record IosSamplingProviderStatus(
    string Name,
    bool Available,
    string? Error,
    string? ErrorDetail);

public sealed record IosSamplingCapabilityStatus(
    string Name,
    bool Available,
    string? SourceProvider,
    bool UsedFallback,
    string? FailureReason);

public sealed record IosSamplingProbeReport(
    string Udid,
    string? BundleId,
    IReadOnlyList<IosSamplingProviderStatus> Providers,
    IReadOnlyList<IosSamplingCapabilityStatus>? Capabilities = null)
{
    /// <summary>
    /// A null Capabilities argument becomes an empty array, so readers never see null.
    /// </summary>
    public IReadOnlyList<IosSamplingCapabilityStatus> Capabilities { get; init; } =
        Capabilities ?? Array.Empty<IosSamplingCapabilityStatus>();
}
