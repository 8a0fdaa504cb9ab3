/*
 * Builds the sampling configuration from two optional JSON files: a shared one and an iOS-specific
 * one. Each value comes from the iOS file first, then from the shared file, then from a built-in
 * default. The backend name is normalized to one of two known values. A missing file counts as
 * empty, while unreadable or malformed files stop loading with an InvalidOperationException that
 * names the path.
 */
using System.Text.Json;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Localization;

namespace ZalvaRel.IosDeviceService.Sampling;

/// <summary>
/// These parameter defaults apply only when the record is constructed directly. Load always passes
/// an explicit backend.
/// </summary>
public sealed record IosSamplingConfiguration(
    string RuntimeBackend = "pythonmobiledevice3",
    bool AppleGpuDtxEnabled = true)
{
    public static IosSamplingConfiguration Load(string baseDirectory)
    {
        return IosSamplingConfigurationLoader.Load(baseDirectory);
    }
}

public static class IosSamplingConfigurationLoader
{
    public static IosSamplingConfiguration Load(string baseDirectory)
    {
        var shared = LoadFile(baseDirectory, SharedConfigParts);
        var ios = LoadFile(baseDirectory, IosConfigParts);
        var runtimeBackend = NormalizeBackend(ios.IosRuntimeBackend ?? shared.IosRuntimeBackend);
        return new IosSamplingConfiguration(
            runtimeBackend,
            ios.IosAppleGpuDtxEnabled ?? shared.IosAppleGpuDtxEnabled ?? true);
    }

    internal static string NormalizeBackend(string? runtimeBackend)
    {
        // Trims and lowercases the value before comparing, so case and surrounding spaces are
        // ignored. Null, empty and unrecognized values all map to the second backend.
        var normalized = runtimeBackend?.Trim().ToLowerInvariant();
        if (normalized == StringTable.Text37())
        {
            return StringTable.Text37();
        }

        return StringTable.Text133();
    }

    /// <summary>
    /// Both path-segment lists share the same first segment, so both files sit in the same folder
    /// under the base directory.
    /// </summary>
    private static readonly string[] SharedConfigParts =
        [ClientInvariantResourceRuntime.Get(1601230787), ClientInvariantResourceRuntime.Get(1460595685)];
    private static readonly string[] IosConfigParts =
        [ClientInvariantResourceRuntime.Get(1601230787), ClientInvariantResourceRuntime.Get(1680851503)];

    private static ConfigOverrides LoadFile(string baseDirectory, IReadOnlyList<string> parts)
    {
        var path = Path.Combine(baseDirectory, Path.Combine(parts.ToArray()));
        if (!File.Exists(path))
        {
            // A missing file yields overrides with every property null, so the next source in the
            // chain decides.
            return new ConfigOverrides();
        }

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<ConfigOverrides>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new ConfigOverrides();
        }
        catch (JsonException exception)
        {
            // Parse and I/O failures are wrapped with the file path and the original exception.
            // Other exception types pass through unchanged.
            throw new InvalidOperationException(
                string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1433232203), path),
                exception);
        }
        catch (IOException exception)
        {
            throw new InvalidOperationException(
                string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1350568469), path),
                exception);
        }
    }

    private sealed class ConfigOverrides
    {
        public string? IosRuntimeBackend { get; init; }

        public bool? IosAppleGpuDtxEnabled { get; init; }
    }
}
