using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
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
        return string.Join("\n", result.Lines.Select(line => JoinWords(line.Words)));
    }

    /// <summary>
    /// The engine gives each CJK character as a word of its own, so a space goes only where
    /// neither side of the join is CJK: "你好世界" stays whole and "hello world" keeps its space.
    /// </summary>
    private static string JoinWords(IEnumerable<OcrWord> words)
    {
        var text = new StringBuilder();
        string? previous = null;
        foreach (var word in words.Select(word => word.Text).Where(word => word.Length > 0))
        {
            if (previous is not null)
            {
                Rune.DecodeLastFromUtf16(previous, out var last, out _);
                Rune.DecodeFromUtf16(word, out var first, out _);
                if (!IsCjk(last) && !IsCjk(first))
                {
                    text.Append(' ');
                }
            }

            text.Append(word);
            previous = word;
        }

        return text.ToString();
    }

    /// <summary>
    /// Hangul jamo; radicals, CJK punctuation, kana, bopomofo and ideographs (U+2E80 to U+9FFF);
    /// hangul syllables, compatibility ideographs and forms, full-width forms, and the ideograph
    /// planes.
    /// </summary>
    private static bool IsCjk(Rune rune) => rune.Value is
        >= 0x1100 and <= 0x11FF or
        >= 0x2E80 and <= 0x9FFF or
        >= 0xAC00 and <= 0xD7AF or
        >= 0xF900 and <= 0xFAFF or
        >= 0xFE30 and <= 0xFE4F or
        >= 0xFF00 and <= 0xFFEF or
        >= 0x20000 and <= 0x3FFFF;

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
