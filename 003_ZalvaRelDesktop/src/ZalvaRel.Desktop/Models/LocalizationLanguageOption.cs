namespace ZalvaRel.Desktop;

/// <summary>
/// Represents one selectable set of user-facing display resources.
/// </summary>
/// <param name="CultureName">The supported culture identifier.</param>
/// <param name="DisplayName">The display name shown for the language.</param>
public sealed record LocalizationLanguageOption(string CultureName, string DisplayName);
