using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.VisualBasic.FileIO;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Tests;

public class CatalogTests
{
    // Part folders whose compiled files must find every id they use in the catalogs.
    // A part's issue adds its folder here when its files come into the build; files still
    // listed as <Compile Remove> in the part's csproj are skipped.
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

    private static readonly Regex[] InvariantUses =
    [
        new(@"ClientInvariantResourceRuntime\.Get\(\s*(\d+)u?\s*\)"),
        new(@"ResourceLookup\.GetString\(\s*(\d+)\s*\)"),
        new(@"InvariantResources\.Get\(\s*(\d+)\s*\)"),
    ];

    private static readonly Regex[] LocalizedUses =
    [
        new(@"ClientTextResourceRuntime\.GetSourceText\(\s*(\d+)\s*\)"),
        new(@"Localizer\.Service\.(?:Get|Format|GetSourceText)\(\s*(\d+)"),
        new(@"Localizer\.Service\[\s*(\d+)\s*\]"),
        new(@"(?:GetLocalizedText|FormatLocalizedText)\(\s*(\d+)"),
    ];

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
        }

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
        var project = Directory.GetFiles(partDirectory, "*.csproj").Single();
        var removed = XDocument.Load(project).Descendants("Compile")
            .Select(item => (string?)item.Attribute("Remove"))
            .OfType<string>()
            .Select(path => Path.GetFullPath(Path.Combine(partDirectory, path.Replace('\\', '/'))))
            .ToHashSet();
        return Directory.EnumerateFiles(partDirectory, "*.cs", System.IO.SearchOption.AllDirectories)
            .Where(file => !removed.Contains(Path.GetFullPath(file)))
            .Where(file => !Path.GetRelativePath(partDirectory, file).Split('/', '\\').Any(part => part is "bin" or "obj"));
    }

    // Ids of a catalog file, read the way the programs read it (unique ids are checked by the loaders).
    private static HashSet<int> ReadIds(string path)
    {
        using var parser = new TextFieldParser(path) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
        parser.SetDelimiters(",");
        parser.ReadFields();
        var ids = new HashSet<int>();
        while (!parser.EndOfData)
        {
            ids.Add(int.Parse(parser.ReadFields()![0]));
        }

        return ids;
    }

    private static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "ZalvaRel.sln")))
        {
            directory = directory.Parent;
        }

        return directory.FullName;
    }
}
