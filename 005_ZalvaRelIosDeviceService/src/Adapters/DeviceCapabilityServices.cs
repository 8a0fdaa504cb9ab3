/*
 * Builds a transport probe report for one target device. It starts from a copy of the capability
 * catalog's checks, then creates a new tunnel runner and uses it to open a tunnel and make an IPv6
 * TCP connection to the tunnel server's RSD port. The result of that attempt is appended as its
 * own check, followed by one dependent check whose pass state follows the tunnel result. Any
 * exception raised while creating or running the tunnel is caught and recorded as a failed check,
 * so it never escapes Probe.
 */
using System.Globalization;
using System.Net.Sockets;
using App.Capture;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.Sampling;

namespace Adapters;

internal sealed class DefaultTransportProbe : IIosTransportProbe
{
    private readonly ICapabilityCatalog capabilityCatalog;
    /// <summary>
    /// The factory is called once per probe, so each probe gets its own runner.
    /// </summary>
    private readonly Func<ITunnelOperationRunner> tunnelRunnerFactory;

    /// <summary>
    /// The default wiring builds the catalog with a null argument and a new CoreDeviceTunnel for
    /// each factory call.
    /// </summary>
    public DefaultTransportProbe()
        : this(
            new CapabilityCatalog(null),
            static () => new CoreDeviceTunnel())
    {
    }

    internal DefaultTransportProbe(
        ICapabilityCatalog capabilityCatalog,
        Func<ITunnelOperationRunner> tunnelRunnerFactory)
    {
        this.capabilityCatalog = capabilityCatalog
            ?? throw new ArgumentNullException(nameof(capabilityCatalog));
        this.tunnelRunnerFactory = tunnelRunnerFactory
            ?? throw new ArgumentNullException(nameof(tunnelRunnerFactory));
    }

    public IosTransportProbeReport Probe(ProbeTransportCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The catalog's checks are copied into a new list, so appending tunnel results never
        // changes the catalog's own collection.
        var checks = new List<IosCapabilityCheck>(capabilityCatalog.GetCapabilityChecks());
        var tunnelService = ProbeTunnelService(command.TargetUdid);
        checks.Add(tunnelService);

        // The dependent check reuses one name in both branches. On failure it carries a cause code
        // and a fixed detail, and on success it carries no cause code.
        if (!tunnelService.Passed)
        {
            checks.Add(new IosCapabilityCheck(
                ClientInvariantResourceRuntime.Get(1520439425),
                false,
                ClientInvariantResourceRuntime.Get(1696799501),
                ClientInvariantResourceRuntime.Get(1541692902)));
            return new IosTransportProbeReport(command.TargetUdid, checks, null);
        }

        checks.Add(new IosCapabilityCheck(
            ClientInvariantResourceRuntime.Get(1520439425),
            true,
            null,
            ClientInvariantResourceRuntime.Get(1349120041)));

        return new IosTransportProbeReport(command.TargetUdid, checks, null);
    }

    private IosCapabilityCheck ProbeTunnelService(string targetUdid)
    {
        try
        {
            // Execute gets a 15-second budget for the whole tunnel operation, while the connect
            // inside the callback gets only 3 seconds.
            var detail = tunnelRunnerFactory()
                .Execute(targetUdid, TimeSpan.FromSeconds(15), context =>
                {
                    // The client is created for the IPv6 address family, so the server address it
                    // connects to has to be reachable over IPv6.
                    using var tunnelClient = new TcpClient(AddressFamily.InterNetworkV6);
                    var connected = tunnelClient.ConnectAsync(
                        context.ServerAddress,
                        context.ServerRsdPort).Wait(TimeSpan.FromSeconds(3));
                    // Wait returns false when the connect has not finished in 3 seconds. The
                    // TimeoutException thrown here, or an exception from Wait if the connect
                    // faults, ends up in the catch below as a failed check.
                    if (!connected)
                    {
                        throw new TimeoutException(string.Format(
                            CultureInfo.CurrentCulture,
                            ClientInvariantResourceRuntime.Get(1411962881),
                            context.Diagnostics.Summarize()));
                    }

                    return string.Format(
                        CultureInfo.CurrentCulture,
                        ClientInvariantResourceRuntime.Get(1321292803),
                        context.ServerAddress,
                        context.ServerRsdPort,
                        context.Diagnostics.Summarize());
                });

            return new IosCapabilityCheck(ClientInvariantResourceRuntime.Get(1383102445), true, null, detail);
        }
        catch (Exception exception)
        {
            // exception.ToString() keeps the exception type, message and stack trace, including
            // those of inner exceptions, in the check detail.
            return new IosCapabilityCheck(
                ClientInvariantResourceRuntime.Get(1383102445),
                false,
                ClientInvariantResourceRuntime.Get(1329382646),
                exception.ToString());
        }
    }
}
