/*
 * Immutable record wrapping a single boolean, ActivateQuota, compared by value like other records.
 */
namespace SessionExport;

internal sealed record QuotaActivation(bool ActivateQuota);
