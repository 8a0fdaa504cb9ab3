/*
 * Possible results of trying to restore a saved auth session.
 */
namespace ZalvaRel.Infrastructure.Auth;

public enum AuthSessionRestoreOutcome
{
    None,
    Missing,
    Expired,
    /// <summary>
    /// Has the same value as Expired, so the two names cannot be told apart at run time.
    /// </summary>
    ExpiredLocalSessionRemoved = Expired,
    ServerMismatch,
    Succeeded,
    ApiRejected,
    Failed,
}
