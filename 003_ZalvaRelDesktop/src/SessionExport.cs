using System;

namespace SessionExport
{
    // Holds the admission result.
    internal sealed record AdmissionDecision(
        bool Accepted,
        Guid? AdmissionId,
        long ActiveCount,
        int Maximum,
        TimeSpan RetryAfter,
        TimeSpan HeartbeatInterval,
        TimeSpan LeaseExpiry = default);
}
