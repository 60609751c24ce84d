using System.IO;
using System.Windows.Media.Imaging;

namespace Clipture.Platform.Windows.Clipboard;

public static class ImageCodec
{
    /// <summary>
    /// Returns the image as a single-frame PNG.
    /// </summary>
    public static byte[] EncodePng(BitmapSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public static BitmapSource Decode(byte[] data)
    {
        // OnLoad reads all pixels before the stream is disposed at the end of this method, so the
        // returned frame does not depend on it.
        using var stream = new MemoryStream(data, writable: false);
        BitmapDecoder decoder = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        // Only the first frame is kept; freezing lets it cross threads.
        BitmapFrame frame = decoder.Frames[0];
        frame.Freeze();
        return frame;
    }
}
