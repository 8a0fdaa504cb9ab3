/*
 * Holds the runtime metrics providers by name and turns every lookup miss or provider exception
 * into an "unavailable" snapshot instead of an error. When no providers are injected, it builds
 * them from the sampling configuration, loading that from the application base directory if
 * needed. The backend setting chooses between two native providers and one Python-backed provider.
 * The same provider list also feeds a descriptor registry, so lookups by name and by capability
 * see the same set.
 */
using Adapters;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling;
using ZalvaRel.IosDeviceService.Sampling.Dvt;

namespace App.Capture;

internal sealed class RuntimeMetricsHub : IDisposable
{
    private readonly IReadOnlyDictionary<string, IIosRuntimeMetricsProvider> _byName;

    public RuntimeMetricsHub(IReadOnlyList<IIosRuntimeMetricsProvider>? runtimeProviders = null)
        : this(null, runtimeProviders)
    {
    }

    internal RuntimeMetricsHub(
        IosSamplingConfiguration? configuration,
        IReadOnlyList<IIosRuntimeMetricsProvider>? runtimeProviders = null)
    {
        var providers = runtimeProviders
            ?? CreateDefaultProviders(configuration ?? IosSamplingConfiguration.Load(AppContext.BaseDirectory));
        // ToDictionary throws if two providers report the same ProviderName, so names must be
        // unique. Keys match ordinally, so the lookup is case-sensitive.
        _byName = providers.ToDictionary(static provider => provider.ProviderName, StringComparer.Ordinal);
        ProviderRegistry = new ProviderDescriptorRegistry(
            IosSampleProviderCatalog.CreateRuntimeDescriptors(providers));
    }

    public ProviderDescriptorRegistry ProviderRegistry { get; }

    public IosMetricSnapshot CollectSnapshot(string providerName, IosSamplingContext context)
    {
        // Uses a default timeout of 200 ms.
        return CollectSnapshot(providerName, context, TimeSpan.FromMilliseconds(200));
    }

    public IosMetricSnapshot CollectSnapshot(string providerName, IosSamplingContext context, TimeSpan timeout)
    {
        // An unknown name produces an unavailable snapshot rather than a KeyNotFoundException, so
        // callers never need to check the name first.
        if (!_byName.TryGetValue(providerName, out var provider))
        {
            return CreateUnavailableSnapshot(providerName, context, ClientInvariantResourceRuntime.Get(1376622274), null);
        }

        try
        {
            return provider.Collect(context, timeout);
        }
        catch (Exception exception)
        {
            // Any exception from the provider is caught here and recorded in the returned
            // snapshot's counters, so a failing provider cannot break the caller's sampling loop.
            return CreateUnavailableSnapshot(providerName, context, ClientInvariantResourceRuntime.Get(1483001104), exception);
        }
    }

    public string? GetLastError(string providerName)
    {
        if (!_byName.TryGetValue(providerName, out var provider))
        {
            return null;
        }

        // Error text takes priority, and status text is used only when no error is recorded. An
        // unknown provider yields null.
        return provider.LastErrorText ?? provider.LastStatusText;
    }

    public void Dispose()
    {
        // Only providers that implement IDisposable are disposed. The hub owns every provider it
        // holds, including injected ones.
        foreach (var disposable in _byName.Values.OfType<IDisposable>())
        {
            disposable.Dispose();
        }
    }

    private static IReadOnlyList<IIosRuntimeMetricsProvider> CreateDefaultProviders(
        IosSamplingConfiguration config)
    {
        // A backend that matches this value builds two native providers. Any other backend value
        // falls through to a single Python-backed provider.
        if (config.RuntimeBackend == StringTable.Text37())
        {
            return
            [
                new CSharpNativeIosRuntimeMetricsProvider(
                    StringTable.Text105(),
                    ClientInvariantResourceRuntime.Get(1484224483),
                    ClientInvariantResourceRuntime.Get(1605523408),
                    ClientInvariantResourceRuntime.Get(1544114294),
                    config.AppleGpuDtxEnabled),
                new CSharpNativeIosRuntimeMetricsProvider(
                    StringTable.Text104(),
                    ClientInvariantResourceRuntime.Get(1472148945),
                    ClientInvariantResourceRuntime.Get(1636831618),
                    ClientInvariantResourceRuntime.Get(1377716393),
                    ClientInvariantResourceRuntime.Get(1673307713),
                    ClientInvariantResourceRuntime.Get(1427950757),
                    new AppleMobileDeviceDvtTransport(),
                    new SysmonTapSampler(new AppleMobileDeviceQuery()).Sample,
                    null,
                    null)
            ];
        }

        return
        [
            new Pymobiledevice3IosRuntimeMetricsProvider(
                StringTable.Text104(),
                ClientInvariantResourceRuntime.Get(1472148945),
                ClientInvariantResourceRuntime.Get(1636831618),
                ClientInvariantResourceRuntime.Get(1377716393),
                pythonExecutablePath: null,
                scriptsDirectory: null,
                config)
        ];
    }

    private static IosMetricSnapshot CreateUnavailableSnapshot(
        string providerName,
        IosSamplingContext context,
        string message,
        Exception? exception)
    {
        // Seeds the counters from the session's phase counters. The entries in the initializer are
        // assigned afterward, so they overwrite any phase counter with the same key.
        var descriptor = ProviderKeys.Create(providerName);
        var counters = new Dictionary<string, double>(
            PhaseTracker.GetCounters(context.SessionId),
            StringComparer.Ordinal)
        {
            [descriptor.ProviderAvailabilityKey] = 0,
            [descriptor.ErrorKindKey] = 6,
            [string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1543471174), descriptor.CounterPrefix)] = 1,
            [string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1366276632), descriptor.CounterPrefix)] =
                StringHashing.ComputeSimpleHash(message)
        };

        // Exception details are added only when the failure came from a thrown exception: a flag,
        // a hash of the type name and the message length. A provider that was not found adds none
        // of these.
        if (exception is not null)
        {
            counters[string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1567011363), descriptor.CounterPrefix)] = 1;
            counters[string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1371685323), descriptor.CounterPrefix)] =
                StringHashing.ComputeSimpleHash(exception.GetType().FullName ?? exception.GetType().Name);
            counters[string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1353051314), descriptor.CounterPrefix)] = exception.Message.Length;
        }
        // Diagnostics is a separate copy of the counters with one extra entry: collector
        // availability set to 0.
        var diagnostics = new Dictionary<string, double>(counters, StringComparer.Ordinal)
        {
            [descriptor.CollectorAvailabilityKey] = 0
        };

        return IosMetricSnapshot.Unavailable(descriptor.BackendName, ClientInvariantResourceRuntime.Get(1547593216)) with
        {
            GpuCounters = counters,
            Diagnostics = diagnostics
        };
    }
}
