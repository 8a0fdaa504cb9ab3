/*
 * Carries one message of the iOS helper stream: Kind says which optional payload is meaningful,
 * and error kinds use Fatal, Code and Message.
 */
namespace ZalvaRel.Contracts.Messages;

public sealed record IosHelperTransportMessage(
    IosHelperStreamMessageKind Kind,
    SampleNotification? Sample = null,
    ScreenshotNotification? Screenshot = null,
    ScreenshotRequest? ScreenshotRequest = null,
    ScreenshotStopRequest? ScreenshotStopRequest = null,
    IosHelperStatusPayload? Status = null,
    bool Fatal = false,
    string? Code = null,
    string? Message = null);
