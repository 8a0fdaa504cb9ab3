/*
 * Checks LocalizationService against a two-row CSV catalog. The first instance is expected to
 * start in zh-CN and to return Stop where the zh-CN cell is empty. A culture chosen with
 * SetCulture is saved to the settings path and read back by a new instance, and unknown ids and
 * texts return empty text or the input. The finally block restores the process cultures the
 * service changes.
 */
using System.Globalization;
using ZalvaRel.Desktop;

namespace ZalvaRel.Tests;

public class LocalizationTests
{
    [Fact]
    public void TheServiceSwitchesCultureRemembersItAndFallsBack()
    {
        var directory = Directory.CreateTempSubdirectory("zalvarel-loc-").FullName;
        var catalog = Path.Combine(directory, "ui-text-catalog.csv");
        var settings = Path.Combine(directory, "settings", "culture.txt");
        File.WriteAllText(catalog,
            "ResourceId,Text,en-US,zh-CN,Domain,Kind\n" +
            "100000001,Start,Start,开始,desktop,button\n" +
            "100000002,Stop,Stop,,desktop,button\n");
        var culture = CultureInfo.CurrentCulture;
        try
        {
            var service = new LocalizationService(catalog, settings);
            Assert.Equal(("zh-CN", "开始", "Stop"), (service.CurrentCultureName, service.Get(100000001), service.Get(100000002)));

            // "en" resolves to en-US and is written to the settings file, which the second
            // instance reads.
            service.SetCulture("en");
            Assert.Equal(("en-US", "Start"), (service.CurrentCultureName, service[100000001]));
            Assert.Equal("en-US", new LocalizationService(catalog, settings).CurrentCultureName);

            Assert.Equal("", service.Get(123));
            // The reverse lookup finds a resource id from its Text and its Domain column.
            Assert.Equal(100000002, service.TryGetResourceId("Stop", "desktop"));
            Assert.Equal("Unknown text", service.Resolve("Unknown text"));
        }
        finally
        {
            // Both the current and the default thread cultures are reset, so later tests do not
            // run under the culture this test chose.
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
            Directory.Delete(directory, recursive: true);
        }
    }
}
