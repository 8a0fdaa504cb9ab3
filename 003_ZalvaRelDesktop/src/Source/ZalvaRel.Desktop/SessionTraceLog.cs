/*
 * Writes a plain-text trace to one file in the application's base directory. BeginSession deletes
 * any earlier file, restarts the elapsed-time stopwatch and writes a header line. Each later line
 * carries the current time and the milliseconds since that start. A shared lock serializes all
 * writers, and file errors are ignored so a failed write does not reach the caller.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace SessionExport;

internal static class Logger
{
    private static readonly object SyncRoot = new();
    private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1638202406));
    private static readonly Stopwatch Stopwatch = new();

    public static void BeginSession(string scope, string details)
    {
        lock (SyncRoot)
        {
            Stopwatch.Restart();

            try
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }
            catch
            {
            }

            WriteLine(string.Format(CultureInfo.CurrentCulture, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1403378067), scope, details));
        }
    }

    public static void Write(string message)
    {
        lock (SyncRoot)
        {
            WriteLine(message);
        }
    }

    private static void WriteLine(string message)
    {
        try
        {
            // Before any BeginSession the stopwatch is not running, so a fixed resource text
            // stands in for the elapsed milliseconds.
            var elapsed = Stopwatch.IsRunning
                ? Stopwatch.ElapsedMilliseconds.ToString()
                : ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133);

            File.AppendAllText(FilePath, string.Format(CultureInfo.CurrentCulture, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1362951848), DateTimeOffset.Now, elapsed, message, Environment.NewLine));
        }
        catch
        {
        }
    }
}
