namespace ZalvaRel.IosDeviceService.Sampling.Dvt;

public interface IIosDvtTransport
{
    IosDvtServiceProbeResult ProbeService(string udid, string serviceName);
}

/// <summary>
/// Success is zero, so a default value reads as success, not failure.
/// </summary>
public enum AppleMobileDeviceDvtProbeStatus
{
    Success,
    DeviceNotConnected,
    PairingFailed,
    InvalidService,
    UnknownFailure
}
