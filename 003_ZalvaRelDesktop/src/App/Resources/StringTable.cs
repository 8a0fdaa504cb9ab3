/*
 * Gives each fixed text of the desktop client a static method that returns a literal, with no
 * state, lookup or formatting. The texts fall into groups: separators, unit suffixes, chart and
 * series titles, dotted metric keys, PascalCase member-like names, messages about the text
 * resource file and fragments of a configuration text. The protected constructor blocks creation
 * from outside while letting AppResources.StringTable derive from it, so both class names reach
 * the same static members.
 */
namespace App.Resources
{
    /// <summary>
    /// Fixed texts of the desktop client that are not catalog ids. Each member returns its text.
    /// </summary>
    internal class StringTable
    {
        /// <summary>
        /// Protected rather than private, because the derived AppResources.StringTable needs an
        /// accessible base constructor; instances hold no data.
        /// </summary>
        protected StringTable()
        {
        }

        /// <summary>
        /// A slash with one space on each side; the comma separators are ResourceString312 and
        /// ResourceString320.
        /// </summary>
        public static string ResourceString14() => " / ";

        /// <summary>
        /// A device-side directory and a jar file name, returned separately; nothing here joins
        /// them into one path.
        /// </summary>
        public static string ResourceString32() => "/data/local/tmp";

        public static string ResourceString33() => "zalvarel-console.jar";

        /// <summary>
        /// Unit suffixes: percent, bytes per second, hertz, cycles, milliseconds and a bare
        /// per-second suffix. None carries a leading space; ResourceString213 is a single space.
        /// </summary>
        public static string ResourceString207() => "%";

        public static string ResourceString208() => "B/s";

        public static string ResourceString209() => "Hz";

        public static string ResourceString210() => "cycles";

        public static string ResourceString211() => "ms";

        public static string ResourceString212() => "/s";

        public static string ResourceString213() => " ";

        /// <summary>
        /// Both prefixes end in a dot, and gpu.perf. begins with gpu., the same text that
        /// ResourceString428 and ResourceString596 return.
        /// </summary>
        public static string ResourceString214() => "perf.";

        public static string ResourceString215() => "gpu.perf.";

        /// <summary>
        /// Chart group titles, returned as fixed English text.
        /// </summary>
        public static string ResourceString231() => "FPS";

        public static string ResourceString232() => "CPU usage";

        public static string ResourceString233() => "Jank";

        public static string ResourceString234() => "CPU cores";

        public static string ResourceString235() => "Memory usage";

        public static string ResourceString236() => "Disk I/O";

        public static string ResourceString237() => "GPU usage";

        public static string ResourceString238() => "GPU frequency";

        public static string ResourceString239() => "Memory details";

        public static string ResourceString240() => "Temperature";

        public static string ResourceString241() => "Network";

        public static string ResourceString242() => "CPU frequency";

        public static string ResourceString243() => "Battery & thermal";

        public static string ResourceString259() => "package";

        /// <summary>
        /// PascalCase names such as SelectionStartSeconds read as member names rather than display
        /// text. A string compared against a member name stops matching when either side is
        /// renamed.
        /// </summary>
        public static string ResourceString274() => "SelectionStartSeconds";

        public static string ResourceString275() => "SelectionEndSeconds";

        public static string ResourceString276() => "VisibleStartSeconds";

        public static string ResourceString277() => "VisibleEndSeconds";

        public static string ResourceString278() => "IsSelectionInProgress";

        /// <summary>
        /// Returns "GPU", the same text as ResourceString432. They are separate methods, so editing
        /// one leaves the other unchanged.
        /// </summary>
        public static string ResourceString280() => "GPU";

        public static string ResourceString281() => "GPU counters";

        public static string ResourceString282() => "GPU overview";

        public static string ResourceString283() => "GPU load";

        public static string ResourceString284() => "ALU utilization";

        public static string ResourceString285() => "Texture utilization";

        /// <summary>
        /// camelCase names followed by two lower-case words; casing matters wherever these are
        /// compared ordinally.
        /// </summary>
        public static string ResourceString289() => "handshakeGate";

        public static string ResourceString290() => "reportStartupProgress";

        public static string ResourceString291() => "ios";

        public static string ResourceString292() => "sample";

        public static string ResourceString303() => "gpu_";

        /// <summary>
        /// Dotted ios.gpu keys; ResourceString303 is a gpu_ prefix that ends in an underscore
        /// rather than a dot.
        /// </summary>
        public static string ResourceString304() => "ios.gpu.requested";

        public static string ResourceString305() => "ios.gpu.stream";

        public static string ResourceString306() => "ios.gpu.dtx.unavailable";

        public static string ResourceString312() => ", ";

        /// <summary>
        /// A lone line feed on every platform, not Environment.NewLine.
        /// </summary>
        public static string ResourceString313() => "\n";

        /// <summary>
        /// Messages about the text resource file, interleaved with a comma and the column names
        /// ResourceId and Text. The message of ResourceString324 names those same two columns.
        /// </summary>
        public static string ResourceString319() => "The text resource file was not found.";

        public static string ResourceString320() => ",";

        public static string ResourceString321() => "The text resource file is empty.";

        public static string ResourceString322() => "ResourceId";

        public static string ResourceString323() => "Text";

        public static string ResourceString324() => "The text resource file has no ResourceId and Text columns.";

        public static string ResourceString325() => "The text resource file has an invalid resource id.";

        public static string ResourceString326() => "The text resource file has a duplicated resource id.";

        /// <summary>
        /// A culture name in language-region form.
        /// </summary>
        public static string ResourceString337() => "en-US";

        public static string ResourceString339() => "subscription";

        public static string ResourceString340() => "trial";

        public static string ResourceString341() => "metered";

        public static string ResourceString343() => "url";

        public static string ResourceString344() => "zalvarel";

        public static string ResourceString345() => "perfdog";

        /// <summary>
        /// Fragments of a TOML text, joined in order as 346 + name + 347 + url + 348 + name + 349 +
        /// key + 350. They give a [mcp_servers.name] table with url = "url", a blank line, then
        /// [mcp_servers.name.http_headers] with X-API-Key = "key".
        /// </summary>
        public static string ResourceString346() => "[mcp_servers.";

        public static string ResourceString347() => "]\nurl = \"";

        public static string ResourceString348() => "\"\n\n[mcp_servers.";

        public static string ResourceString349() => ".http_headers]\nX-API-Key = \"";

        public static string ResourceString350() => "\"";

        public static string ResourceString375() => "session";

        public static string ResourceString377() => "";

        /// <summary>
        /// More PascalCase member-like names, from axis bounds through hover and selection state to
        /// overlay alignment and margins.
        /// </summary>
        public static string ResourceString382() => "MinimumY";

        public static string ResourceString383() => "MaximumY";

        public static string ResourceString384() => "HoverSeconds";

        public static string ResourceString385() => "VisibleRangeText";

        public static string ResourceString386() => "VisibleDurationSeconds";

        public static string ResourceString387() => "RecordingMarkers";

        public static string ResourceString388() => "IsVisible";

        public static string ResourceString389() => "Points";

        public static string ResourceString393() => "DisplayTitle";

        public static string ResourceString394() => "SeriesCountLabel";

        public static string ResourceString395() => "HoverRows";

        public static string ResourceString396() => "SelectedFrameRows";

        public static string ResourceString397() => "SelectionSummaries";

        public static string ResourceString398() => "SelectionText";

        public static string ResourceString399() => "HoverText";

        public static string ResourceString400() => "IsHoverOverlayVisible";

        public static string ResourceString401() => "IsPointerOver";

        public static string ResourceString402() => "IsSelectionSummaryVisible";

        public static string ResourceString403() => "HasSingleFrameSelection";

        public static string ResourceString404() => "SelectionOverlayHorizontalAlignment";

        public static string ResourceString405() => "SelectionOverlayMargin";

        public static string ResourceString406() => "HoverOverlayHorizontalAlignment";

        public static string ResourceString407() => "HoverOverlayMargin";

        public static string ResourceString408() => "HasSelection";

        /// <summary>
        /// Series titles, then memory labels, GPU counter titles and the lower-case unit words
        /// bytes and count.
        /// </summary>
        public static string ResourceString409() => "Frame time";

        public static string ResourceString410() => "Battery temperature";

        public static string ResourceString411() => "Wakeups";

        public static string ResourceString412() => "Context switches";

        public static string ResourceString413() => "Thermal status";

        public static string ResourceString414() => "USS";

        public static string ResourceString415() => "Virtual";

        public static string ResourceString416() => "PSS";

        public static string ResourceString417() => "RSS";

        public static string ResourceString418() => "Swap";

        public static string ResourceString419() => "Native";

        public static string ResourceString420() => "Vertex utilization";

        public static string ResourceString421() => "Shader cycles";

        public static string ResourceString422() => "Memory bandwidth";

        public static string ResourceString423() => "Fragment utilization";

        public static string ResourceString424() => "Cache hit rate";

        public static string ResourceString425() => "Other counters";

        public static string ResourceString426() => "bytes";

        public static string ResourceString427() => "count";

        /// <summary>
        /// Returns gpu., identical to ResourceString596; the two are kept as separate methods.
        /// </summary>
        public static string ResourceString428() => "gpu.";

        /// <summary>
        /// Short upper-case labels; ResourceString432 repeats the text of ResourceString280.
        /// </summary>
        public static string ResourceString429() => "POWER";

        public static string ResourceString430() => "L2";

        public static string ResourceString431() => "ALU";

        public static string ResourceString432() => "GPU";

        public static string ResourceString433() => "IO";

        public static string ResourceString434() => "IsVisibleTimeRangeManual";

        public static string ResourceString435() => "TimeAxisStartSeconds";

        public static string ResourceString436() => "TimeAxisEndSeconds";

        public static string ResourceString437() => "TimeAxisDurationSeconds";

        public static string ResourceString438() => "HasTimelineData";

        public static string ResourceString439() => "TimelineEndSeconds";

        public static string ResourceString440() => "MaximumTimeSeconds";

        /// <summary>
        /// Size units B, BYTE, BYTES, KB, MB, GB and TB, all upper case, so under an ordinal
        /// comparison they match only upper-case text.
        /// </summary>
        public static string ResourceString460() => "B";

        public static string ResourceString461() => "BYTE";

        public static string ResourceString462() => "BYTES";

        public static string ResourceString463() => "KB";

        public static string ResourceString464() => "MB";

        public static string ResourceString465() => "GB";

        public static string ResourceString466() => "TB";

        public static string ResourceString472() => "timeline";

        /// <summary>
        /// Dotted lower-case metric keys of area, measure and statistic, such as fps.avg or
        /// memory.pss.max. They are not sorted by area: memory.virtual.max sits between the fps
        /// keys.
        /// </summary>
        public static string ResourceString473() => "fps.avg";

        public static string ResourceString474() => "memory.virtual.max";

        public static string ResourceString475() => "fps.ge25";

        public static string ResourceString476() => "fps.ge18";

        public static string ResourceString477() => "fps.le10";

        public static string ResourceString478() => "gpu.frequency.max";

        public static string ResourceString479() => "network.receive.total";

        public static string ResourceString480() => "cpu.app.avg";

        public static string ResourceString481() => "cpu.total.avg";

        public static string ResourceString482() => "cpu.core.peak";

        public static string ResourceString483() => "cpu.core.below90";

        public static string ResourceString484() => "cpu.temperature.avg";

        public static string ResourceString485() => "gpu.usage.avg";

        public static string ResourceString486() => "gpu.usage.max";

        public static string ResourceString487() => "gpu.frequency.avg";

        public static string ResourceString488() => "memory.pss.avg";

        public static string ResourceString489() => "memory.uss.avg";

        public static string ResourceString490() => "memory.pss.max";

        public static string ResourceString491() => "memory.uss.max";

        public static string ResourceString492() => "memory.swap.avg";

        public static string ResourceString493() => "network.send.per10min";

        public static string ResourceString494() => "network.receive.per10min";

        public static string ResourceString495() => "network.send.total";

        public static string ResourceString594() => "selectedChartKeys";

        /// <summary>
        /// A format tag ending in v1; ResourceString703 is a separate tag ending in v2, and a
        /// stored tag compared with either stops matching if its text changes.
        /// </summary>
        public static string ResourceString595() => "zalvarel-session-xlsx-v1";

        public static string ResourceString596() => "gpu.";

        public static string ResourceString627() => "resolver";

        /// <summary>
        /// Names for the current culture and the available languages, in the same PascalCase style
        /// as the other member-like names.
        /// </summary>
        public static string ResourceString666() => "CurrentCulture";

        public static string ResourceString667() => "CurrentCultureName";

        public static string ResourceString668() => "AvailableLanguages";

        public static string ResourceString670() => "ZalvaRel Desktop MCP";

        public static string ResourceString703() => "zalvarel-session-v2";
    }
}

namespace AppResources
{
    /// <summary>
    /// The same text table under the name some files use.
    /// </summary>
    internal sealed class StringTable : global::App.Resources.StringTable
    {
    }
}
