/*
 * Splits raw arguments in one left-to-right pass into positionals, options that take the next
 * argument as a value, and bare flags, then exposes them through lookups that return null or false
 * instead of throwing. Option and flag names compare case-insensitively. A repeated option keeps
 * its last value. The config-path option is also kept separately.
 */
namespace ZalvaRel.CLI.Infrastructure;

#pragma warning disable CS1591

internal sealed class CliArguments
{
    private readonly IReadOnlyDictionary<string, string> options;
    private readonly IReadOnlySet<string> flags;

    private CliArguments(
        IReadOnlyList<string> positionals,
        IReadOnlyDictionary<string, string> options,
        IReadOnlySet<string> flags,
        string? configPath)
    {
        Positionals = positionals;
        this.options = options;
        this.flags = flags;
        ConfigPath = configPath;
    }

    public IReadOnlyList<string> Positionals { get; }

    public string? ConfigPath { get; }

    /// <summary>
    /// Verbose is only a flag lookup. If a value follows the flag, it is parsed as an option
    /// instead, and Verbose is false.
    /// </summary>
    public bool Verbose => HasFlag(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1309846367));

    /// <summary>
    /// Joins the first two positionals; for example, session status x gives "session status". One
    /// positional gives just that word, and none gives an empty string.
    /// </summary>
    public string CommandText => string.Join(' ', Positionals.Take(2));

    public string? At(int index) => index >= 0 && index < Positionals.Count ? Positionals[index] : null;

    public string? Option(string name) => options.TryGetValue(name, out var value) ? value : null;

    public bool HasFlag(string name) => flags.Contains(name);

    public static CliArguments Parse(string[] args)
    {
        var positionals = new List<string>();
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? configPath = null;

        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            // An argument starting with neither resource prefix is positional and keeps its order.
            if (!arg.StartsWith(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1593757346), StringComparison.Ordinal) && !arg.StartsWith(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133), StringComparison.Ordinal))
            {
                positionals.Add(arg);
                continue;
            }

            // Only the second prefix stops the next argument from being taken as the value.
            // ++index then skips the consumed value.
            if (index + 1 < args.Length && !args[index + 1].StartsWith(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133), StringComparison.Ordinal))
            {
                options[arg] = args[++index];
                if (string.Equals(arg, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1321106276), StringComparison.OrdinalIgnoreCase))
                {
                    // The last occurrence wins because options[arg] was just overwritten.
                    configPath = options[arg];
                }
            }
            else
            {
                // The last argument, or one followed by a prefixed argument, becomes a flag.
                flags.Add(arg);
            }
        }

        return new CliArguments(positionals, options, flags, configPath);
    }
}
#pragma warning restore CS1591
