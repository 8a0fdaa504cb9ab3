/*
 * Saved form of a session: server, user, stored refresh token, its expiry and save time.
 */
namespace ZalvaRel.Infrastructure.Auth;

public sealed record PersistedAuthSession(
    string ServerApiBaseUrl,
    string Identifier,
    string DisplayName,
    string ProtectedRefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc,
    DateTimeOffset SavedAtUtc);
