/*
 * Supplies fixed strings for the command-line program, each returned by a parameterless method of
 * the nested class ch. They cover command words, config key names, a GPU counter backend, the
 * message for a missing server address, and export, output, platform and metric names. Method
 * names that differ only in letter case return different words, so aF gives "doctor" while af
 * gives "config", and callers must match case exactly.
 */
#pragma warning disable CS8981 // the callers name the holder in lower case

namespace b;

/// <summary>
/// Command words, option values and messages of the command-line program.
/// </summary>
internal static class ak
{
    internal static class ch
    {
        // Command words (first positional).
        public static string aF() => "doctor";
        public static string af() => "config";
        public static string aH() => "auth";
        public static string ah() => "devices";
        public static string aJ() => "packages";
        public static string aj() => "capability";
        public static string aI() => "session";
        public static string aG() => "export";
        public static string ag() => "upload";
        public static string ai() => "reports";

        // Config keys (the CliConfig JSON names).
        public static string m() => "serverUrl";
        public static string N() => "androidSdkRoot";
        public static string n() => "iosRuntimeBackend";
        public static string O() => "defaultOutputFormat";

        // GPU counter backend (GpuCounterBackends.Kgsl).
        public static string o() => "kgsl";

        /// <summary>
        /// The message spells out serverUrl itself instead of using m(), so renaming that config
        /// key means editing both strings.
        /// </summary>
        public static string P() => "No server URL is configured. Use --server <url> or 'config set serverUrl <url>'.";

        // Export and output formats.
        public static string p() => "json";
        public static string Q() => "zalvarel";
        public static string q() => "xlsx";
        public static string R() => "table";
        public static string r() => "jsonl";
        public static string S() => "markdown";

        // Platforms.
        public static string s() => "ios";
        public static string T() => "android";
        public static string t() => "auto";

        // Metrics of --metrics.
        public static string u() => "cpu";
        public static string U() => "fps";
        public static string v() => "memory";
        public static string V() => "gpu";
        public static string W() => "network";
        public static string w() => "thermal";
        public static string X() => "none";
    }
}
