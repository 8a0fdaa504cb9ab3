/*
 * Carries one phase's GPU name, group and countable ranges, and phase label to the scanner.
 */
namespace ZalvaRel.Infrastructure.Android.GpuCounters;

public sealed record AdrenoCounterScanRequest(string GpuName, uint GroupStart, uint GroupEnd,
    uint CountableStart, uint CountableEnd, string Phase);
