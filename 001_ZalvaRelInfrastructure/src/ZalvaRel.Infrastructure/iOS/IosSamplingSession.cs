/*
 * Classifies how an iOS sampling session ended (stopped by the user or failed) and gives the
 * specific cause of a failure.
 */
namespace ZalvaRel.Infrastructure.iOS;

public enum IosSamplingCompletionKind
{
    StoppedByUser,
    Failed,
}

public enum IosSamplingFailureKind
{
    FatalEnvelope,
    UnexpectedEof,
    ProcessExit,
    ParseError,
    PumpException,
    BridgeRestartLimit,
    BridgeUnexpectedExit,
    BridgeFatalOutput,
    BridgeStartupStalled,
    BridgeStreamStalled,
}
