/*
 * Creates per-run output directories named from the UTC clock and appends raw counter text to a
 * fixed-named file inside them. CreateOutputDirectory runs first, and the path it returns is then
 * passed to each Append call. The clock delegate is the only state the instance holds.
 */
using System.Globalization;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Storage;

public sealed class AdrenoCounterRawWriter
{
    private readonly Func<DateTimeOffset> _utcNowProvider;

    /// <summary>
    /// Without a delegate the real UTC clock is used; passing one makes the generated directory
    /// names predictable.
    /// </summary>
    public AdrenoCounterRawWriter(Func<DateTimeOffset>? utcNowProvider = null)
    {
        _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
    }

    public string CreateOutputDirectory(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(
            rootDirectory,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1262420195));

        Directory.CreateDirectory(rootDirectory);
        var baseDirectoryName = _utcNowProvider().UtcDateTime.ToString(
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1435502081));

        // The loop has no bound and ends only when it finds a free name. For example, if the base
        // name and suffix 1 both exist, attempt 2 formats the base name with 2, and that directory
        // is created and returned.
        for (var attempt = 0; ; attempt++)
        {
            var directoryName = attempt == 0
                ? baseDirectoryName
                : string.Format(
                    CultureInfo.CurrentCulture,
                    ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1481325372),
                    baseDirectoryName,
                    attempt);
            var outputDirectory = Path.Combine(rootDirectory, directoryName);
            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
                return outputDirectory;
            }
        }
    }

    public void Append(string outputDirectory, string rawOutput)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(
            outputDirectory,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(2021534310));

        // 强制拒绝空内容写入，避免把假的 0 值样本沉淀到本地文件。
        if (string.IsNullOrWhiteSpace(rawOutput))
        {
            throw new InvalidOperationException(
                ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1389600605));
        }

        // Recreated in case the directory has vanished since CreateOutputDirectory. Every append
        // of a run lands in the same catalog-named file.
        Directory.CreateDirectory(outputDirectory);
        var outputPath = Path.Combine(
            outputDirectory,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1359901893));
        File.AppendAllText(outputPath, EnsureTrailingNewLine(rawOutput));
    }

    private static string EnsureTrailingNewLine(string value)
    {
        // Text that already ends in '\n' is returned unchanged; otherwise the catalog suffix
        // string is appended once.
        return value.EndsWith('\n')
            ? value
            : value + ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1521798581);
    }
}
