/*
 * A process of a package, with its process id and an optional recommended flag.
 */
namespace ZalvaRel.Contracts.Devices;

public sealed record InstalledProcess(string ProcessName, int Pid, bool IsRecommended = false);
