/*
 * Positional records describe one exported session: its format version, target package, scene,
 * capability snapshot, timeline and export time, with optional nested metadata and upload time.
 * The metadata record groups app, device and creator details so they can be supplied or left null
 * together.
 */
using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Application.Sessions;

public sealed record SessionExportPackage(
    string FormatVersion,
    string TargetPackage,
    string SceneName,
    CapabilitySnapshot Capability,
    SessionTimeline Timeline,
    DateTimeOffset ExportedAt,
    SessionExportMetadata? Metadata = null,
    DateTimeOffset? UploadedAt = null)
{
    public const string CurrentSchemaVersion = "1";
}

public sealed record SessionExportMetadata(
    SessionExportAppInfo App,
    SessionExportDeviceInfo Device,
    SessionExportCreatorInfo Creator);

/// <summary>
/// Record equality compares IconPngBytes by array reference, so two instances holding identical
/// icon bytes in separate arrays are not equal.
/// </summary>
public sealed record SessionExportAppInfo(
    string DisplayName,
    string PackageName,
    string Version,
    byte[] IconPngBytes,
    string? VersionCode = null);

public sealed record SessionExportDeviceInfo(
    string DeviceName,
    string DeviceId,
    string SystemVersion,
    string MemorySize,
    string GpuModel,
    string CpuModel);

public sealed record SessionExportCreatorInfo(
    string DisplayName,
    string Identifier);
