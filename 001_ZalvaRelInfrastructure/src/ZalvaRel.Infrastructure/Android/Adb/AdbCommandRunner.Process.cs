/*
 * Runs adb as a child process for a single command and blocks until it exits, keeping stdout both
 * as raw bytes and as UTF-8 text, and stderr as text. The three public overloads fill in an
 * infinite timeout or no cancellation and share one private Run. AdbProcess holds the start
 * settings and the kill that tolerates an already exited process; AdbProcessSessionFactory uses
 * both as well.
 */
using System.Diagnostics;
using System.Text;

namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// Runs the adb executable once per call and returns its exit code and output.
/// A run that outlives its timeout is killed and reported with <see cref="TimeoutException"/>;
/// a cancelled run is killed and reported with <see cref="OperationCanceledException"/>.
/// </summary>
public sealed class AdbCommandRunner(string adbPath) : IAdbCommandRunner
{
    public CommandResult Run(params string[] argumentTokens) => Run(Timeout.InfiniteTimeSpan, CancellationToken.None, argumentTokens);

    public CommandResult Run(TimeSpan timeout, params string[] argumentTokens) => Run(timeout, CancellationToken.None, argumentTokens);

    public CommandResult Run(CancellationToken cancellationToken, params string[] argumentTokens) => Run(Timeout.InfiniteTimeSpan, cancellationToken, argumentTokens);

    private CommandResult Run(TimeSpan timeout, CancellationToken cancellationToken, string[] argumentTokens)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var process = Process.Start(AdbProcess.CreateStartInfo(adbPath, argumentTokens))!;
        // Closing stdin at once gives adb end-of-input, so a command that reads input cannot wait
        // forever.
        process.StandardInput.Close();
        var stdout = new MemoryStream();
        // Both output pipes are drained from the start, before the wait, so a child that fills a
        // pipe buffer cannot block and stall WaitForExit until the timeout.
        var stdoutCopy = process.StandardOutput.BaseStream.CopyToAsync(stdout);
        var stderrRead = process.StandardError.ReadToEndAsync();
        using (cancellationToken.Register(() => AdbProcess.Kill(process)))
        {
            if (!process.WaitForExit(timeout))
            {
                AdbProcess.Kill(process);
                throw new TimeoutException(string.Join(' ', argumentTokens));
            }
        }

        // A cancellation that killed the process still lets WaitForExit return normally, so this
        // check turns it into OperationCanceledException instead of a result carrying the kill's
        // exit code.
        cancellationToken.ThrowIfCancellationRequested();
        stdoutCopy.GetAwaiter().GetResult();
        var stdoutBytes = stdout.ToArray();
        return new CommandResult(process.ExitCode, Encoding.UTF8.GetString(stdoutBytes), stderrRead.GetAwaiter().GetResult(), stdoutBytes);
    }
}

internal static class AdbProcess
{
    public static ProcessStartInfo CreateStartInfo(string adbPath, IEnumerable<string> argumentTokens)
    {
        var startInfo = new ProcessStartInfo(adbPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var token in argumentTokens)
        {
            startInfo.ArgumentList.Add(token);
        }

        return startInfo;
    }

    public static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Already exited.
        }
    }
}
