namespace ZalvaRel.Infrastructure.iOS;

/// <summary>Describes a terminal state for an iOS sampling session.</summary>
public sealed record IosSamplingCompletion(
    IosSamplingCompletionKind Kind,
    bool StoppedByUser,
    string? FailureReason,
    IosSamplingFailureKind? FailureKind,
    int? ExitCode,
    string? StandardError,
    long CompletedAtUnixMs)
{
    /// <summary>Indicates whether the completion contains an error.</summary>
    public bool IsFailure => Kind == IosSamplingCompletionKind.Failed;

    /// <summary>Creates a completion after an explicit user stop request.</summary>
    public static IosSamplingCompletion Stopped() =>
        new(
            IosSamplingCompletionKind.StoppedByUser,
            StoppedByUser: true,
            FailureReason: null,
            FailureKind: null,
            ExitCode: null,
            StandardError: null,
            CompletedAtUnixMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
}
