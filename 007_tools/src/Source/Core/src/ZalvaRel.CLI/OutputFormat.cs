/*
 * Four output format choices: table, JSON, JSON lines, Markdown.
 */
namespace ZalvaRel.Infrastructure.Rendering;

internal enum OutputFormat
{
    Table,
    Json,
    Jsonl,
    Markdown
}
