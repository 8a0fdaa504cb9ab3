namespace ZalvaRel.Infrastructure.Auth;

/// <summary>
/// Captured authorization-code callback received from a loopback listener.
/// </summary>
/// <param name="Code">Authorization code returned by Authing.</param>
/// <param name="State">Optional Authing authorization state echoed by Authing.</param>
/// <param name="RedirectUri">Callback redirect URI that received the request.</param>
public sealed record AuthingLoopbackCallback(string Code, string? State, string RedirectUri);
