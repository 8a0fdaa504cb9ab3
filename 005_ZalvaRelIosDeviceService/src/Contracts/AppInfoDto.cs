/*
 * Immutable record for one installed app; fields after Version are optional and default to null or
 * false when omitted.
 */
namespace ZalvaRel.IosDeviceService.Contracts;

public sealed record AppInfoDto(
    string BundleId,
    string DisplayName,
    bool IsUserApp,
    string Version,
    string? IconPngBase64 = null,
    bool IsRunning = false,
    bool IsForeground = false,
    string? ExecutableName = null,
    string? VersionCode = null,
    bool IsPerfSdkInstalled = false,
    bool IsPerfSdkInitialized = false,
    string? Architecture = null,
    string? Sdk = null);
