/*
 * Keeps a captured desktop bitmap with its absolute pixel bounds, and cuts frozen crops from it
 * after clamping each request to the frame.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media.Imaging;
using Clipture.Core.Geometry;

namespace Clipture.Platform.Windows.Capture;

public sealed record FrozenDesktopFrame(BitmapSource Bitmap, PixelRect PixelBounds)
{
    public BitmapSource Crop(PixelRect absoluteBounds)
    {
        var intersection = absoluteBounds.Clamp(PixelBounds);
        if (intersection.IsEmpty)
        {
            throw new ArgumentOutOfRangeException(nameof(absoluteBounds), "选中的截图区域为空。");
        }

        // Subtracting the frame origin turns absolute coordinates into bitmap pixels, so a frame
        // at Left -1920 and a region at Left -1800 give an offset of 120.
        var crop = new CroppedBitmap(
            Bitmap,
            new System.Windows.Int32Rect(
                intersection.Left - PixelBounds.Left,
                intersection.Top - PixelBounds.Top,
                intersection.Width,
                intersection.Height));
        crop.Freeze();
        return crop;
    }
}
