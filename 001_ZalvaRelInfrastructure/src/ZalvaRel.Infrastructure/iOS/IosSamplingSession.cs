using ZalvaRel.Application.Contracts;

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
}
