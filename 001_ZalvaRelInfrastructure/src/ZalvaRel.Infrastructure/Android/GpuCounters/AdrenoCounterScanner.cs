using System.Globalization;
using ZalvaRel.Infrastructure.Android.Adb;

namespace ZalvaRel.Infrastructure.Android.GpuCounters;

/// <summary>
/// Runs one scan phase of the deployed native Adreno counter reader over a range of counter groups and countables
/// and returns its raw output.
/// </summary>
public sealed class AdrenoCounterScanner(IAdbCommandRunner runner, string deviceCounterReaderPath)
{
    public string Scan(string serial, AdrenoCounterScanRequest request)
    {
        var command = string.Format(
            CultureInfo.InvariantCulture,
            "{0} --scan --gpu {1} --groups {2}-{3} --countables {4}-{5} --phase {6}",
            deviceCounterReaderPath,
            request.GpuName,
            request.GroupStart,
            request.GroupEnd,
            request.CountableStart,
            request.CountableEnd,
            request.Phase);
        var result = runner.Run("-s", serial, "shell", command);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(result.Stderr + result.Stdout);
        }

        return result.Stdout;
    }
}
