/*
 * Treats a device selection as the default platform only when its platform is Android.
 */
using ZalvaRel.Contracts.Devices;

namespace JsonContexts;

internal static class DeviceSelectionRules
{
    public static bool IsDefaultPlatform(DeviceSelection selection)
    {
        return selection.Platform == DevicePlatform.Android;
    }
}
