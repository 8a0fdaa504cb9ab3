/*
 * Builds shell text for device commands. FormatAssignment puts a name and a value into a resource
 * template. The value stays bare only when it is non-empty and uses only letters, digits, '/',
 * '.', '_' and '-'; otherwise it is quoted. QuoteArgument replaces a resource-defined substring
 * and then wraps the result in a template. For example "/data/local/tmp/a.so" stays bare, but "a
 * b" is quoted.
 */
using System.Globalization;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Android.Deployment;

public static class AndroidShellQuoter
{
    public static string FormatAssignment(string name, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(value);

        return string.Format(CultureInfo.CurrentCulture, AndroidDeploymentRuntime.AndroidShellQuoterCLI000, name, FormatValue(value));
    }

    public static string FormatValue(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        return NeedsNoQuoting(value)
            ? value
            : QuoteArgument(value);
    }

    public static string QuoteArgument(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        return string.Format(
            CultureInfo.CurrentCulture,
            AndroidDeploymentRuntime.AndroidShellQuoterCLI001,
            value.Replace(AndroidDeploymentRuntime.AndroidShellQuoterCLI002, AndroidDeploymentRuntime.AndroidShellQuoterCLI003, StringComparison.Ordinal));
    }

    /// <summary>
    /// An empty string returns false, so "" is always quoted. char.IsLetterOrDigit also accepts
    /// non-ASCII letters and digits.
    /// </summary>
    private static bool NeedsNoQuoting(string value)
    {
        foreach (var character in value)
        {
            if (!char.IsLetterOrDigit(character) &&
                character != '/' &&
                character != '.' &&
                character != '_' &&
                character != '-')
            {
                return false;
            }
        }

        return value.Length > 0;
    }
}
