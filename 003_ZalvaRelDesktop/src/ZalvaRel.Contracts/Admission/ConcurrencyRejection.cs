/*
 * Immutable rejection details: a code, the active count against the maximum, and how many seconds
 * to wait before retrying.
 */
namespace SessionExport;

internal sealed record ConcurrencyRejection(
    string Code,
    long ActiveCount,
    int Maximum,
    int RetryAfterSeconds);
