namespace SessionExport;

// The free-access window and the subscription periods of the quota summary the server returns.
internal sealed record TimeWindow(
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt);

internal sealed record PlanPeriod(
    string Kind,
    string Name,
    DateTimeOffset? EndsAt);
