/*
 * Immutable pair of access and refresh tokens, each with its expiry time.
 */
namespace ZalvaRel.Infrastructure.Auth;

public sealed record AuthTokenPair(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAt);
