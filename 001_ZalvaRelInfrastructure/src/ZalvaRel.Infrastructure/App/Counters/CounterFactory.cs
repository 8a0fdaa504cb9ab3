/*
 * Builds metric definitions for named counters, either from a fixed table of known counters or by
 * deriving a category, display name and unit from the counter's own text. GetCounterNames lists
 * the counter names a caller can choose from: the known table's keys plus uppercase tokens scanned
 * out of an executable file's bytes, cached per path. GetDefinition then turns one chosen name and
 * its raw counter list into a MetricDefinition. Known names reuse their table entry with only the
 * raw-counter text replaced. Other names go through ClassifyCounter, FriendlyCounterName and
 * ClassifyUnit, each an ordered chain of ordinal substring tests where the first hit wins.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using App.Sampling;
using PageText;
using ZalvaRel.Contracts.Resources;

namespace App.Counters;

internal static partial class CounterFactory
{
    /// <summary>
    /// Returns an ordinally sorted, duplicate-free array of counter names. A file is scanned at
    /// most once per cache entry, and the same array instance then goes to every later caller for
    /// that path.
    /// </summary>
    public static IReadOnlyList<string> GetCounterNames(string executablePath)
    {
        // A blank or missing path skips the scan and the cache, so nothing is stored for it and a
        // later call with a file that now exists still scans it.
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            // The known keys are sorted here on every call rather than cached, so this branch
            // returns a fresh array each time.
            return KnownRawCounters.Keys.Order(StringComparer.Ordinal).ToArray();
        }

        // ConcurrentDictionary.GetOrAdd may run this factory more than once when threads race on a
        // new path, but only one result is stored and returned. Entries are never removed, so
        // changes to the file after its first scan are not seen.
        return RawCounterCache.GetOrAdd(executablePath, path =>
        {
            // Seeding with the known keys makes the result a superset of the table, so every known
            // counter is listed even if the file does not contain its name.
            var candidates = new HashSet<string>(KnownRawCounters.Keys, StringComparer.Ordinal);
            // The whole file is read into memory and read as ASCII. Bytes above 127 become '?',
            // which the pattern cannot match, so only runs of plain ASCII uppercase letters,
            // digits and underscores can yield candidates.
            var content = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path));
            // Matches do not overlap and are greedy, so a long run is taken whole: in "xxABCDE_1
            // AB" only "ABCDE_1" is found. "AB" is too short to match.
            foreach (Match match in RawCounterPattern().Matches(content))
            {
                var value = match.Value;
                // A match is dropped if it is in the exact-match ignore set or starts with any of
                // five prefixes. Four prefix tests are ordinal and case-sensitive; the one using
                // OrdinalIgnoreCase also drops matches whose prefix differs only in letter case.
                if (!RawCounterStringsToIgnore.Contains(value) && !value.StartsWith(ClientInvariantResourceRuntime.Get(1325598668), StringComparison.Ordinal) && !value.StartsWith(ClientInvariantResourceRuntime.Get(1331382565), StringComparison.OrdinalIgnoreCase) && !value.StartsWith(ClientInvariantResourceRuntime.Get(1544055051), StringComparison.Ordinal) && !value.StartsWith(ClientInvariantResourceRuntime.Get(1363324216), StringComparison.Ordinal) && !value.StartsWith(ClientInvariantResourceRuntime.Get(1585762444), StringComparison.Ordinal))
                {
                    // The ordinal HashSet keeps one copy of a name that occurs many times in the
                    // file or that is already a known key.
                    candidates.Add(value);
                }
            }

            // Ordinal order sorts by character code, so digits come before letters and underscore
            // comes after them: "AB1CD" sorts before "AB_C1".
            return candidates.Order(StringComparer.Ordinal).ToArray();
        });
    }

    /// <summary>
    /// A counter name found in the known table keeps all of that entry's fields except RawCounter.
    /// Any other name gets fields derived from its text. In both cases the raw counter text comes
    /// from the list passed in, not from the table.
    /// </summary>
    public static MetricDefinition GetDefinition(string counter, IReadOnlyList<string> rawCounters)
    {
        if (KnownRawCounters.TryGetValue(counter, out var known))
        {
            // The with expression returns a copy, so the shared table entry is left unchanged for
            // later calls.
            var knownDefinition = known with { RawCounter = JoinRawCounters(rawCounters) };
            return knownDefinition;
        }

        // Arguments are positional: category, display name, the counter itself, unit, joined raw
        // counters, and a delegate that returns null for any pair of arguments, the same delegate
        // Known uses for table entries.
        return new MetricDefinition(
            ClassifyCounter(counter),
            FriendlyCounterName(counter),
            counter,
            ClassifyUnit(counter),
            JoinRawCounters(rawCounters),
            (_, _) => null);
    }

    /// <summary>
    /// An empty list gives a fixed resource string, one item is returned as is, and more are joined
    /// with a separator string. For example, ["A","B","C"] becomes "A", separator, "B", separator,
    /// "C".
    /// </summary>
    private static string JoinRawCounters(IReadOnlyList<string> rawCounters)
    {
        return rawCounters.Count switch
        {
            0 => ClientInvariantResourceRuntime.Get(1480057561),
            1 => rawCounters[0],
            _ => string.Join(ClientInvariantResourceRuntime.Get(1515828372), rawCounters),
        };
    }

    /// <summary>
    /// Picks a category text by testing the name against fixed substrings in this order and
    /// returning on the first hit. A name that would match several tests gets the earliest one, so
    /// reordering these lines changes results. All tests are case-sensitive ordinal tests, and a
    /// name matching none gets the final default.
    /// </summary>
    private static string ClassifyCounter(string counter)
    {
        if (counter.Contains(ClientInvariantResourceRuntime.Get(1404991784), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(141671981);
        if (counter.Contains(ClientInvariantResourceRuntime.Get(1608379869), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(137837107);
        // Any one of the three substrings is enough for this category.
        if (counter.Contains(ClientInvariantResourceRuntime.Get(1378357600), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1504112874), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1509815823), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(275137307);
        if (counter.Contains(ClientInvariantResourceRuntime.Get(1478155796), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(256353622);
        // Any one of these eight substrings selects this category. Two of them, 1545330302 and
        // 1378357013, are also tested in ClassifyUnit.
        if (counter.Contains(ClientInvariantResourceRuntime.Get(1602441033), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1545330302), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1534434504), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1329336828), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1378357013), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1465403996), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1658383018), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1492440000), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(319799811);
        // The last test here is a prefix check, so that string counts only at the start of the
        // name, while the other seven count anywhere.
        if (counter.Contains(ClientInvariantResourceRuntime.Get(1352403361), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1560380155), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1484864720), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1641264543), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1373104359), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1313965194), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1393468613), StringComparison.Ordinal) || counter.StartsWith(ClientInvariantResourceRuntime.Get(1469981004), StringComparison.Ordinal)) return ClientTextResourceRuntime.GetSourceText(236494821);
        return ClientTextResourceRuntime.GetSourceText(425548377);
    }

    /// <summary>
    /// Picks a unit string through an ordered chain of ordinal tests where the first hit returns.
    /// Several tested strings are also keys in the known table with the same unit there, so an
    /// unknown name that contains such a key gets that key's unit. Names that match nothing get the
    /// final default.
    /// </summary>
    private static string ClassifyUnit(string counter)
    {
        // Two prefix tests, one substring test and one exact-equality test share one result. The
        // exact string is also a known key, so GetDefinition only reaches it here if the table
        // lookup misses.
        if (counter.StartsWith(ClientInvariantResourceRuntime.Get(1460907602), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1408338156), StringComparison.Ordinal) || counter.StartsWith(ClientInvariantResourceRuntime.Get(1618470095), StringComparison.Ordinal) || counter == ClientInvariantResourceRuntime.Get(1524648424))
        {
            return ClientInvariantResourceRuntime.Get(1570828565);
        }

        // This substring is a known key whose table unit is the same string returned here.
        if (counter.Contains(ClientInvariantResourceRuntime.Get(1317119516), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1671259259);
        }

        if (counter.Contains(ClientInvariantResourceRuntime.Get(1479323964), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1684479381);
        }

        if (counter.Contains(ClientInvariantResourceRuntime.Get(1615070834), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1655965356);
        }

        if (counter.Contains(ClientInvariantResourceRuntime.Get(1547074840), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1388826074);
        }

        if (counter.Contains(ClientInvariantResourceRuntime.Get(1325181248), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1553925079);
        }

        if (counter.Contains(ClientInvariantResourceRuntime.Get(1698028410), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1359844300);
        }

        // The suffix test runs before the separate 1378357013 and 1545330302 tests further down,
        // so a name that ends with the suffix never reaches them. Such a name containing
        // 1545330302 gets 1394306593 here, not the 1317551853 it would get below.
        if (counter.EndsWith(ClientInvariantResourceRuntime.Get(1493559371), StringComparison.Ordinal))
        {
            // Without 1545330302, a name with the suffix gets 1310026319, the unit many known
            // entries also use.
            if (!counter.Contains(ClientInvariantResourceRuntime.Get(1545330302), StringComparison.Ordinal))
            {
                return ClientInvariantResourceRuntime.Get(1310026319);
            }

            return ClientInvariantResourceRuntime.Get(1394306593);
        }

        // Reached only by names that lack the suffix and all earlier substrings. It gives the same
        // unit as the suffix-plus-1545330302 case above.
        if (counter.Contains(ClientInvariantResourceRuntime.Get(1378357013), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1394306593);
        }

        // Only names without the suffix arrive here, because the suffix branch always returns.
        if (counter.Contains(ClientInvariantResourceRuntime.Get(1545330302), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1317551853);
        }

        // Either of two substrings yields this unit, which the known table also gives to key
        // 1654804833.
        if (counter.Contains(ClientInvariantResourceRuntime.Get(1453086530), StringComparison.Ordinal) || counter.Contains(ClientInvariantResourceRuntime.Get(1441612167), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1657677326);
        }

        if (counter.Contains(ClientInvariantResourceRuntime.Get(1649013655), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1565466030);
        }

        if (counter.Contains(ClientInvariantResourceRuntime.Get(1512821892), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1389399869);
        }

        if (counter.Contains(ClientInvariantResourceRuntime.Get(1696374440), StringComparison.Ordinal))
        {
            return ClientInvariantResourceRuntime.Get(1360217452);
        }

        // Default unit when no test above matched.
        return ClientInvariantResourceRuntime.Get(1682419483);
    }

    /// <summary>
    /// Builds a display name by splitting on underscores and rewriting each token with
    /// ToDisplayToken. For example, "FOO__BAR_" splits into ["FOO","BAR"], since empty pieces from
    /// doubled or trailing underscores are dropped, and is joined back with StringDecoder.ag().
    /// </summary>
    private static string FriendlyCounterName(string counter)
    {
        var parts = counter.Split('_', StringSplitOptions.RemoveEmptyEntries);
        // Only an empty name or one made only of underscores leaves no parts, and it is returned
        // unchanged.
        if (parts.Length == 0)
        {
            return counter;
        }

        // Every token passed on is non-empty because of RemoveEmptyEntries, which ToDisplayToken
        // relies on when it reads token[0].
        return string.Join(StringDecoder.ag(), parts.Select(ToDisplayToken));
    }

    /// <summary>
    /// Tokens equal to any of the listed StringDecoder values keep their exact text, and a token
    /// equal to StringDecoder.Du() is replaced by a resource string. Anything else is title-cased
    /// with invariant culture: "RATE" becomes "Rate", "mB" becomes "Mb", and a one-character token
    /// such as "x" becomes "X" with an empty tail. An empty token would throw here.
    /// </summary>
    private static string ToDisplayToken(string token) => token switch
    {
        _ when token == StringDecoder.DV() || token == StringDecoder.Dv() || token == StringDecoder.DW() || token == StringDecoder.Dw() || token == StringDecoder.DX() || token == StringDecoder.Dx() || token == StringDecoder.DY() || token == StringDecoder.Dy() => token,
        _ when token == StringDecoder.DZ() || token == StringDecoder.Dz() => token,
        _ when token == StringDecoder.Du() => ClientInvariantResourceRuntime.Get(1570828565),
        _ => char.ToUpperInvariant(token[0]) + token[1..].ToLowerInvariant(),
    };

    /// <summary>
    /// Builds a table entry with the same null-returning delegate that GetDefinition uses for
    /// unknown names. In the table, the counter argument is always the same string as the entry's
    /// key.
    /// </summary>
    private static MetricDefinition Known(string metric, string name, string counter, string unit, string rawCounter) =>
        new(metric, name, counter, unit, rawCounter, (_, _) => null);

    /// <summary>
    /// The source-generated pattern requires an uppercase ASCII letter followed by at least four
    /// uppercase letters, digits or underscores, so a match is at least five characters. Without
    /// IgnoreCase, lowercase text is skipped, and a match can begin inside a word: "abcDEFGH"
    /// yields "DEFGH".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[A-Z][A-Z0-9_]{4,}", RegexOptions.CultureInvariant)]
    private static partial Regex RawCounterPattern();

    /// <summary>
    /// Paths are compared ignoring case, so two spellings of one path that differ only in case
    /// share one cached scan result.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<string>> RawCounterCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Exact ordinal strings left out of scan results. Prefix-based exclusions are checked
    /// separately in GetCounterNames.
    /// </summary>
    private static readonly IReadOnlySet<string> RawCounterStringsToIgnore = new HashSet<string>(StringComparer.Ordinal)
    {
        ClientInvariantResourceRuntime.Get(1638047086),
    };

    /// <summary>
    /// Keys are matched ordinally and case-sensitively by both GetCounterNames and GetDefinition.
    /// Indexer initializers overwrite rather than throw, so a repeated key would silently keep only
    /// its last entry. Several entries share a category, display text or raw-counter value with a
    /// neighbour while keeping distinct keys.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MetricDefinition> KnownRawCounters = new Dictionary<string, MetricDefinition>(StringComparer.Ordinal)
    {
        [ClientInvariantResourceRuntime.Get(1614939462)] = Known(ClientTextResourceRuntime.GetSourceText(256677188), ClientTextResourceRuntime.GetSourceText(158397182), ClientInvariantResourceRuntime.Get(1614939462), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1671108592)),
        [ClientInvariantResourceRuntime.Get(1576078754)] = Known(ClientTextResourceRuntime.GetSourceText(256677188), ClientTextResourceRuntime.GetSourceText(261766095), ClientInvariantResourceRuntime.Get(1576078754), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1671108592)),
        [ClientInvariantResourceRuntime.Get(1566286532)] = Known(ClientTextResourceRuntime.GetSourceText(256677188), ClientTextResourceRuntime.GetSourceText(286633294), ClientInvariantResourceRuntime.Get(1566286532), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1591443386)),
        [ClientInvariantResourceRuntime.Get(1435373406)] = Known(ClientTextResourceRuntime.GetSourceText(256677188), ClientTextResourceRuntime.GetSourceText(468673866), ClientInvariantResourceRuntime.Get(1435373406), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1357890287)),
        [ClientInvariantResourceRuntime.Get(1339798796)] = Known(ClientTextResourceRuntime.GetSourceText(256677188), ClientTextResourceRuntime.GetSourceText(231605269), ClientInvariantResourceRuntime.Get(1339798796), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1357890287)),
        [ClientInvariantResourceRuntime.Get(1394540677)] = Known(ClientTextResourceRuntime.GetSourceText(238782870), ClientTextResourceRuntime.GetSourceText(401533337), ClientInvariantResourceRuntime.Get(1394540677), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1323203582)),
        [ClientInvariantResourceRuntime.Get(1430515862)] = Known(ClientTextResourceRuntime.GetSourceText(238782870), ClientTextResourceRuntime.GetSourceText(131145974), ClientInvariantResourceRuntime.Get(1430515862), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1631195169)),
        [ClientInvariantResourceRuntime.Get(1387804885)] = Known(ClientTextResourceRuntime.GetSourceText(238782870), ClientTextResourceRuntime.GetSourceText(393788171), ClientInvariantResourceRuntime.Get(1387804885), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1681163756)),
        [ClientInvariantResourceRuntime.Get(1492080615)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(487200954), ClientInvariantResourceRuntime.Get(1492080615), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1379784156)),
        [ClientInvariantResourceRuntime.Get(1311370289)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(414481635), ClientInvariantResourceRuntime.Get(1311370289), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1453619589)),
        [ClientInvariantResourceRuntime.Get(1366026009)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(406504207), ClientInvariantResourceRuntime.Get(1366026009), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1465799118)),
        [ClientInvariantResourceRuntime.Get(1674584242)] = Known(ClientTextResourceRuntime.GetSourceText(162407274), ClientTextResourceRuntime.GetSourceText(320828253), ClientInvariantResourceRuntime.Get(1674584242), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1670498501)),
        [ClientInvariantResourceRuntime.Get(1612178500)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(405764706), ClientInvariantResourceRuntime.Get(1612178500), ClientInvariantResourceRuntime.Get(1394306593), ClientInvariantResourceRuntime.Get(1485878596)),
        [ClientInvariantResourceRuntime.Get(1672974558)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(424838962), ClientInvariantResourceRuntime.Get(1672974558), ClientInvariantResourceRuntime.Get(1394306593), ClientInvariantResourceRuntime.Get(1319069530)),
        [ClientInvariantResourceRuntime.Get(1696051915)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(191013691), ClientInvariantResourceRuntime.Get(1696051915), ClientInvariantResourceRuntime.Get(1394306593), ClientInvariantResourceRuntime.Get(1522005690)),
        [ClientInvariantResourceRuntime.Get(1445803936)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(170564886), ClientInvariantResourceRuntime.Get(1445803936), ClientInvariantResourceRuntime.Get(1394306593), ClientInvariantResourceRuntime.Get(1331782929)),
        [ClientInvariantResourceRuntime.Get(1566405633)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(343737989), ClientInvariantResourceRuntime.Get(1566405633), ClientInvariantResourceRuntime.Get(1394306593), ClientInvariantResourceRuntime.Get(1488055992)),
        [ClientInvariantResourceRuntime.Get(1501139214)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(441957862), ClientInvariantResourceRuntime.Get(1501139214), ClientInvariantResourceRuntime.Get(1553925079), ClientInvariantResourceRuntime.Get(1512970504)),
        [ClientInvariantResourceRuntime.Get(1444218164)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(375413391), ClientInvariantResourceRuntime.Get(1444218164), ClientInvariantResourceRuntime.Get(1359844300), ClientInvariantResourceRuntime.Get(1365113379)),
        [ClientInvariantResourceRuntime.Get(1395486609)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(435151791), ClientInvariantResourceRuntime.Get(1395486609), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1582477993)),
        [ClientInvariantResourceRuntime.Get(1407528782)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(268917964), ClientInvariantResourceRuntime.Get(1407528782), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1388907755)),
        [ClientInvariantResourceRuntime.Get(1645916345)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(403413829), ClientInvariantResourceRuntime.Get(1645916345), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1534228070)),
        [ClientInvariantResourceRuntime.Get(1524374744)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(184493638), ClientInvariantResourceRuntime.Get(1524374744), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1534228070)),
        [ClientInvariantResourceRuntime.Get(1533287719)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(266740843), ClientInvariantResourceRuntime.Get(1533287719), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1583486069)),
        [ClientInvariantResourceRuntime.Get(1392208415)] = Known(ClientTextResourceRuntime.GetSourceText(176076245), ClientTextResourceRuntime.GetSourceText(341946015), ClientInvariantResourceRuntime.Get(1392208415), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1543098690)),
        [ClientInvariantResourceRuntime.Get(1346536694)] = Known(ClientTextResourceRuntime.GetSourceText(176076245), ClientTextResourceRuntime.GetSourceText(341946015), ClientInvariantResourceRuntime.Get(1346536694), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1543098690)),
        [ClientInvariantResourceRuntime.Get(1377004217)] = Known(ClientTextResourceRuntime.GetSourceText(176076245), ClientTextResourceRuntime.GetSourceText(221165656), ClientInvariantResourceRuntime.Get(1377004217), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1476515497)),
        [ClientInvariantResourceRuntime.Get(1403238775)] = Known(ClientTextResourceRuntime.GetSourceText(176076245), ClientTextResourceRuntime.GetSourceText(446075391), ClientInvariantResourceRuntime.Get(1403238775), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1510610343)),
        [ClientInvariantResourceRuntime.Get(1515426554)] = Known(ClientTextResourceRuntime.GetSourceText(176076245), ClientTextResourceRuntime.GetSourceText(216492428), ClientInvariantResourceRuntime.Get(1515426554), ClientInvariantResourceRuntime.Get(1360217452), ClientInvariantResourceRuntime.Get(1624915626)),
        [ClientInvariantResourceRuntime.Get(1474790687)] = Known(ClientTextResourceRuntime.GetSourceText(176076245), ClientTextResourceRuntime.GetSourceText(343680555), ClientInvariantResourceRuntime.Get(1474790687), ClientInvariantResourceRuntime.Get(1389399869), ClientInvariantResourceRuntime.Get(1636751177)),
        [ClientInvariantResourceRuntime.Get(1339745742)] = Known(ClientTextResourceRuntime.GetSourceText(176076245), ClientTextResourceRuntime.GetSourceText(482745472), ClientInvariantResourceRuntime.Get(1339745742), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1458334594)),
        [ClientInvariantResourceRuntime.Get(1509815823)] = Known(ClientTextResourceRuntime.GetSourceText(176076245), ClientTextResourceRuntime.GetSourceText(204098014), ClientInvariantResourceRuntime.Get(1509815823), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1458334594)),
        [ClientInvariantResourceRuntime.Get(1513311758)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(180234097), ClientInvariantResourceRuntime.Get(1513311758), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1578961122)),
        [ClientInvariantResourceRuntime.Get(1545165885)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(180234097), ClientInvariantResourceRuntime.Get(1545165885), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1578961122)),
        [ClientInvariantResourceRuntime.Get(1563060076)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(117428416), ClientInvariantResourceRuntime.Get(1563060076), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1370374840)),
        [ClientInvariantResourceRuntime.Get(1508291720)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(117428416), ClientInvariantResourceRuntime.Get(1508291720), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1370374840)),
        [ClientInvariantResourceRuntime.Get(1345737412)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(100302377), ClientInvariantResourceRuntime.Get(1345737412), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1417933839)),
        [ClientInvariantResourceRuntime.Get(1601422877)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(100302377), ClientInvariantResourceRuntime.Get(1601422877), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1417933839)),
        [ClientInvariantResourceRuntime.Get(1484828418)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(101794256), ClientInvariantResourceRuntime.Get(1484828418), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1605581263)),
        [ClientInvariantResourceRuntime.Get(1416300997)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(101794256), ClientInvariantResourceRuntime.Get(1416300997), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1605581263)),
        [ClientInvariantResourceRuntime.Get(1317119516)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(139103938), ClientInvariantResourceRuntime.Get(1317119516), ClientInvariantResourceRuntime.Get(1671259259), ClientInvariantResourceRuntime.Get(1649454207)),
        [ClientInvariantResourceRuntime.Get(1479323964)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(204581794), ClientInvariantResourceRuntime.Get(1479323964), ClientInvariantResourceRuntime.Get(1684479381), ClientInvariantResourceRuntime.Get(1494228963)),
        [ClientInvariantResourceRuntime.Get(1615070834)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(266167815), ClientInvariantResourceRuntime.Get(1615070834), ClientInvariantResourceRuntime.Get(1655965356), ClientInvariantResourceRuntime.Get(1317976627)),
        [ClientInvariantResourceRuntime.Get(1547074840)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(145579327), ClientInvariantResourceRuntime.Get(1547074840), ClientInvariantResourceRuntime.Get(1388826074), ClientInvariantResourceRuntime.Get(1573397692)),
        [ClientInvariantResourceRuntime.Get(1369752740)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(195326636), ClientInvariantResourceRuntime.Get(1369752740), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1410125099)),
        [ClientInvariantResourceRuntime.Get(1472118040)] = Known(ClientTextResourceRuntime.GetSourceText(126765977), ClientTextResourceRuntime.GetSourceText(154534519), ClientInvariantResourceRuntime.Get(1472118040), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1417788164)),
        [ClientInvariantResourceRuntime.Get(1524648424)] = Known(ClientTextResourceRuntime.GetSourceText(278896073), ClientTextResourceRuntime.GetSourceText(331832976), ClientInvariantResourceRuntime.Get(1524648424), ClientInvariantResourceRuntime.Get(1570828565), ClientInvariantResourceRuntime.Get(1366382972)),
        [ClientInvariantResourceRuntime.Get(1311758171)] = Known(ClientTextResourceRuntime.GetSourceText(293349079), ClientTextResourceRuntime.GetSourceText(227818577), ClientInvariantResourceRuntime.Get(1311758171), ClientInvariantResourceRuntime.Get(1310026319), ClientInvariantResourceRuntime.Get(1462712109)),
        [ClientInvariantResourceRuntime.Get(1654804833)] = Known(ClientTextResourceRuntime.GetSourceText(293349079), ClientTextResourceRuntime.GetSourceText(455029026), ClientInvariantResourceRuntime.Get(1654804833), ClientInvariantResourceRuntime.Get(1657677326), ClientInvariantResourceRuntime.Get(1463551856)),
        [ClientInvariantResourceRuntime.Get(1320713975)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(272004592), ClientInvariantResourceRuntime.Get(1320713975), ClientInvariantResourceRuntime.Get(1394306593), ClientInvariantResourceRuntime.Get(1478845259)),
        [ClientInvariantResourceRuntime.Get(1426307796)] = Known(ClientTextResourceRuntime.GetSourceText(356836621), ClientTextResourceRuntime.GetSourceText(437236556), ClientInvariantResourceRuntime.Get(1426307796), ClientInvariantResourceRuntime.Get(1394306593), ClientInvariantResourceRuntime.Get(1598841709)),
    };
}
