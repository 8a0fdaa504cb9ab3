using ZalvaRel.Contracts.Sessions;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Application.Sessions;

/// <summary>
/// Pairs the collector start result with the structured session handle.
/// </summary>
/// <param name="Result">The collector start result.</param>
/// <param name="Handle">The collector session handle, or <c>null</c> when collection failed.</param>
public sealed record SessionStartAttempt(SessionStartResult Result, SessionHandle? Handle)
{
    /// <summary>
    /// Creates a successful start attempt.
    /// </summary>
    /// <param name="result">The collector start result.</param>
    /// <param name="handle">The session handle.</param>
    /// <returns>A successful start attempt.</returns>
    public static SessionStartAttempt Started(SessionStartResult result, SessionHandle handle)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(handle);

        // Keeps the rule that a non-null Handle only ever accompanies a successful result.
        if (!result.IsSuccess)
        {
            throw new ArgumentException(ClientInvariantResourceRuntime.Get(1624782668), nameof(result));
        }

        return new SessionStartAttempt(result, handle);
    }

    /// <summary>
    /// Creates a failed start attempt with no session handle.
    /// </summary>
    /// <param name="result">The collector failure result.</param>
    /// <returns>A failed start attempt.</returns>
    public static SessionStartAttempt Failed(SessionStartResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A failed attempt never carries a handle, so a successful result cannot be recorded as
        // failed.
        if (result.IsSuccess)
        {
            throw new ArgumentException(ClientInvariantResourceRuntime.Get(1409688136), nameof(result));
        }

        // The positional constructor stays public, so these checks hold only for instances built
        // through the two factories.
        return new SessionStartAttempt(result, null);
    }
}
