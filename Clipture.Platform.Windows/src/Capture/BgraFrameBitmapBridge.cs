using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clipture.Core.Scrolling;

namespace Clipture.Platform.Windows.Capture;

public static class BgraFrameBitmapBridge
{
    public static BgraFrame ToFrame(BitmapSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Any other pixel format is converted so the buffer is always 4 bytes per pixel in B, G,
        // R, A order.
        BitmapSource converted = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        // Rows are packed without padding: a 100 × 50 image gives stride 400 and 20000 bytes;
        // checked throws on overflow instead of wrapping.
        int stride = checked(converted.PixelWidth * 4);
        byte[] pixels = new byte[checked(stride * converted.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);
        return new BgraFrame(converted.PixelWidth, converted.PixelHeight, pixels);
    }

    public static BitmapSource ToBitmapSource(BgraFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Uses 96 DPI, so the original DPI is not carried through the frame; the frame's own
        // stride describes its pixel buffer.
        var bitmap = BitmapSource.Create(
            frame.Width,
            frame.Height,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            frame.Pixels,
            frame.Stride);
        bitmap.Freeze();
        return bitmap;
    }
}
