/*
 * Fixed text values, each returned as the same literal on every call; the numbers in the method
 * names are identifiers with gaps. Code in this document uses them as provider names, service
 * names, snapshot source names and install paths.
 */
namespace ZalvaRel.IosDeviceService.Localization;

/// <summary>Texts of the iOS helper that are read by member rather than by catalog id.</summary>
internal static class StringTable
{
    public static string Text7() => "record";
    public static string Text8() => "fallbackSnapshot";
    public static string Text9() => "ios_native";
    public static string Text10() => "Apple GPU";
    public static string Text37() => "csharp_native";
    public static string Text60() => "providerName";
    public static string Text104() => "sysmontap";
    /// <summary>
    /// IosGraphicsSampler passes this provider name to ProviderKeys.Create to derive its counter
    /// keys.
    /// </summary>
    public static string Text105() => "graphics.opengl";
    public static string Text133() => "pythonmobiledevice3";
    public static string Text144() => "udid";
    public static string Text177() => "action";
    public static string Text179() => "dict";
    public static string Text180() => "true";
    public static string Text181() => "data";
    public static string Text182() => "array";
    public static string Text183() => "false";
    public static string Text184() => "string";
    public static string Text185() => "integer";
    /// <summary>
    /// Absolute install paths; CapabilityCatalog requires both files to exist and reports Text188
    /// as the checked path.
    /// </summary>
    public static string Text187() => @"C:\Program Files\Common Files\Apple\Mobile Device Support\CoreFoundation.dll";
    public static string Text188() => @"C:\Program Files\Common Files\Apple\Mobile Device Support\MobileDevice.dll";
    public static string Text190() => "serviceOpener";
    /// <summary>
    /// Full service name that GraphicsChannel requests on its channel after the capabilities
    /// exchange.
    /// </summary>
    public static string Text195() => "com.apple.instruments.server.services.graphics.opengl";
    public static string Text198() => " ";
    public static string Text199() => "com.apple.instruments.server.services.deviceinfo";
    public static string Text200() => ":";
    /// <summary>
    /// Source name given to the snapshots of IosGraphicsSampler and GpuSampler.
    /// </summary>
    public static string Text201() => "ios_csharp_native";
    public static string Text284() => "directAmDevice";
    public static string Text285() => "environment";
    public static string Text286() => "com.apple.internal.devicecompute.CoreDeviceProxy";
    public static string Text287() => "com.apple.instruments.server.services.sysmontap";
    public static string Text288() => "ios_csharp_native.sysmontap_probe";
    public static string Text289() => "ios_csharp_native.graphics_probe";
    public static string Text290() => "com.apple.instruments.server.services.screenshot";
    public static string Text317() => "image/jpeg";
    public static string Text353() => "ZalvaRel";
    public static string Text354() => "127.0.0.1";
    public static string Text355() => "ZalvaRel.IosDeviceService";
}
