using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Infrastructure.Android.Adb;

/// <summary>
/// One notification read from the agent: a sample or a screenshot.
/// </summary>
public sealed record AgentNotification(SampleNotification? Sample, ScreenshotNotification? Screenshot);
