using System.Net;

namespace ZalvaRel.Infrastructure.Auth;

/// <summary>
/// Represents a non-success HTTP response from the authentication API.
/// </summary>
public sealed class AuthApiException : Exception
{
    /// <summary>
    /// The status is stored apart from the message. The message may be server text or a formatted
    /// fallback, so callers can branch on the code instead of parsing text.
    /// </summary>
    private readonly HttpStatusCode StatusCodeValue;

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthApiException"/> class.
    /// </summary>
    /// <param name="message">User-facing error message.</param>
    /// <param name="statusCode">HTTP status code from the API response.</param>
    public AuthApiException(string message, HttpStatusCode statusCode)
        : base(message)
    {
        StatusCodeValue = statusCode;
    }

    /// <summary>
    /// Gets the HTTP status code returned by the API.
    /// </summary>
    public HttpStatusCode StatusCode => StatusCodeValue;
}
