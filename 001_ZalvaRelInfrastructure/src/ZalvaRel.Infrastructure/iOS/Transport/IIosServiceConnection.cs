/*
 * Opens a lockdown session for a device, then starts a named service over that session, which
 * yields a disposable connection with input and output streams.
 */
namespace ZalvaRel.Infrastructure.iOS.Transport;

public interface IIosLockdownClient
{
    IosLockdownSession StartSession(
        string deviceId,
        CancellationToken cancellationToken);

    IIosServiceConnection StartService(
        IosLockdownSession session,
        string serviceName,
        CancellationToken cancellationToken);
}

public interface IIosServiceConnection : IDisposable
{
    string ServiceName { get; }

    Stream Input { get; }

    Stream Output { get; }
}
