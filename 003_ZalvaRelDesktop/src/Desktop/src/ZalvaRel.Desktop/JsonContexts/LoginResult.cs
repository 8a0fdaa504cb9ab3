/*
 * Carries a login outcome: the session, if any, plus its listener.
 */
using ZalvaRel.Infrastructure.Auth;

namespace JsonContexts;

internal sealed record LoginResult(
    AuthenticatedSession? Session,
    AuthingLoopbackCallbackListener? CompletedHostedLoginListener);
