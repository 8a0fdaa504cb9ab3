/*
 * Opens a named lockdown service on a device given by UDID in two ways. Exchange lends a stream
 * over the interop socket to a callback for one exchange. OpenService returns an OpenedService
 * that owns both the client and the service connection until it is disposed.
 */
using System.Net.Sockets;

namespace Adapters;

/// <summary>Opens a lockdown service of a device: for one exchange through MobileDevice, or as a stream that stays open.</summary>
internal class ServiceOpener
{
    private readonly MobileDeviceInterop _interop = new();

    public virtual T Exchange<T>(string udid, string service, TimeSpan timeout, Func<Stream, T> read)
    {
        return _interop.OpenDevice(udid, service, timeout, socket =>
        {
            // ownsSocket is false, so disposing the stream leaves the socket to the interop call.
            using var stream = new NetworkStream(socket, ownsSocket: false);
            return read(stream);
        });
    }

    public virtual OpenedService OpenService(string udid, string service, TimeSpan timeout)
    {
        var client = new DeviceServiceClient();
        // If opening the session or starting the service throws, the client is disposed here; on
        // success its ownership passes to OpenedService.
        try
        {
            var session = client.OpenSession(udid, timeout);
            return new OpenedService(client, session.StartService(service));
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    internal sealed class OpenedService(DeviceServiceClient client, DeviceServiceClient.ServiceConnection connection) : IDisposable
    {
        public Stream Stream => connection.Stream;

        public void Dispose()
        {
            // The connection is closed before the client, and the finally block disposes the
            // client even if closing the connection throws.
            try
            {
                connection.Dispose();
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
