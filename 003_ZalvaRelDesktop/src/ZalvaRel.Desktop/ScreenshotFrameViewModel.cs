/*
 * Wraps one timeline screenshot for display, decoding its base64 image into a frozen bitmap the
 * first time Image is read and caching the result, null included. Two wrappers count as the same
 * frame when their timestamp, session id and device id match.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvaRel.Application.Sessions;

namespace ZalvaRel.Desktop;

/// <summary>
/// One screenshot of the session timeline as the screenshot list shows it.
/// </summary>
public sealed class ScreenshotFrameViewModel
{
    private ImageSource? image;
    private bool imageDecoded;

    public ScreenshotFrameViewModel(SessionScreenshotFrame frame)
    {
        Frame = frame ?? throw new ArgumentNullException(nameof(frame));
    }

    public SessionScreenshotFrame Frame { get; }

    public double RelativeSeconds => Frame.RelativeSeconds;

    public long TimestampUnixMs => Frame.TimestampUnixMs;

    // The screenshot decoded from its base64 image, or null when the frame carries none.
    public ImageSource? Image
    {
        get
        {
            // The flag is set before decoding, so a frame with no image, or one that fails to
            // decode, is cached as null and is never decoded again.
            if (!imageDecoded)
            {
                imageDecoded = true;
                image = Frame.HasImage ? Decode(Frame.ImageBase64!) : null;
            }

            return image;
        }
    }

    /// <summary>
    /// All three fields are compared ordinally, and the image data is not compared.
    /// </summary>
    public bool MatchesFrame(SessionScreenshotFrame frame) =>
        frame.TimestampUnixMs == Frame.TimestampUnixMs
        && string.Equals(frame.SessionId, Frame.SessionId, StringComparison.Ordinal)
        && string.Equals(frame.DeviceId, Frame.DeviceId, StringComparison.Ordinal);

    public bool MatchesViewModel(ScreenshotFrameViewModel? other) => other is not null && MatchesFrame(other.Frame);

    private static ImageSource? Decode(string imageBase64)
    {
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(imageBase64), writable: false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the stream can be disposed when the
            // using block ends.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // A frozen bitmap can be read on threads other than the one that made it.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // Bad base64, or image bytes that cannot be decoded, give a null image.
            return null;
        }
    }
}
