/*
 * A named backend that starts an iOS sampling session for a session id with the given options,
 * cancellable by token.
 */
using ZalvaRel.Application.Sessions;
using ZalvaRel.Infrastructure.iOS.Native;
using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Infrastructure.iOS;

public interface IIosRealtimeSampler
{
    string BackendName { get; }
    IosSamplingSession Start(string sessionId, SessionStartOptions options, CancellationToken cancellationToken);
}
