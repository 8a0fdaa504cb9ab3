/*
 * Runs a full counter scan on one device and returns the output directory. Scan first deploys
 * through the injected delegate and reads the GPU model from the kgsl sysfs node. It then builds a
 * profile from the normalized name and runs each phase through the scanner in order, appending
 * every result to one directory. When the model cannot be resolved, a fallback event is appended
 * before any phase result.
 */
using ZalvaRel.Infrastructure.Android.Adb;
using ZalvaRel.Infrastructure.Storage;

namespace ZalvaRel.Infrastructure.Android.GpuCounters;

public sealed class AdrenoScanOrchestrator
{
    private const string GpuModelPath = "/sys/class/kgsl/kgsl-3d0/gpu_model";

    private readonly IAdbCommandRunner _runner;
    private readonly Action<string> _deploy;
    private readonly AdrenoCounterScanner _scanner;
    private readonly AdrenoCounterRawWriter _writer;

    public AdrenoScanOrchestrator(IAdbCommandRunner runner, Action<string> deploy,
        AdrenoCounterScanner scanner, AdrenoCounterRawWriter writer)
    {
        _runner = runner;
        _deploy = deploy;
        _scanner = scanner;
        _writer = writer;
    }

    public string Scan(string serial, string outputRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serial);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputRoot);
        // Deploy runs first, so a throw there happens before any output directory exists.
        _deploy(serial);
        var identity = ReadIdentity(serial);
        // Re-normalizing is stable: "Adreno640" and "Unknown" both come back unchanged.
        var profile = AdrenoScanProfile.CreateFor(identity.GpuName); // always defined, never throws
        var dir = _writer.CreateOutputDirectory(outputRoot);
        if (identity.UsedGenericFallback)
        {
            _writer.Append(dir,
                $"{{\"event\":\"scan_profile_fallback\",\"gpu\":\"{profile.GpuName}\"}}");
        }

        foreach (var phase in profile.Phases)
        {
            var result = _scanner.Scan(serial, new AdrenoCounterScanRequest(profile.GpuName,
                phase.GroupStart, phase.GroupEnd, phase.CountableStart, phase.CountableEnd, phase.Name));
            _writer.Append(dir, result);
        }

        return dir;
    }

    /// <summary> Degrades to the generic fallback when the model node cannot be read. </summary>
    private GpuIdentityResult ReadIdentity(string serial)
    {
        // cat runs inside PID 1's mount namespace via nsenter, and -s targets the given device
        // serial.
        var args = new[] { "-s", serial, "shell", "nsenter --mount=/proc/1/ns/mnt cat", GpuModelPath };
        var r = _runner.Run(args);
        if (r.ExitCode != 0)
        {
            return new GpuIdentityResult(AdrenoGpuIdentityResolver.Normalize(string.Empty), true);
        }

        var normalized = AdrenoGpuIdentityResolver.Normalize(r.Stdout);
        // The fallback flag is also set when the read succeeds but the name is unrecognized.
        return new GpuIdentityResult(normalized, normalized == "Unknown");
    }

    private sealed record GpuIdentityResult(string GpuName, bool UsedGenericFallback);
}
