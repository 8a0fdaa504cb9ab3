using System;
using System.Globalization;
using System.IO;
using ZalvaRel.Contracts.Resources;

namespace JsonContexts;

/// <summary>Appends lines to a log file in the application directory (diagnostics aid for early-stage failures).</summary>
internal static class FileLogger
{
    /// <summary>
    /// Serializes appends and deletes within this process only.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static readonly string LogFilePath = Path.Combine(AppContext.BaseDirectory, ClientInvariantResourceRuntime.Get(1632834272));
    /// <summary>Appends a single log line built from the current time, the message, and a newline.</summary>
    public static void LogMessage(string message)
    {
        // Failures are swallowed so logging never throws into the caller.
        try
        {
            lock (SyncRoot)
            {
                // The resource format gets time, message and newline as arguments 0, 1 and 2, so
                // its placeholders must match that order.
                File.AppendAllText(LogFilePath, string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1378232025), DateTimeOffset.Now, message, Environment.NewLine));
            }
        }
        catch
        {
        }
    }

    /// <summary>Deletes the log file if present; errors silently swallowed.</summary>
    public static void ClearLog()
    {
        try
        {
            lock (SyncRoot)
            {
                if (File.Exists(LogFilePath))
                {
                    File.Delete(LogFilePath);
                }
            }
        }
        catch
        {
        }
    }
}
