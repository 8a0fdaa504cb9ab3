/*
 * Async contract to load, save and clear a persisted auth session; the result of LoadAsync is
 * nullable.
 */
namespace ZalvaRel.Infrastructure.Auth;

public interface IAuthSessionStore
{
    Task<PersistedAuthSession?> LoadAsync(CancellationToken cancellationToken);

    Task SaveAsync(PersistedAuthSession session, CancellationToken cancellationToken);

    Task ClearAsync(CancellationToken cancellationToken);
}
