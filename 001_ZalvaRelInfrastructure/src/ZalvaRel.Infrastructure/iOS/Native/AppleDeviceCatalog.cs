/*
 * Looks up fixed hardware descriptions of Apple devices by product type, because the device does
 * not report these itself. The descriptions live in one private static dictionary, built when the
 * class is first used. Find is the only public member, so every lookup goes through its null and
 * whitespace guard and its trim. Every value is text, speeds, core counts and memory included, so
 * callers get display strings rather than numbers to compute with.
 */
namespace App.Counters;

/// <summary>The hardware of Apple devices by product type (e.g. <c>iPhone14,5</c>), which the device does not report itself.</summary>
internal static class AppleDeviceCatalog
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "iphone14,5" and "IPHONE14,5" find the same entry as
    /// "iPhone14,5". Surrounding spaces are not ignored by the dictionary, which is why Find trims
    /// first and returns null for null, empty or whitespace input without a lookup. Each row passes
    /// seven strings in one fixed order: model name, chip, core count, peak clock, GPU, RAM and
    /// width-by-height resolution. Nothing checks that order, so a new row must keep it. Rows are
    /// set through the indexer, so a key written twice keeps the later row without any error. Some
    /// keys share identical rows, such as iPhone11,4 and iPhone11,6.
    /// </summary>
    private static readonly Dictionary<string, DeviceSpec> Devices = new(StringComparer.OrdinalIgnoreCase)
    {
        ["iPhone11,2"] = new("iPhone XS", "A12 Bionic", "6", "2.49 GHz", "Apple A12 GPU (4-core)", "4 GB", "1125x2436"),
        ["iPhone11,4"] = new("iPhone XS Max", "A12 Bionic", "6", "2.49 GHz", "Apple A12 GPU (4-core)", "4 GB", "1242x2688"),
        ["iPhone11,6"] = new("iPhone XS Max", "A12 Bionic", "6", "2.49 GHz", "Apple A12 GPU (4-core)", "4 GB", "1242x2688"),
        ["iPhone11,8"] = new("iPhone XR", "A12 Bionic", "6", "2.49 GHz", "Apple A12 GPU (4-core)", "3 GB", "828x1792"),
        ["iPhone12,1"] = new("iPhone 11", "A13 Bionic", "6", "2.65 GHz", "Apple A13 GPU (4-core)", "4 GB", "828x1792"),
        ["iPhone12,3"] = new("iPhone 11 Pro", "A13 Bionic", "6", "2.65 GHz", "Apple A13 GPU (4-core)", "4 GB", "1125x2436"),
        ["iPhone12,5"] = new("iPhone 11 Pro Max", "A13 Bionic", "6", "2.65 GHz", "Apple A13 GPU (4-core)", "4 GB", "1242x2688"),
        ["iPhone12,8"] = new("iPhone SE (2nd generation)", "A13 Bionic", "6", "2.65 GHz", "Apple A13 GPU (4-core)", "3 GB", "750x1334"),
        ["iPhone13,1"] = new("iPhone 12 mini", "A14 Bionic", "6", "3.0 GHz", "Apple A14 GPU (4-core)", "4 GB", "1080x2340"),
        ["iPhone13,2"] = new("iPhone 12", "A14 Bionic", "6", "3.0 GHz", "Apple A14 GPU (4-core)", "4 GB", "1170x2532"),
        ["iPhone13,3"] = new("iPhone 12 Pro", "A14 Bionic", "6", "3.0 GHz", "Apple A14 GPU (4-core)", "6 GB", "1170x2532"),
        ["iPhone13,4"] = new("iPhone 12 Pro Max", "A14 Bionic", "6", "3.0 GHz", "Apple A14 GPU (4-core)", "6 GB", "1284x2778"),
        ["iPhone14,2"] = new("iPhone 13 Pro", "A15 Bionic", "6", "3.23 GHz", "Apple A15 GPU (5-core)", "6 GB", "1170x2532"),
        ["iPhone14,3"] = new("iPhone 13 Pro Max", "A15 Bionic", "6", "3.23 GHz", "Apple A15 GPU (5-core)", "6 GB", "1284x2778"),
        ["iPhone14,4"] = new("iPhone 13 mini", "A15 Bionic", "6", "3.23 GHz", "Apple A15 GPU (4-core)", "4 GB", "1080x2340"),
        ["iPhone14,5"] = new("iPhone 13", "A15 Bionic", "6", "3.23 GHz", "Apple A15 GPU (4-core)", "4 GB", "1170x2532"),
        ["iPhone14,6"] = new("iPhone SE (3rd generation)", "A15 Bionic", "6", "3.23 GHz", "Apple A15 GPU (4-core)", "4 GB", "750x1334"),
        ["iPhone14,7"] = new("iPhone 14", "A15 Bionic", "6", "3.23 GHz", "Apple A15 GPU (5-core)", "6 GB", "1170x2532"),
        ["iPhone14,8"] = new("iPhone 14 Plus", "A15 Bionic", "6", "3.23 GHz", "Apple A15 GPU (5-core)", "6 GB", "1284x2778"),
        ["iPhone15,2"] = new("iPhone 14 Pro", "A16 Bionic", "6", "3.46 GHz", "Apple A16 GPU (5-core)", "6 GB", "1179x2556"),
        ["iPhone15,3"] = new("iPhone 14 Pro Max", "A16 Bionic", "6", "3.46 GHz", "Apple A16 GPU (5-core)", "6 GB", "1290x2796"),
        ["iPhone15,4"] = new("iPhone 15", "A16 Bionic", "6", "3.46 GHz", "Apple A16 GPU (5-core)", "6 GB", "1179x2556"),
        ["iPhone15,5"] = new("iPhone 15 Plus", "A16 Bionic", "6", "3.46 GHz", "Apple A16 GPU (5-core)", "6 GB", "1290x2796"),
        ["iPhone16,1"] = new("iPhone 15 Pro", "A17 Pro", "6", "3.78 GHz", "Apple A17 Pro GPU (6-core)", "8 GB", "1179x2556"),
        ["iPhone16,2"] = new("iPhone 15 Pro Max", "A17 Pro", "6", "3.78 GHz", "Apple A17 Pro GPU (6-core)", "8 GB", "1290x2796"),
        ["iPhone17,1"] = new("iPhone 16 Pro", "A18 Pro", "6", "4.05 GHz", "Apple A18 Pro GPU (6-core)", "8 GB", "1206x2622"),
        ["iPhone17,2"] = new("iPhone 16 Pro Max", "A18 Pro", "6", "4.05 GHz", "Apple A18 Pro GPU (6-core)", "8 GB", "1320x2868"),
        ["iPhone17,3"] = new("iPhone 16", "A18", "6", "4.04 GHz", "Apple A18 GPU (5-core)", "8 GB", "1179x2556"),
        ["iPhone17,4"] = new("iPhone 16 Plus", "A18", "6", "4.04 GHz", "Apple A18 GPU (5-core)", "8 GB", "1290x2796"),
    };

    /// <summary>Finds the hardware of a product type, or <c>null</c> when it is not known.</summary>
    public static DeviceSpec? Find(string productType)
        => !string.IsNullOrWhiteSpace(productType) && Devices.TryGetValue(productType.Trim(), out var spec) ? spec : null;
}
