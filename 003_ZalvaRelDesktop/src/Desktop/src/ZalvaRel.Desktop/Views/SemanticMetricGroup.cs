/*
 * Pairs a metric category with a group name as an immutable record.
 */
namespace ZalvaRel.Desktop;

public sealed record SemanticMetricGroup(string Category, string GroupName);
