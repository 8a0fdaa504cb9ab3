/*
 * Declares immutable record types carrying authentication request and response bodies as JSON
 * between the client and an auth API, covering registration, password and phone-code login, token
 * refresh, current-user lookup, email verification, and Authing authorize, code-exchange and
 * logout URLs. Error bodies come either as a single message or as field-keyed validation messages.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace ZalvaRel.Infrastructure.Auth;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record RegisterRequestDto(string Email, string PhoneNumber, string Password, string DisplayName);

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record RefreshTokenRequestDto(string RefreshToken);

/// <summary>
/// Both tokens carry their own expiry instant, so a caller can tell when the access token needs
/// refreshing and when the refresh token itself lapses.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record AuthResponseDto(
    Guid UserId,
    string Identifier,
    string DisplayName,
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAt);

/// <summary>
/// Email and PhoneNumber are nullable, so an account may lack either.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record MeResponseDto(
    Guid UserId,
    string Identifier,
    string DisplayName,
    string? Email,
    string? PhoneNumber,
    bool IsDisabled,
    DateTimeOffset CreatedAtUtc);

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record ApiErrorDto(string Message);

/// <summary>
/// Errors maps each field name to its messages, while Title and Status may be absent.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record ValidationProblemDto(Dictionary<string, string[]> Errors, string? Title, int? Status);

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record LoginRequestDto(string Identifier, string Password);

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record AuthingAuthorizeUrlResponseDto(string AuthorizeUrl);

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record AuthingCodeExchangeRequestDto(string Code, string RedirectUri);

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record AuthingLogoutUrlResponseDto(string LogoutUrl);

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record SendPhoneCodeRequestDto(string PhoneNumber);

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record SendEmailVerificationRequestDto(string Email);

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record PhoneCodeLoginRequestDto(string PhoneNumber, string Code);
