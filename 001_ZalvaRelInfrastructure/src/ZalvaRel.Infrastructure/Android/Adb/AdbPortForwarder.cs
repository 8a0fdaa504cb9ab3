/*
 * Forwards a local port to a device's named abstract socket and returns the forwarding as a lease.
 */
namespace ZalvaRel.Infrastructure.Android.Adb;

public interface IAdbPortForwarder
{
    ForwardedPortLease ForwardToLocalAbstract(string deviceSerial, int localPort, string socketName);
}
