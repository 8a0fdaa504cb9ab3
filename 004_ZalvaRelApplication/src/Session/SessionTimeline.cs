/*
 * Pairs sample points with screenshot frames; Empty supplies one shared instance built from
 * zero-length arrays.
 */
namespace ZalvaRel.Application.Sessions;

public sealed record SessionTimeline(
    IReadOnlyList<SessionSamplePoint> Samples,
    IReadOnlyList<SessionScreenshotFrame> Screenshots)
{
    public static SessionTimeline Empty { get; } = new(Array.Empty<SessionSamplePoint>(), Array.Empty<SessionScreenshotFrame>());
}
