/*
 * Five export targets with fixed values 0 to 4; Csv is the default.
 */
namespace JsonContexts;

internal enum ExportTarget
{
    Csv = 0,
    Json = 1,
    Xml = 2,
    Html = 3,
    Text = 4
}
