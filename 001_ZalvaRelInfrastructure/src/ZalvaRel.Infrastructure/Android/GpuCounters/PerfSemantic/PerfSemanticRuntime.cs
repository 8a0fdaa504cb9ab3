using System.Runtime.InteropServices;

namespace ZalvaRel.Infrastructure.Android.GpuCounters.PerfSemantic;

/// <summary>Locates the PerfSemantic native DLL below the repository root and reports whether it can be loaded.</summary>
public sealed class PerfSemanticRuntime
{
    /// <summary>Path of the PerfSemantic DLL relative to the repository root.</summary>
    public const string RelativeDllPath = "third_party/PerfSemantic/PerfSemantic.2026.3.dll";

    private readonly string _repositoryRoot;
    private readonly object _checkLock = new();
    private bool _checked;
    private bool _isAvailable;

    /// <summary>Creates the runtime for the given repository root.</summary>
    public PerfSemanticRuntime(string repositoryRoot)
    {
        // Rejects a null, empty or whitespace root here rather than on the first DllPath read.
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryRoot);
        _repositoryRoot = repositoryRoot;
    }

    /// <summary>Full path of the PerfSemantic DLL.</summary>
    public string DllPath => Path.GetFullPath(Path.Combine(_repositoryRoot, RelativeDllPath));

    /// <summary>Whether the PerfSemantic DLL exists and can be loaded.</summary>
    /// <remarks>The check runs once; the result is cached.</remarks>
    public bool IsAvailable
    {
        get
        {
            if (_checked)
            {
                return _isAvailable;
            }

            // Rechecked under the lock so concurrent first readers run the load probe only once.
            lock (_checkLock)
            {
                if (_checked)
                {
                    return _isAvailable;
                }

                // A false result is cached too, so a DLL added later is not seen by this instance.
                _isAvailable = IsLoadable(DllPath);
                _checked = true;
                return _isAvailable;
            }
        }
    }

    internal static bool IsLoadable(string dllPath)
    {
        // A missing file skips the load attempt. The handle is freed only after TryLoad succeeds,
        // so the probe's own load is released.
        return File.Exists(dllPath)
            && NativeLibrary.TryLoad(dllPath, out var handle)
            && ReleaseAndReport(handle);
    }

    private static bool ReleaseAndReport(nint handle)
    {
        NativeLibrary.Free(handle);
        return true;
    }
}
