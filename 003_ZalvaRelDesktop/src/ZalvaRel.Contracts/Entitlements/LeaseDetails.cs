/*
 * Immutable lease state: end time, entitlement type, stop flag, remaining seconds and a
 * non-nullable stop reason.
 */
using System;

namespace SessionExport;

internal sealed record LeaseDetails(
    DateTimeOffset LeaseEndsAt,
    string EntitlementType,
    bool ShouldStop,
    long RemainingSeconds,
    string StopReason);
