/*
 * Lists export formats; ZalvaRel shares Excel's value, so both compare equal.
 */
namespace ZalvaRel.Desktop;

internal enum SessionExportFormat
{
    Json,
    Excel,
    ZalvaRel = Excel
}
