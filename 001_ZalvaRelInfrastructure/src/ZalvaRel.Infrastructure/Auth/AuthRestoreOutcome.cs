namespace ZalvaRel.Infrastructure.Auth;

public enum AuthSessionRestoreOutcome
{
    None,
    Missing,
    Expired,
    ServerMismatch,
    Succeeded,
    ApiRejected,
    Failed,
}
