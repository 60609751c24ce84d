using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using global::Windows.Graphics.Imaging;
using global::Windows.Media.Ocr;

namespace Clipture.Platform.Windows.Ocr;

/// <summary>
/// Recognises text on the device with the Windows OCR engine for the user's languages.
/// </summary>
public sealed class LocalOcrService : IDisposable
{
    private OcrEngine? engine;
    private bool disposed;

    public async Task<string> RecognizeAsync(BitmapSource image)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        engine ??= OcrEngine.TryCreateFromUserProfileLanguages() ??
            throw new InvalidOperationException("Windows 没有安装文字识别语言。请在“设置 → 时间和语言 → 语言和区域”中为语言添加“光学字符识别”功能后重试。");

        using var bitmap = ToSoftwareBitmap(image);
        var result = await engine.RecognizeAsync(bitmap);
        return string.Join("\n", result.Lines.Select(line => line.Text));
    }

    private static SoftwareBitmap ToSoftwareBitmap(BitmapSource image)
    {
        // The engine refuses images past its maximum side, so larger ones are scaled down whole.
        var scale = Math.Min(1, (double)OcrEngine.MaxImageDimension / Math.Max(image.PixelWidth, image.PixelHeight));
        BitmapSource source = scale < 1
            ? new TransformedBitmap(image, new ScaleTransform(scale, scale))
            : image;
        if (source.Format != PixelFormats.Bgra32)
        {
            source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        }

        var stride = checked(source.PixelWidth * 4);
        var pixels = new byte[checked(stride * source.PixelHeight)];
        source.CopyPixels(pixels, stride, 0);
        return SoftwareBitmap.CreateCopyFromBuffer(
            pixels.AsBuffer(),
            BitmapPixelFormat.Bgra8,
            source.PixelWidth,
            source.PixelHeight,
            BitmapAlphaMode.Premultiplied);
    }

    public void Dispose()
    {
        disposed = true;
        engine = null;
    }
}
