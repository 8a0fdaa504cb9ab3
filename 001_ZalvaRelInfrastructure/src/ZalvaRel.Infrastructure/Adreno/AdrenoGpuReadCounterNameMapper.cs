/*
 * Turns native Adreno counter read names into project counter names in two independent ways. A
 * fixed table gives exact renames. It is built once when the type initializes, from resource
 * lookups, and compares names ordinally, so case matters and culture plays no part. For names
 * outside the table, a regex pulls the group and countable numbers out of names shaped like
 * adreno.perfcounter.groupN.countableM and feeds them to a resource format string. Neither method
 * changes shared state, so they can be called in any order, and only names are handled, never
 * sampled values.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ZalvaRel.Contracts.Resources;

namespace App.Counters;

internal static partial class AdrenoCounterNames
{
	/// <summary>
	/// Adreno 命名空间 raw 读取名到固定工程名的不可变映射，仅保存名称，不改写采样值。
	/// </summary>
	private static readonly IReadOnlyDictionary<string, string> KnownMappings =
		new Dictionary<string, string>(StringComparer.Ordinal)
		{
			[ClientInvariantResourceRuntime.Get(1310227416)] = ClientInvariantResourceRuntime.Get(1698383034),
			[ClientInvariantResourceRuntime.Get(1690600502)] = ClientInvariantResourceRuntime.Get(1458225394),
			[ClientInvariantResourceRuntime.Get(1542454548)] = ClientInvariantResourceRuntime.Get(1472655830),
			[ClientInvariantResourceRuntime.Get(1670106104)] = ClientInvariantResourceRuntime.Get(1388853295),
			[ClientInvariantResourceRuntime.Get(1541710161)] = ClientInvariantResourceRuntime.Get(1604038192),
			[ClientInvariantResourceRuntime.Get(1393325182)] = ClientInvariantResourceRuntime.Get(1566359294),
			[ClientInvariantResourceRuntime.Get(1374856916)] = ClientInvariantResourceRuntime.Get(1688352023),
			[ClientInvariantResourceRuntime.Get(1650465885)] = ClientInvariantResourceRuntime.Get(1353115052),
			[ClientInvariantResourceRuntime.Get(1327580227)] = ClientInvariantResourceRuntime.Get(1584377251),
			[ClientInvariantResourceRuntime.Get(1556683736)] = ClientInvariantResourceRuntime.Get(1498307084),
			[ClientInvariantResourceRuntime.Get(1473179594)] = ClientInvariantResourceRuntime.Get(1629955640),
			[ClientInvariantResourceRuntime.Get(1650962974)] = ClientInvariantResourceRuntime.Get(1619860218),
			[ClientInvariantResourceRuntime.Get(1560091240)] = ClientInvariantResourceRuntime.Get(1693777232),
			[ClientInvariantResourceRuntime.Get(1420093751)] = ClientInvariantResourceRuntime.Get(1365912738),
			[ClientInvariantResourceRuntime.Get(1337388068)] = ClientInvariantResourceRuntime.Get(1522005690),
			[ClientInvariantResourceRuntime.Get(1309256999)] = ClientInvariantResourceRuntime.Get(1331782929),
			[ClientInvariantResourceRuntime.Get(1637006398)] = ClientInvariantResourceRuntime.Get(1488055992),
			[ClientInvariantResourceRuntime.Get(1578716636)] = ClientInvariantResourceRuntime.Get(1334568735),
			[ClientInvariantResourceRuntime.Get(1549415138)] = ClientInvariantResourceRuntime.Get(1695795956),
			[ClientInvariantResourceRuntime.Get(1487144478)] = ClientInvariantResourceRuntime.Get(1433224033),
			[ClientInvariantResourceRuntime.Get(1370937701)] = ClientInvariantResourceRuntime.Get(1459066618),
			[ClientInvariantResourceRuntime.Get(1381436236)] = ClientInvariantResourceRuntime.Get(1480732934),
			[ClientInvariantResourceRuntime.Get(1561835941)] = ClientInvariantResourceRuntime.Get(1343239950),
			[ClientInvariantResourceRuntime.Get(1615628298)] = ClientInvariantResourceRuntime.Get(1441534726),
			[ClientInvariantResourceRuntime.Get(1537771971)] = ClientInvariantResourceRuntime.Get(1531786635),
			[ClientInvariantResourceRuntime.Get(1571829136)] = ClientInvariantResourceRuntime.Get(1317322472),
			[ClientInvariantResourceRuntime.Get(1348301365)] = ClientInvariantResourceRuntime.Get(1304673102),
			[ClientInvariantResourceRuntime.Get(1506605806)] = ClientInvariantResourceRuntime.Get(1454806416),
			[ClientInvariantResourceRuntime.Get(1426637423)] = ClientInvariantResourceRuntime.Get(1517399692),
			[ClientInvariantResourceRuntime.Get(1661317088)] = ClientInvariantResourceRuntime.Get(1685741444),
			[ClientInvariantResourceRuntime.Get(1453815387)] = ClientInvariantResourceRuntime.Get(1577180383),
			[ClientInvariantResourceRuntime.Get(1588333322)] = ClientInvariantResourceRuntime.Get(1669139935),
			[ClientInvariantResourceRuntime.Get(1422124582)] = ClientInvariantResourceRuntime.Get(1443601712),
			[ClientInvariantResourceRuntime.Get(1508160814)] = ClientInvariantResourceRuntime.Get(1610727262),
			[ClientInvariantResourceRuntime.Get(1315852979)] = ClientInvariantResourceRuntime.Get(1520731683),
			[ClientInvariantResourceRuntime.Get(1539193521)] = ClientInvariantResourceRuntime.Get(1347722464),
			[ClientInvariantResourceRuntime.Get(1663871640)] = ClientInvariantResourceRuntime.Get(1469544257),
			[ClientInvariantResourceRuntime.Get(1420949292)] = ClientInvariantResourceRuntime.Get(1579489022),
			[ClientInvariantResourceRuntime.Get(1686338932)] = ClientInvariantResourceRuntime.Get(1510601191),
			[ClientInvariantResourceRuntime.Get(1529855064)] = ClientInvariantResourceRuntime.Get(1617590023),
			[ClientInvariantResourceRuntime.Get(1480008141)] = ClientInvariantResourceRuntime.Get(1586216696),
			[ClientInvariantResourceRuntime.Get(1651507543)] = ClientInvariantResourceRuntime.Get(1576784227),
			[ClientInvariantResourceRuntime.Get(1587566181)] = ClientInvariantResourceRuntime.Get(1446551607),
			[ClientInvariantResourceRuntime.Get(1565722134)] = ClientInvariantResourceRuntime.Get(1595062421),
			[ClientInvariantResourceRuntime.Get(1620567467)] = ClientInvariantResourceRuntime.Get(1686571505),
			[ClientInvariantResourceRuntime.Get(1599602792)] = ClientInvariantResourceRuntime.Get(1339243658),
			[ClientInvariantResourceRuntime.Get(1429167696)] = ClientInvariantResourceRuntime.Get(1559417261),
			[ClientInvariantResourceRuntime.Get(1425384360)] = ClientInvariantResourceRuntime.Get(1304279962),
			[ClientInvariantResourceRuntime.Get(1437003605)] = ClientInvariantResourceRuntime.Get(1381129568),
			[ClientInvariantResourceRuntime.Get(1596249637)] = ClientInvariantResourceRuntime.Get(1521478698),
			[ClientInvariantResourceRuntime.Get(1353448236)] = ClientInvariantResourceRuntime.Get(1597003768),
			[ClientInvariantResourceRuntime.Get(1510001856)] = ClientInvariantResourceRuntime.Get(1606455952),
			[ClientInvariantResourceRuntime.Get(1389060779)] = ClientInvariantResourceRuntime.Get(1313928734),
			[ClientInvariantResourceRuntime.Get(1633304615)] = ClientInvariantResourceRuntime.Get(1440641366),
			[ClientInvariantResourceRuntime.Get(1446972615)] = ClientInvariantResourceRuntime.Get(1644521833),
			[ClientInvariantResourceRuntime.Get(1421877239)] = ClientInvariantResourceRuntime.Get(1686566351),
			[ClientInvariantResourceRuntime.Get(1633545721)] = ClientInvariantResourceRuntime.Get(1478845259)
		};

	/// <summary>
	/// Looks the name up by exact ordinal match, so a name that differs only in case or in
	/// surrounding whitespace misses. A null name makes the dictionary throw ArgumentNullException
	/// rather than return false.
	/// </summary>
	public static bool TryGetMappedName(string nativeReadName, out string projectName)
	{
		// On a miss TryGetValue leaves projectName null, and the null-forgiving operator only
		// silences the compiler, so callers must check the returned bool before using the out
		// value.
		return KnownMappings.TryGetValue(nativeReadName, out projectName!);
	}

	/// <summary>
	/// Fallback for names the table lacks: it returns true with a formatted name only when the
	/// whole input matches the group/countable pattern, and otherwise returns false with an empty
	/// name.
	/// </summary>
	public static bool TryFormatCounterName(string nativeReadName, out string fallbackName)
	{
		// Set before matching so that the out value is empty rather than null on every false
		// return.
		fallbackName = string.Empty;
		// A null input throws ArgumentNullException from Regex.Match, and matching is
		// case-sensitive, so a prefix written as Adreno.PerfCounter fails.
		Match match = FallbackCounterNameRegex().Match(nativeReadName);
		if (!match.Success)
		{
			// Inputs such as adreno.perfcounter.group10, or ones with extra text after the
			// countable number, end here.
			return false;
		}

		// Group 1 is the group number and group 2 the countable number, both passed as the matched
		// text rather than parsed integers. For example, adreno.perfcounter.group010.countable74
		// supplies the arguments 010 and 74, with the leading zero kept.
		fallbackName = string.Format(
			CultureInfo.InvariantCulture,
			ClientInvariantResourceRuntime.Get(1477828337),
			match.Groups[1].Value,
			match.Groups[2].Value);
		return true;
	}

	/// <summary>
	/// Anchored at both ends, the pattern needs one or more digits for each number, and because
	/// ECMAScript mode is not set, \d also accepts non-ASCII Unicode digits. GeneratedRegex has the
	/// source generator emit the matcher at build time, so no pattern is parsed at run time.
	/// </summary>
	[GeneratedRegex(@"^adreno\.perfcounter\.group(\d+)\.countable(\d+)$", RegexOptions.CultureInvariant)]
	private static partial Regex FallbackCounterNameRegex();
}
