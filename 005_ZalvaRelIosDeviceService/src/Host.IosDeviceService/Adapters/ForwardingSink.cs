/*
 * Adapts the helper message writer to the notification publisher interface. Each publish call
 * forwards to one writer method (sample, status or plain text) and returns that write's task
 * without awaiting it.
 */
using App.Capture;
using ZalvaRel.Contracts.Messages;

namespace Adapters;

internal sealed class ForwardingSink : INotificationPublisher
{
    private readonly IosHelperMessageWriter _writer;

    public ForwardingSink(IosHelperMessageWriter writer)
    {
        _writer = writer;
    }

    public Task PublishSample(SampleNotification notification)
    {
        return _writer.WriteSample(notification);
    }

    public Task PublishStatus(IosHelperStatusPayload payload)
    {
        return _writer.WriteStatus(payload);
    }

    public Task PublishMessage(string messageType, string message)
    {
        return _writer.WriteText(messageType, message);
    }
}
