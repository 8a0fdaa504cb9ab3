namespace ZalvaRel.Infrastructure.Auth;

/// <summary>
/// A signed-in session: the server it belongs to, its tokens and the signed-in user.
/// </summary>
public sealed record AuthenticatedSession(
    string ServerApiBaseUrl,
    AuthTokenPair Tokens,
    AuthUserProfile User);

/// <summary>
/// The signed-in user's profile as the server reports it.
/// </summary>
public sealed record AuthUserProfile(
    Guid UserId,
    string Identifier,
    string DisplayName,
    string? Email,
    string? PhoneNumber,
    bool IsDisabled,
    DateTimeOffset CreatedAtUtc)
{
    /// <summary>
    /// Gets the name shown for the user: the display name, else the sign-in identifier.
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(DisplayName) ? Identifier : DisplayName.Trim();
}
