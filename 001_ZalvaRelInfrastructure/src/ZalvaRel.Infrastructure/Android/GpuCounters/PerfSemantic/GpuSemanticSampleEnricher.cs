namespace ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;
