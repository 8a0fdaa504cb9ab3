/*
 * Immutable record that pairs a server timestamp with the LeaseDetails it carries.
 */
using System;

namespace SessionExport;

internal sealed record QuotaEnvelope(
    DateTimeOffset ServerTime,
    LeaseDetails Quota);
