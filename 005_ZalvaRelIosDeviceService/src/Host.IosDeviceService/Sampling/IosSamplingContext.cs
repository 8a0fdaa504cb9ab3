/*
 * Builds the immutable sampling context from an incoming command. It requires a UDID and a bundle
 * id, and it chooses the collection mode from the command type and kind.
 */
using ZalvaRel.IosDeviceService.Commands;

namespace ZalvaRel.IosDeviceService.Sampling;

public sealed record IosSamplingContext(
    IosCollectionMode Mode,
    string Udid,
    string BundleId,
    string SessionId,
    int SamplingFlags = 0)
{
    public static IosSamplingContext ForCollect(DeviceServiceCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentException.ThrowIfNullOrWhiteSpace(command.Udid);
        ArgumentException.ThrowIfNullOrWhiteSpace(command.BundleId);

        return new IosSamplingContext(
            command.Kind == DeviceServiceCommandKind.Sample
                ? IosCollectionMode.LiveSample
                : IosCollectionMode.Snapshot,
            command.Udid,
            command.BundleId,
            command.SessionId,
            command.SamplingFlags);
    }

    /// <summary>
    /// Probe contexts always use the probe mode and leave SamplingFlags at its default of 0.
    /// SessionId is not validated here, just as in ForCollect.
    /// </summary>
    public static IosSamplingContext ForProbe(ProbeSamplingCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentException.ThrowIfNullOrWhiteSpace(command.Udid);
        ArgumentException.ThrowIfNullOrWhiteSpace(command.BundleId);

        return new IosSamplingContext(
            IosCollectionMode.ProbeSampling,
            command.Udid,
            command.BundleId,
            command.SessionId);
    }
}
