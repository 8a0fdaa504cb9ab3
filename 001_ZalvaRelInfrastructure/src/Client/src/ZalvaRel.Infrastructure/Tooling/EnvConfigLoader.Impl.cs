/*
 * Carries settings read from the JSON env files. Nullable properties let the loader tell an absent
 * key from a set one and fall back to other sources.
 */
namespace ZalvaRel.Infrastructure.Tooling;

public sealed class EnvConfig
{
    public string? AdbPath { get; init; }
    public string? JavaHome { get; init; }
    public string? AndroidSdkRoot { get; init; }
    public string? AndroidNdkRoot { get; init; }
    public string? ServerApiBaseUrl { get; init; }
    public string? UpdateDownloadUrl { get; init; }
    public string? IosRuntimeBackend { get; init; }
    public bool? IosAppleGpuDtxEnabled { get; init; }
}
