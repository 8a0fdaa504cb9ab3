/*
 * Immutable listing entry for one device, with its connection type and pairing flags.
 */
namespace ZalvaRel.IosDeviceService.Contracts;

public sealed record DeviceSummaryDto(
    string Udid,
    string DisplayName,
    string ConnectionType,
    bool IsPaired,
    bool IsTrusted
);
