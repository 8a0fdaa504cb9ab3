/*
 * Starts adb shell as a long-lived child process and wraps it in a session. The caller writes
 * lines to its stdin and reads lines from its stdout, while stderr is gathered in the background;
 * the start settings and the kill come from AdbProcess.
 */
using System.Diagnostics;
using System.Text;

namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// Starts a long-running <c>adb -s serial shell command</c> process; disposing the session kills it.
/// </summary>
public sealed class AdbProcessSessionFactory(string adbPath) : IAdbProcessSessionFactory
{
    public IAdbProcessSession StartShell(string deviceSerial, string shellCommand)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceSerial);
        ArgumentException.ThrowIfNullOrWhiteSpace(shellCommand);
        return new AdbProcessSession(Process.Start(AdbProcess.CreateStartInfo(adbPath, ["-s", deviceSerial, "shell", shellCommand]))!);
    }

    private sealed class AdbProcessSession : IAdbProcessSession
    {
        private readonly Process _process;
        private readonly StringBuilder _standardError = new();

        public AdbProcessSession(Process process)
        {
            _process = process;
            // The handler runs on a thread-pool thread while StandardError may be read from the
            // caller's thread, so both sides lock the same builder.
            _process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                {
                    lock (_standardError)
                    {
                        _standardError.AppendLine(e.Data);
                    }
                }
            };
            _process.BeginErrorReadLine();
        }

        public bool HasExited => _process.HasExited;

        public int? ExitCode => _process.HasExited ? _process.ExitCode : null;

        public string StandardError
        {
            get
            {
                lock (_standardError)
                {
                    return _standardError.ToString();
                }
            }
        }

        /// <summary>
        /// Returns null once stdout ends, for example after the process exits, despite the
        /// null-forgiving operator.
        /// </summary>
        public string ReadLine() => _process.StandardOutput.ReadLine()!;

        public void WriteLine(string line)
        {
            _process.StandardInput.WriteLine(line);
            // Without the flush, the line may stay in the stdin buffer and the shell command never
            // sees it.
            _process.StandardInput.Flush();
        }

        public void Dispose()
        {
            AdbProcess.Kill(_process);
            _process.Dispose();
        }
    }
}
