/*
 * Three report levels with fixed values; Info, at zero, is the default.
 */
namespace JsonContexts;

internal enum ReportLevel
{
    Info = 0,
    Warning = 1,
    Error = 2
}
