/*
 * Holds one BGRA32 image as rows stored back to back with no padding, so a pixel's bytes start at
 * y × Stride + x × 4. The constructor checks that the array length matches the dimensions, and
 * CropRows uses that layout to cut out a band of rows with one block copy.
 */
namespace Clipture.Core.Scrolling;

/// <summary>Immutable tightly packed BGRA raster. Stride is always Width × 4.</summary>
public sealed class BgraFrame
{
    public BgraFrame(int width, int height, byte[] pixels)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        ArgumentNullException.ThrowIfNull(pixels);
        // The checked product throws OverflowException for huge dimensions instead of wrapping to
        // a small length that could falsely match.
        if (pixels.Length != checked(width * height * 4))
            throw new ArgumentException("Pixel storage must be tightly packed BGRA32 data.", nameof(pixels));
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride => checked(Width * 4);
    public byte[] Pixels { get; }

    public BgraFrame CropRows(int top, int height)
    {
        if (top < 0 || height <= 0 || top + height > Height) throw new ArgumentOutOfRangeException(nameof(height));
        var crop = new byte[checked(Stride * height)];
        // Because rows are contiguous, the band is one block; e.g. width 10, top 2, height 3
        // copies 120 bytes starting at byte 80.
        Buffer.BlockCopy(Pixels, checked(top * Stride), crop, 0, crop.Length);
        return new BgraFrame(Width, height, crop);
    }
}
