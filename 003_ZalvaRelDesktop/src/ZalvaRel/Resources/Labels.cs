namespace ZalvaRel.Resources;

/// <summary>
/// Fixed label pieces of the desktop client.
/// </summary>
internal static class Labels
{
    // Joins a semantic group name and the name under it ("{0}{1}{2}").
    public const string GroupSeparator = " / ";
}
