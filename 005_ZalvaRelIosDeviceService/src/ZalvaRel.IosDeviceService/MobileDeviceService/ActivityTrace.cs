/*
 * Builds the serialized request body for a snapshot-style query. Two lists of attribute names,
 * read from the resource table, are placed alongside fixed flag and number values in one ordinally
 * keyed dictionary, which ObjectEncoder.SerializeDocument turns into bytes. The default lists are
 * created once, when the class is first used. BuildRequest and the two getters share them, so
 * callers see exactly the names that a default request sends. No other state is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalvaRel.Contracts.Resources;

namespace Adapters;

internal static class SnapshotRequestBuilder
{
    /// <summary>
    /// Default process attribute names: 74 entries, each resolved through
    /// ClientInvariantResourceRuntime.Get once at type initialization. Several of these ids also
    /// appear in the system list below, and two of them (1548745191, 1618671747) are reused as keys
    /// in the request dictionary, so the same resource text plays both roles.
    /// </summary>
    private static readonly string[] DefaultProcessAttributes =
    [
        ClientInvariantResourceRuntime.Get(1513418662), ClientInvariantResourceRuntime.Get(1318099185), ClientInvariantResourceRuntime.Get(1325180918), ClientInvariantResourceRuntime.Get(1425464067), ClientInvariantResourceRuntime.Get(1488755769), ClientInvariantResourceRuntime.Get(1336039004), ClientInvariantResourceRuntime.Get(1423610826), ClientInvariantResourceRuntime.Get(1475818607), ClientInvariantResourceRuntime.Get(1599981239), ClientInvariantResourceRuntime.Get(1361757235),
        ClientInvariantResourceRuntime.Get(1361703410), ClientInvariantResourceRuntime.Get(1548745191), ClientInvariantResourceRuntime.Get(1656968748), ClientInvariantResourceRuntime.Get(1625113436), ClientInvariantResourceRuntime.Get(1405171711), ClientInvariantResourceRuntime.Get(1472851709), ClientInvariantResourceRuntime.Get(1521743756), ClientInvariantResourceRuntime.Get(1425050005), ClientInvariantResourceRuntime.Get(1513303865), ClientInvariantResourceRuntime.Get(1385193748),
        ClientInvariantResourceRuntime.Get(1433981534), ClientInvariantResourceRuntime.Get(1622310165), ClientInvariantResourceRuntime.Get(1659296326), ClientInvariantResourceRuntime.Get(1405709767), ClientInvariantResourceRuntime.Get(1635976779), ClientInvariantResourceRuntime.Get(1582777744), ClientInvariantResourceRuntime.Get(1454503201), ClientInvariantResourceRuntime.Get(1687398335), ClientInvariantResourceRuntime.Get(1419061688), ClientInvariantResourceRuntime.Get(1629290070),
        ClientInvariantResourceRuntime.Get(1575916386), ClientInvariantResourceRuntime.Get(1473011531), ClientInvariantResourceRuntime.Get(1345975079), ClientInvariantResourceRuntime.Get(1349363113), ClientInvariantResourceRuntime.Get(1663426878), ClientInvariantResourceRuntime.Get(1415765701), ClientInvariantResourceRuntime.Get(1618671747), ClientInvariantResourceRuntime.Get(1408999307), ClientInvariantResourceRuntime.Get(1302962057), ClientInvariantResourceRuntime.Get(1548239133),
        ClientInvariantResourceRuntime.Get(1471461733), ClientInvariantResourceRuntime.Get(1492016761), ClientInvariantResourceRuntime.Get(1691456503), ClientInvariantResourceRuntime.Get(1555253159), ClientInvariantResourceRuntime.Get(1436017178), ClientInvariantResourceRuntime.Get(1505206342), ClientInvariantResourceRuntime.Get(1621283050), ClientInvariantResourceRuntime.Get(1554436767), ClientInvariantResourceRuntime.Get(1389483692), ClientInvariantResourceRuntime.Get(1629159589),
        ClientInvariantResourceRuntime.Get(1398767340), ClientInvariantResourceRuntime.Get(1521184984), ClientInvariantResourceRuntime.Get(1545554302), ClientInvariantResourceRuntime.Get(1680588471), ClientInvariantResourceRuntime.Get(1349592607), ClientInvariantResourceRuntime.Get(1471683391), ClientInvariantResourceRuntime.Get(1477438252), ClientInvariantResourceRuntime.Get(1585171185), ClientInvariantResourceRuntime.Get(1649367918), ClientInvariantResourceRuntime.Get(1345520405),
        ClientInvariantResourceRuntime.Get(1455161657), ClientInvariantResourceRuntime.Get(1322269527), ClientInvariantResourceRuntime.Get(1350286993), ClientInvariantResourceRuntime.Get(1627767360), ClientInvariantResourceRuntime.Get(1599176932), ClientInvariantResourceRuntime.Get(1432804988), ClientInvariantResourceRuntime.Get(1529661837), ClientInvariantResourceRuntime.Get(1651895135), ClientInvariantResourceRuntime.Get(1424811018), ClientInvariantResourceRuntime.Get(1606000721),
        ClientInvariantResourceRuntime.Get(1496901981), ClientInvariantResourceRuntime.Get(1337006280), ClientInvariantResourceRuntime.Get(1676671080), ClientInvariantResourceRuntime.Get(1667005951)
    ];

    /// <summary>
    /// Default system attribute names: 34 entries, loaded the same way. Ids such as 1625113436,
    /// 1405171711, 1649367918 and 1424811018 occur in both default lists, so those names are
    /// requested at both levels.
    /// </summary>
    private static readonly string[] DefaultSystemAttributes =
    [
        ClientInvariantResourceRuntime.Get(1550004940), ClientInvariantResourceRuntime.Get(1625113436), ClientInvariantResourceRuntime.Get(1405171711), ClientInvariantResourceRuntime.Get(1313837571), ClientInvariantResourceRuntime.Get(1552942018), ClientInvariantResourceRuntime.Get(1519694614), ClientInvariantResourceRuntime.Get(1459214189), ClientInvariantResourceRuntime.Get(1354571721), ClientInvariantResourceRuntime.Get(1639037321), ClientInvariantResourceRuntime.Get(1370074538),
        ClientInvariantResourceRuntime.Get(1649367918), ClientInvariantResourceRuntime.Get(1363289211), ClientInvariantResourceRuntime.Get(1652897476), ClientInvariantResourceRuntime.Get(1437539587), ClientInvariantResourceRuntime.Get(1556836198), ClientInvariantResourceRuntime.Get(1348390113), ClientInvariantResourceRuntime.Get(1542405121), ClientInvariantResourceRuntime.Get(1461482215), ClientInvariantResourceRuntime.Get(1559975269), ClientInvariantResourceRuntime.Get(1553984614),
        ClientInvariantResourceRuntime.Get(1666026965), ClientInvariantResourceRuntime.Get(1424811018), ClientInvariantResourceRuntime.Get(1429474494), ClientInvariantResourceRuntime.Get(1611989897), ClientInvariantResourceRuntime.Get(1433007808), ClientInvariantResourceRuntime.Get(1302558254), ClientInvariantResourceRuntime.Get(1331418751), ClientInvariantResourceRuntime.Get(1694162608), ClientInvariantResourceRuntime.Get(1610659883), ClientInvariantResourceRuntime.Get(1319555063),
        ClientInvariantResourceRuntime.Get(1606673817), ClientInvariantResourceRuntime.Get(1646615657), ClientInvariantResourceRuntime.Get(1491937969), ClientInvariantResourceRuntime.Get(1483706773)
    ];

    /// <summary>
    /// Either argument may be left null to get its default list. An explicit empty list is sent as
    /// an empty attribute list, because only null is replaced.
    /// </summary>
    public static byte[] BuildRequest(IReadOnlyList<string>? processAttributes = null, IReadOnlyList<string>? systemAttributes = null)
    {
        // The ??= assignments rebind only the local parameters, so the caller's variables are not
        // changed.
        processAttributes ??= DefaultProcessAttributes;
        systemAttributes ??= DefaultSystemAttributes;
        // The dictionary compares keys ordinally. Every number is written as a long literal (0L,
        // 500000000L, 1L), so the boxed values handed to the encoder are Int64, not Int32. Cast
        // and ToList copy each attribute list into a new List<object?>, so the encoder receives
        // object lists rather than the caller's string lists.
        return ObjectEncoder.SerializeDocument(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [ClientInvariantResourceRuntime.Get(1306303266)] = 0L,
            [ClientInvariantResourceRuntime.Get(1548745191)] = true,
            [ClientInvariantResourceRuntime.Get(1618671747)] = true,
            [ClientInvariantResourceRuntime.Get(1654130909)] = processAttributes.Cast<object?>().ToList(),
            [ClientInvariantResourceRuntime.Get(1699177241)] = 500000000L,
            [ClientInvariantResourceRuntime.Get(1444845519)] = systemAttributes.Cast<object?>().ToList(),
            [ClientInvariantResourceRuntime.Get(1326469117)] = 1L
        });
    }

    /// <summary>
    /// Returns the same array instance that BuildRequest falls back to. So
    /// BuildRequest(GetProcessAttributes(), GetSystemAttributes()) produces the same entries as
    /// BuildRequest().
    /// </summary>
    public static IReadOnlyList<string> GetProcessAttributes() => DefaultProcessAttributes;

    /// <summary>
    /// System counterpart of GetProcessAttributes, backed by the shared default array rather than a
    /// copy.
    /// </summary>
    public static IReadOnlyList<string> GetSystemAttributes() => DefaultSystemAttributes;
}
