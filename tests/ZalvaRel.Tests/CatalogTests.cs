using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.VisualBasic.FileIO;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Tests;

/// <summary>
/// Every test here reads the real catalog files under the repository's localization folder, so it
/// needs the source tree and not just the build output.
/// </summary>
public class CatalogTests
{
    // Part folders whose compiled files must find every id they use in the catalogs; files listed as
    // <Compile Remove> in the part's csproj are skipped.
    private static readonly string[] CompiledParts =
    [
        "006_ZalvaRelContracts",
        "004_ZalvaRelApplication",
        "001_ZalvaRelInfrastructure",
        "002_zalvarelwinautomation",
        "007_tools",
        "003_ZalvaRelDesktop",
        "005_ZalvaRelIosDeviceService",
    ];

    /// <summary>
    /// Group 1 captures the literal id. The optional u accepts a uint suffix on
    /// ClientInvariantResourceRuntime.Get. An id passed through a variable is not matched here and
    /// is left to IdShapedLiterals.
    /// </summary>
    private static readonly Regex[] InvariantUses =
    [
        new(@"ClientInvariantResourceRuntime\.Get\(\s*(\d+)u?\s*\)"),
        new(@"ResourceLookup\.GetString\(\s*(\d+)\s*\)"),
        new(@"InvariantResources\.Get\(\s*(\d+)\s*\)"),
    ];

    /// <summary>
    /// The Get, Format and method-call patterns stop after the id because more arguments may follow
    /// it.
    /// </summary>
    private static readonly Regex[] LocalizedUses =
    [
        new(@"ClientTextResourceRuntime\.GetSourceText\(\s*(\d+)\s*\)"),
        new(@"Localizer\.Service\.(?:Get|Format|GetSourceText)\(\s*(\d+)"),
        new(@"Localizer\.Service\[\s*(\d+)\s*\]"),
        new(@"(?:GetLocalizedText|FormatLocalizedText)\(\s*(\d+)"),
    ];

    // Ids that reach a lookup through a constant, a record or a helper (SettingsWindow's keys, MessageIds, InfoRow,
    // ReadCounter) rather than as the argument of a lookup: every literal of an id's shape (9 or 10 digits) needs a row
    // in a catalog. Not ids: negative literals (record hash multipliers, device status codes) and numbers beyond int.
    private static readonly Regex IdShapedLiterals = new(@"(?<![\w.-])\d{9,10}(?![\w.])");

    // ResourceIds declares a constant for every localized id and nothing reads it; the ids in use are found where used.
    private static readonly string UnreadIdList = Path.Combine("003_ZalvaRelDesktop", "src", "ZalvaRel.Desktop", "ResourceIds.Generated.cs");

    [Fact]
    public void EveryIdUsedByCompiledFilesHasARow()
    {
        var root = RepositoryRoot();
        var invariant = ReadIds(Path.Combine(root, "localization", "protected-string-catalog.csv"));
        var localized = ReadIds(Path.Combine(root, "localization", "ui-text-catalog.csv"));
        var missing = new List<string>();
        foreach (var file in CompiledParts.SelectMany(part => CompiledFiles(Path.Combine(root, part))))
        {
            var text = File.ReadAllText(file);
            missing.AddRange(Uses(text, InvariantUses).Where(id => !invariant.Contains(id))
                .Select(id => $"invariant {id} in {Path.GetRelativePath(root, file)}"));
            missing.AddRange(Uses(text, LocalizedUses).Where(id => !localized.Contains(id))
                .Select(id => $"localized {id} in {Path.GetRelativePath(root, file)}"));
            // The generated id list is matched as an empty string, so its constants are never
            // checked. Literals are parsed as long because ten digits can pass int.MaxValue, and
            // those are dropped before the cast so it cannot overflow. An id is accepted if either
            // catalog has it.
            missing.AddRange(IdShapedLiterals.Matches(Path.GetRelativePath(root, file) == UnreadIdList ? string.Empty : text)
                .Select(match => long.Parse(match.Value))
                .Where(id => id <= int.MaxValue && !invariant.Contains((int)id) && !localized.Contains((int)id))
                .Select(id => $"id {id} in {Path.GetRelativePath(root, file)}"));
        }

        // Distinct reports an id used several times in one file only once.
        Assert.Empty(missing.Distinct());
    }

    [Fact]
    public void CatalogsLoadFromTheFolderBesideTheExecutable()
    {
        // As the programs start: the files under AppContext.BaseDirectory/localization.
        ClientInvariantResourceRuntime.Initialize(ClientResourceCatalogLocator.ResolveInvariantCatalogPath(AppContext.BaseDirectory));
        ClientTextResourceRuntime.Initialize(ClientResourceCatalogLocator.ResolveLocalizedCatalogPath(AppContext.BaseDirectory));

        Assert.Equal("en-US", ClientInvariantResourceRuntime.Get(1488997976));
        Assert.Equal("Missing required option {0}.", ClientTextResourceRuntime.GetSourceText(242094251));
        Assert.Contains("session start", ClientTextResourceRuntime.GetSourceText(341554887));
    }

    private static IEnumerable<int> Uses(string text, Regex[] patterns) =>
        patterns.SelectMany(pattern => pattern.Matches(text)).Select(match => int.Parse(match.Groups[1].Value));

    private static IEnumerable<string> CompiledFiles(string partDirectory)
    {
        // Single throws unless the part folder holds exactly one csproj.
        var project = Directory.GetFiles(partDirectory, "*.csproj").Single();
        // Backslashes become slashes and paths are made absolute, so they compare equal to
        // enumerated files on any OS.
        var removed = XDocument.Load(project).Descendants("Compile")
            .Select(item => (string?)item.Attribute("Remove"))
            .OfType<string>()
            .Select(path => Path.GetFullPath(Path.Combine(partDirectory, path.Replace('\\', '/'))))
            .ToHashSet();
        // Files from outside the folder that the part compiles in (the stand-in iPhone in the iOS helper).
        var included = XDocument.Load(project).Descendants("Compile")
            .Select(item => (string?)item.Attribute("Include"))
            .OfType<string>()
            .Select(path => Path.GetFullPath(Path.Combine(partDirectory, path.Replace('\\', '/'))))
            .SelectMany(path => path.Contains("**")
                ? Directory.EnumerateFiles(path[..path.IndexOf("**")], Path.GetFileName(path), System.IO.SearchOption.AllDirectories)
                : [path]);
        // Files under bin and obj are build output and are not scanned.
        return Directory.EnumerateFiles(partDirectory, "*.cs", System.IO.SearchOption.AllDirectories)
            .Where(file => !removed.Contains(Path.GetFullPath(file)))
            .Where(file => !Path.GetRelativePath(partDirectory, file).Split('/', '\\').Any(part => part is "bin" or "obj"))
            .Concat(included);
    }

    // Ids of a catalog file, read the way the programs read it (unique ids are checked by the loaders).
    private static HashSet<int> ReadIds(string path)
    {
        using var parser = new TextFieldParser(path) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
        parser.SetDelimiters(",");
        // Skips the header row.
        parser.ReadFields();
        var ids = new HashSet<int>();
        while (!parser.EndOfData)
        {
            // The id is the first field; a non-numeric id throws and fails the test.
            ids.Add(int.Parse(parser.ReadFields()![0]));
        }

        return ids;
    }

    private static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the folder holding ZalvaRel.sln. With no such
        // folder, directory becomes null and this throws.
        while (!File.Exists(Path.Combine(directory!.FullName, "ZalvaRel.sln")))
        {
            directory = directory.Parent;
        }

        return directory.FullName;
    }
}
