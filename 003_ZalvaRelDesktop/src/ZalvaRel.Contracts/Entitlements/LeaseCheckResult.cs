/*
 * Immutable lease check outcome; the server and lease-end times are nullable, and the last two
 * parameters default to null when omitted.
 */
using System;

namespace SessionExport;

internal sealed record LeaseCheckResult(
    bool Found,
    bool ShouldStop,
    long RemainingSeconds,
    DateTimeOffset? ServerTime,
    DateTimeOffset? LeaseEndsAt,
    DateTimeOffset? RequestStartedAt = null,
    string? StopReason = null);
