/*
 * Re-encodes a screenshot's image bytes to match a request, or hands them back untouched when no
 * format and no size limit are asked for. Encode checks the input, normalizes the size limit and
 * the JPEG quality, and takes that pass-through exit before any platform check, so it also works
 * off Windows. Any other request needs Windows version 6.1 or later. On that path ProcessOnWindows
 * decodes the bytes with System.Drawing, shrinks the image through CalculateTargetSize and
 * ResizeBitmap, and writes JPEG through SaveJpeg or PNG otherwise.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Contracts.Messages;
using ZalvaRel.IosDeviceService.Localization;

namespace App.Capture;

internal static class ScreenshotEncoder
{
    /// <summary>
    /// Used whenever the requested quality falls outside 1..100.
    /// </summary>
    private const int DefaultJpegQuality = 70;

    public static EncodedScreenshot Encode(
        byte[] imageBytes,
        ScreenshotRequest request)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        ArgumentNullException.ThrowIfNull(request);
        if (imageBytes.Length == 0)
        {
            throw new InvalidOperationException(ClientInvariantResourceRuntime.Get(1415108411));
        }

        ScreenshotImageFormat format = request.Format;
        // A negative limit clamps to 0, which CalculateTargetSize treats as no resizing.
        int maxLongEdge = Math.Max(0, request.MaxLongEdge);
        // The quality is normalized even when the output turns out to be PNG, where it goes
        // unused.
        int quality = NormalizeJpegQuality(request.Quality);
        // The original array comes back as is, with format Unspecified and limit 0, and no image
        // decoding takes place.
        if (format == ScreenshotImageFormat.Unspecified && maxLongEdge == 0)
        {
            return new EncodedScreenshot(imageBytes, ScreenshotImageFormat.Unspecified, 0);
        }

        // Only this guard lets the calls marked SupportedOSPlatform("windows6.1") below run.
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
        {
            throw new PlatformNotSupportedException(ClientInvariantResourceRuntime.Get(1547593216));
        }

        return ProcessOnWindows(imageBytes, format, maxLongEdge, quality);
    }

    [SupportedOSPlatform("windows6.1")]
    private static EncodedScreenshot ProcessOnWindows(
        byte[] imageBytes,
        ScreenshotImageFormat format,
        int maxLongEdge,
        int quality)
    {
        using MemoryStream sourceStream = new(imageBytes, writable: false);
        using Bitmap sourceBitmap = new(sourceStream);
        // When the size is unchanged, the source is still copied into a new Bitmap, so
        // `transformed` is always its own object and is disposed apart from `sourceBitmap`.
        Size targetSize = CalculateTargetSize(sourceBitmap.Width, sourceBitmap.Height, maxLongEdge);
        using Bitmap transformed = targetSize.Width == sourceBitmap.Width && targetSize.Height == sourceBitmap.Height
            ? new Bitmap(sourceBitmap)
            : ResizeBitmap(sourceBitmap, targetSize.Width, targetSize.Height);
        using MemoryStream outputStream = new();

        // Every format other than Jpeg is saved as PNG, including Unspecified when only a size
        // limit was set.
        if (format == ScreenshotImageFormat.Jpeg)
        {
            SaveJpeg(transformed, outputStream, quality);
        }
        else
        {
            transformed.Save(outputStream, ImageFormat.Png);
        }

        // The returned format and limit echo the normalized request rather than the encoder used,
        // so Unspecified here labels PNG bytes.
        return new EncodedScreenshot(outputStream.ToArray(), format, maxLongEdge);
    }

    [SupportedOSPlatform("windows6.1")]
    private static Bitmap ResizeBitmap(Bitmap source, int width, int height)
    {
        // A 32-bit ARGB target keeps any alpha channel through the resize.
        Bitmap resized = new(width, height, PixelFormat.Format32bppArgb);
        using Graphics graphics = Graphics.FromImage(resized);
        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
        // Bicubic interpolation sets how well the image scales down, while compositing and
        // smoothing favour speed; the half-pixel offset mode keeps the edges aligned.
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.DrawImage(source, 0, 0, width, height);
        return resized;
    }

    private static Size CalculateTargetSize(int width, int height, int maxLongEdge)
    {
        // With no limit, or with both sides already within it, the size stays as it is and the
        // image is never enlarged.
        if (maxLongEdge <= 0 || (width <= maxLongEdge && height <= maxLongEdge))
        {
            return new Size(width, height);
        }

        // The longer side becomes the limit and the other side scales in proportion; for example,
        // 2000x1000 with a limit of 800 gives 800x400. Math.Max keeps very thin images at least 1
        // pixel, so 5000x1 with a limit of 100 gives 100x1 instead of 100x0.
        if (width >= height)
        {
            int scaledHeight = Math.Max(1, (int)Math.Round(height * (maxLongEdge / (double)width)));
            return new Size(maxLongEdge, scaledHeight);
        }

        // Portrait case: 1170x2532 with a limit of 1000 gives round(1170 * 1000 / 2532) = 462, so
        // 462x1000.
        int scaledWidth = Math.Max(1, (int)Math.Round(width * (maxLongEdge / (double)height)));
        return new Size(scaledWidth, maxLongEdge);
    }

    [SupportedOSPlatform("windows6.1")]
    private static void SaveJpeg(Bitmap bitmap, Stream outputStream, int quality)
    {
        // Looks for an installed encoder whose MIME type matches StringTable.Text317(), ignoring
        // case.
        ImageCodecInfo? codec = ImageCodecInfo.GetImageEncoders()
            .FirstOrDefault(encoder => string.Equals(encoder.MimeType, StringTable.Text317(), StringComparison.OrdinalIgnoreCase));
        // Without that encoder the image is saved with default JPEG settings, and the requested
        // quality is ignored.
        if (codec is null)
        {
            bitmap.Save(outputStream, ImageFormat.Jpeg);
            return;
        }

        using EncoderParameters encoderParameters = new(1);
        encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        bitmap.Save(outputStream, codec, encoderParameters);
    }

    private static int NormalizeJpegQuality(int quality)
    {
        // Examples: 0 and 101 both become 70, while 85 stays 85.
        return quality is <= 0 or > 100 ? DefaultJpegQuality : quality;
    }

    /// <summary>
    /// The encoded bytes, together with the format and size limit that produced them.
    /// </summary>
    internal readonly record struct EncodedScreenshot(byte[] ImageBytes, ScreenshotImageFormat Format, int MaxLongEdge);
}
