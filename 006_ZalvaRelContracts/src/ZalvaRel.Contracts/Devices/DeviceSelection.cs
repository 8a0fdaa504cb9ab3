/*
 * Identifies a chosen device by id and platform; the one-argument constructor assumes Android.
 */
namespace ZalvaRel.Contracts.Devices;

public sealed record DeviceSelection(string Id, DevicePlatform Platform)
{
    public DeviceSelection(string id)
        : this(id, DevicePlatform.Android)
    {
    }

    public string Serial => Id;
}
