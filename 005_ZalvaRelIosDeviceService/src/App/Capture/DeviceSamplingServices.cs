/*
 * Builds a sampling probe report from an execution record and converts exceptions into numeric
 * classification codes, hashes and lengths. The reporter looks up two named provider snapshots,
 * using an unavailable snapshot when a provider did not run. It lets the metric merger build a
 * base report, then replaces that report's provider list with three fixed entries and its
 * capability list with one entry per resolved capability. ExceptionClassifier is a standalone
 * static helper.
 */
using System.Globalization;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.Localization;
using ZalvaRel.IosDeviceService.Sampling;

namespace App.Capture;

internal sealed class SamplingProbeReporter
{
    private readonly IosMetricMerger metricMerger;

    public SamplingProbeReporter(IosMetricMerger metricMerger)
    {
        this.metricMerger = metricMerger;
    }

    public IosSamplingProbeReport CreateReport(
        DeviceServiceCommand command,
        ExecutionRecord result)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(result);

        var descriptorSnapshot = ResolveProviderSnapshot(
            result,
            StringTable.Text104());
        var proxySnapshot = ResolveProviderSnapshot(
            result,
            StringTable.Text105());
        // The error lookup passed to the merger returns null for any provider that did not
        // execute.
        var qualitativeReport = metricMerger.BuildProbeReport(
            command,
            result.Diagnostics,
            descriptorSnapshot,
            proxySnapshot,
            providerName => result.ExecutedProviders.TryGetValue(providerName, out var execution)
                ? execution.ErrorDetail
                : null);

        // The with expression copies the merger's report and replaces only its provider and
        // capability lists.
        return qualitativeReport with
        {
            Providers = BuildProviderStatuses(result, qualitativeReport.Providers),
            Capabilities = BuildCapabilityStatuses(result),
        };
    }

    private static IReadOnlyList<IosSamplingProviderStatus> BuildProviderStatuses(
        ExecutionRecord result,
        IReadOnlyList<IosSamplingProviderStatus> qualityProviders)
    {
        // The primary entry comes from the merger's list by ordinal name match. If that name is
        // absent, a failed entry is built instead, so the result always has three entries in the
        // order primary, descriptor, proxy.
        var primary = qualityProviders.FirstOrDefault(provider => string.Equals(
                provider.Name,
                ClientInvariantResourceRuntime.Get(1664520280),
                StringComparison.Ordinal)) ??
            new IosSamplingProviderStatus(
                ClientInvariantResourceRuntime.Get(1664520280),
                false,
                ClientInvariantResourceRuntime.Get(1622851758),
                null);

        return
        [
            primary,
            BuildSnapshotProvider(
                result,
                StringTable.Text104(),
                ClientInvariantResourceRuntime.Get(1636831618)),
            BuildSnapshotProvider(
                result,
                StringTable.Text105(),
                ClientInvariantResourceRuntime.Get(1605523408)),
        ];
    }

    private static IReadOnlyList<IosSamplingCapabilityStatus> BuildCapabilityStatuses(
        ExecutionRecord result)
    {
        // Entries are sorted by enum key, so the output order does not depend on dictionary order.
        // A capability counts as available only when a non-blank provider name was resolved, and a
        // cause code is set only when it is unavailable.
        return result.ResolvedCapabilities
            .OrderBy(entry => entry.Key)
            .Select(entry =>
            {
                var capability = entry.Key switch
                {
                    TunnelProtocol.Tcp => ClientInvariantResourceRuntime.Get(1372204101),
                    TunnelProtocol.Udp => ClientInvariantResourceRuntime.Get(1421863809),
                    _ => entry.Key.ToString(),
                };

                return new IosSamplingCapabilityStatus(
                    capability,
                    !string.IsNullOrWhiteSpace(entry.Value.ResolvedProviderName),
                    entry.Value.ResolvedProviderName,
                    entry.Value.UsedFallback,
                    string.IsNullOrWhiteSpace(entry.Value.ResolvedProviderName)
                        ? ClientInvariantResourceRuntime.Get(1535853198)
                        : null);
            })
            .ToArray();
    }

    private static IosSamplingProviderStatus BuildSnapshotProvider(
        ExecutionRecord result,
        string providerName,
        string missingCauseCode)
    {
        // A provider that did not execute fails with the generic cause and no detail. One whose
        // snapshot diagnostics hold a positive value under the given key passes. Any other
        // provider fails with an inferred cause, falling back to the generic cause, and keeps its
        // error detail.
        if (!result.ExecutedProviders.TryGetValue(providerName, out var execution))
        {
            return new IosSamplingProviderStatus(
                providerName,
                false,
                ClientInvariantResourceRuntime.Get(1314635477),
                null);
        }

        if (HasObservedSnapshot(execution.Snapshot, missingCauseCode))
        {
            return new IosSamplingProviderStatus(providerName, true, null, null);
        }

        var detail = execution.ErrorDetail;
        return new IosSamplingProviderStatus(
            providerName,
            false,
            InferCauseCode(execution.Snapshot, detail) ?? ClientInvariantResourceRuntime.Get(1314635477),
            detail);
    }

    private static IosMetricSnapshot ResolveProviderSnapshot(
        ExecutionRecord result,
        string providerName)
    {
        return result.ExecutedProviders.TryGetValue(providerName, out var execution)
            ? execution.Snapshot
            : IosMetricSnapshot.Unavailable(StringTable.Text9(), StringTable.Text10());
    }

    /// <summary>
    /// Null diagnostics, a missing key and a value of zero or below all count as not observed.
    /// </summary>
    private static bool HasObservedSnapshot(IosMetricSnapshot snapshot, string missingCauseCode)
    {
        return snapshot.Diagnostics != null &&
            snapshot.Diagnostics.TryGetValue(missingCauseCode, out var observed) &&
            observed > 0;
    }

    /// <summary>
    /// GPU counter codes take priority over message text, and the first key is checked first. When
    /// a key is present, its resolved value is returned even if that value is null, which happens
    /// for codes of zero or below. In that case the detail text is never examined.
    /// </summary>
    private static string? InferCauseCode(IosMetricSnapshot snapshot, string? detail)
    {
        if (snapshot.GpuCounters != null)
        {
            if (snapshot.GpuCounters.TryGetValue(ClientInvariantResourceRuntime.Get(1544114294), out var unsupportedArchCode))
            {
                return ResolveCauseCode(unsupportedArchCode);
            }

            if (snapshot.GpuCounters.TryGetValue(ClientInvariantResourceRuntime.Get(1377716393), out var protocolMismatchCode))
            {
                return ResolveCauseCode(protocolMismatchCode);
            }
        }

        if (string.IsNullOrWhiteSpace(detail))
        {
            return null;
        }

        // Text matches are case-insensitive and the first match wins. They return the same codes
        // that ResolveCauseCode gives for 3 and 2.
        if (detail.Contains(ClientInvariantResourceRuntime.Get(1419053278), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1403263133);
        }

        if (detail.Contains(ClientInvariantResourceRuntime.Get(1689700320), StringComparison.OrdinalIgnoreCase))
        {
            return ClientInvariantResourceRuntime.Get(1366038548);
        }

        return null;
    }

    private static string? ResolveCauseCode(double code)
    {
        // Codes of zero or below mean no cause, and 1 to 6 map to fixed codes. Any other value,
        // such as 7 or 2.5, is formatted into a generic template.
        return code switch
        {
            <= 0 => null,
            1 => ClientInvariantResourceRuntime.Get(1673687568),
            2 => ClientInvariantResourceRuntime.Get(1366038548),
            3 => ClientInvariantResourceRuntime.Get(1403263133),
            4 => ClientInvariantResourceRuntime.Get(1444777264),
            5 => ClientInvariantResourceRuntime.Get(1564885866),
            6 => ClientInvariantResourceRuntime.Get(1358451839),
            _ => string.Format(CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1676281484), code),
        };
    }
}

internal static class ExceptionClassifier
{
    /// <summary>
    /// Message substrings are checked before exception type, so a SocketException whose message
    /// matches returns 1, 2 or 3 rather than 4. A null exception returns 0. Any subclass matches
    /// its base case, so ObjectDisposedException gives 7, and anything unmatched gives 99.
    /// </summary>
    public static double ClassifyError(Exception exception)
    {
        if (exception == null)
        {
            return 0;
        }

        var message = exception.Message;
        if (message.Contains(ClientInvariantResourceRuntime.Get(1612249912), StringComparison.OrdinalIgnoreCase) ||
            message.Contains(ClientInvariantResourceRuntime.Get(1556845123), StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (message.Contains(ClientInvariantResourceRuntime.Get(1560891492), StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (message.Contains(ClientInvariantResourceRuntime.Get(1325768168), StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        return exception switch
        {
            System.Net.Sockets.SocketException => 4,
            IOException => 5,
            TimeoutException => 6,
            InvalidOperationException => 7,
            _ => 99,
        };
    }

    /// <summary>
    /// The full type name is used when available, with the short name as a fallback. The hash is
    /// returned as a double, and a null exception gives 0.
    /// </summary>
    public static double HashExceptionType(Exception exception)
    {
        return exception == null
            ? 0
            : StringHashing.ComputeFnv1aHash(exception.GetType().FullName ?? exception.GetType().Name);
    }

    public static double HashExceptionMessage(Exception exception)
    {
        return exception == null
            ? 0
            : StringHashing.ComputeFnv1aHash(exception.Message);
    }

    /// <summary>
    /// Returns 0 for a null exception as well as for an empty message.
    /// </summary>
    public static int GetMessageLength(Exception exception)
    {
        return exception?.Message.Length ?? 0;
    }
}
