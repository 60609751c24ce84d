using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Clipture.Core.Geometry;
using Clipture.Platform.Windows.Interop;

namespace Clipture.Platform.Windows.Capture;

/// <summary>
/// Copies screen pixels with GDI. The process is per-monitor DPI aware, so every rect is in
/// physical pixels.
/// </summary>
public sealed class DesktopCaptureService
{
    /// <summary>The rect of all monitors together.</summary>
    public PixelRect VirtualScreenBounds => new(
        NativeMethods.GetSystemMetrics(NativeMethods.SmXVirtualScreen),
        NativeMethods.GetSystemMetrics(NativeMethods.SmYVirtualScreen),
        NativeMethods.GetSystemMetrics(NativeMethods.SmCxVirtualScreen),
        NativeMethods.GetSystemMetrics(NativeMethods.SmCyVirtualScreen));

    public FrozenDesktopFrame CaptureVirtualDesktop()
    {
        var bounds = VirtualScreenBounds;
        return new FrozenDesktopFrame(CaptureRegion(bounds), bounds);
    }

    public BitmapSource CaptureRegion(PixelRect region)
    {
        if (region.IsEmpty)
        {
            throw new ArgumentOutOfRangeException(nameof(region), "选中的截图区域为空。");
        }

        var screen = NativeMethods.GetDC(0);
        var memory = NativeMethods.CreateCompatibleDC(screen);
        var bitmap = NativeMethods.CreateCompatibleBitmap(screen, region.Width, region.Height);
        try
        {
            if (memory == 0 || bitmap == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var previous = NativeMethods.SelectObject(memory, bitmap);
            var copied = NativeMethods.BitBlt(
                memory, 0, 0, region.Width, region.Height,
                screen, region.Left, region.Top,
                NativeMethods.SrcCopy | NativeMethods.CaptureBlt);
            var error = Marshal.GetLastWin32Error();
            NativeMethods.SelectObject(memory, previous);
            if (!copied)
            {
                throw new Win32Exception(error);
            }

            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally
        {
            if (bitmap != 0)
            {
                NativeMethods.DeleteObject(bitmap);
            }

            if (memory != 0)
            {
                NativeMethods.DeleteDC(memory);
            }

            NativeMethods.ReleaseDC(0, screen);
        }
    }
}
