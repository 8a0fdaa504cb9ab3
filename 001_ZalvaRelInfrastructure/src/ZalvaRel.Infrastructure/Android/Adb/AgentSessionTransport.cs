/*
 * Disposable channel to an on-device agent: the caller reads its initial hello line, sends start
 * and stop commands for sampling sessions and screenshot capture keyed by session id, then reads
 * notifications back, each of which may be null.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Infrastructure.Android.Adb;

public interface IAgentSessionTransport : IDisposable
{
    string InitialHelloLine { get; }

    /// <summary>
    /// The Adreno counter specs and target process name default to null, so callers can leave them
    /// out.
    /// </summary>
    void SendStartSession(
        string sessionId,
        string targetPackage,
        int cpuGpuIntervalMs,
        int memoryIntervalMs,
        int samplingFlags,
        IReadOnlyList<string>? adrenoCounterRequestSpecs = null,
        string? targetProcessName = null);

    void SendStopSession(string sessionId);

    /// <summary>
    /// Callers that omit the trailing arguments send a quality of 100 and a max long edge of 0.
    /// </summary>
    void SendScreenshotRequest(
        string sessionId,
        ScreenshotMode mode,
        int intervalMs,
        ScreenshotKind kind = default,
        ScreenshotImageFormat format = default,
        int quality = 100,
        int maxLongEdge = 0);

    void SendScreenshotStop(string sessionId);

    AgentNotification? ReadNotification();
}
