/*
 * Declares DeviceSpec, an immutable record holding seven device description strings.
 */
using System.Runtime.CompilerServices;

namespace App.Counters;

internal sealed record DeviceSpec(string Name, string Cpu, string CpuCores, string CpuMaxFreq, string Gpu, string Ram, string Resolution);
