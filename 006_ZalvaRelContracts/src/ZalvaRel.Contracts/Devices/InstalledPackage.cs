/*
 * An installed package with run state, optional display metadata and its processes.
 */
using System;
using System.Collections.Generic;

namespace ZalvaRel.Contracts.Devices;

public sealed record InstalledPackage(
    string PackageName,
    bool IsRunning,
    bool IsForeground = false,
    string? DisplayName = null,
    byte[]? IconPngBytes = null,
    string? Version = null,
    string? VersionCode = null)
{
    /// <summary>
    /// Empty by default, not null, when no initializer sets it.
    /// </summary>
    public IReadOnlyList<InstalledProcess> SubProcesses { get; init; } = Array.Empty<InstalledProcess>();
}
