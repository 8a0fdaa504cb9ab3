/*
 * Sends helper messages as framed protobuf envelopes on one shared output stream; the messages are
 * metric samples, status payloads, log text and screenshots. Each public method checks its
 * argument and wraps it in a transport message of the matching kind, with the unused slots left
 * null. WriteAsync then maps that message to an Envelope and writes it as one frame under a lock,
 * so frames from concurrent callers never interleave.
 */
using Google.Protobuf;
using Envelope = ZalvaRel.Contracts.iOS.Protocol.Proto.Envelope;
using ZalvaRel.Contracts.Messages;

namespace App.Capture;

internal sealed class IosHelperMessageWriter
{
    private readonly Stream _outputStream;
    /// <summary>
    /// Guards the write and flush of a single frame together.
    /// </summary>
    private readonly object _sync = new();

    public IosHelperMessageWriter(Stream outputStream)
    {
        _outputStream = outputStream ?? throw new ArgumentNullException(nameof(outputStream));
    }

    public Task WriteSample(SampleNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        return WriteAsync(new IosHelperTransportMessage(IosHelperStreamMessageKind.Sample, notification, null, null, null, null, false, null, null));
    }

    public Task WriteStatus(IosHelperStatusPayload status)
    {
        ArgumentNullException.ThrowIfNull(status);
        return WriteAsync(new IosHelperTransportMessage(IosHelperStreamMessageKind.Status, null, null, null, null, status, false, null, null));
    }

    public Task WriteText(string level, string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(level);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // Only log text sets the flag to true and carries the level and message strings.
        return WriteAsync(new IosHelperTransportMessage(IosHelperStreamMessageKind.ComponentLog, null, null, null, null, null, true, level, message));
    }

    public Task WriteScreenshot(ScreenshotNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        return WriteAsync(new IosHelperTransportMessage(IosHelperStreamMessageKind.Screenshot, null, notification, null, null, null, false, null, null));
    }

    private Task WriteAsync(IosHelperTransportMessage message)
    {
        // Mapping happens before the lock; serializing, framing and flushing happen inside it.
        Envelope envelope = IosProtobufWireMapper.CreateProtoEnvelope(message);
        lock (_sync)
        {
            FrameWriter.WriteFrame(_outputStream, envelope.ToByteArray());
            // Flushing after each frame sends it on at once rather than leaving it buffered until
            // later writes.
            _outputStream.Flush();
        }

        // The write is synchronous, so exceptions come from the call itself, not from the returned
        // task.
        return Task.CompletedTask;
    }
}
