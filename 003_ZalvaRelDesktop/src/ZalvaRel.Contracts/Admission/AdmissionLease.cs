/*
 * Immutable admission grant: its id, whether it already existed, active count against maximum, and
 * expiry and heartbeat timing in seconds.
 */
using System;

namespace SessionExport;

internal sealed record AdmissionLease(
    Guid AdmissionId,
    bool IsExisting,
    long ActiveCount,
    int Maximum,
    int ExpiresInSeconds,
    int HeartbeatIntervalSeconds);
