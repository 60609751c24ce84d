/*
 * Works out the pixel rectangles a window capture covers: the window's bounds plus its non-empty
 * transient surfaces. For presentation framing, only the main bounds are padded. The bounds
 * methods union these frames for one window or for many.
 */
using Clipture.Core.Geometry;

namespace Clipture.Core.Capture;

public static class WindowCaptureGeometry
{
    public static IReadOnlyList<PixelRect> ContentFrames(WindowCandidate window)
    {
        var frames = new List<PixelRect> { window.Bounds };
        frames.AddRange(window.TransientSurfaces.Where(frame => !frame.IsEmpty));
        return frames.AsReadOnly();
    }

    public static IReadOnlyList<PixelRect> PresentationFrames(WindowCandidate window, int padding)
    {
        // Padding applies only to the main bounds; transient surfaces keep their exact size.
        var frames = new List<PixelRect> { Inflate(window.Bounds, padding) };
        frames.AddRange(window.TransientSurfaces.Where(frame => !frame.IsEmpty));
        return frames.AsReadOnly();
    }

    public static PixelRect ContentBounds(WindowCandidate window) => Union(ContentFrames(window));
    public static PixelRect PresentationBounds(WindowCandidate window, int padding) => Union(PresentationFrames(window, padding));

    public static PixelRect CombinedBounds(
        IEnumerable<WindowCandidate> windows,
        bool includesPresentation,
        int padding)
    {
        return Union(windows.SelectMany(window => includesPresentation
            ? PresentationFrames(window, padding)
            : ContentFrames(window)));
    }

    public static bool Contains(WindowCandidate window, PixelPoint point) =>
        window.Bounds.Contains(point) || window.TransientSurfaces.Any(frame => frame.Contains(point));

    /// <summary>
    /// Grows each side by amount, so (10, 20, 100×50) inflated by 4 becomes (6, 16, 108×58). A
    /// negative amount shrinks the rect. The checked size arithmetic throws OverflowException
    /// rather than wrapping.
    /// </summary>
    public static PixelRect Inflate(PixelRect rect, int amount) =>
        new(
            rect.Left - amount,
            rect.Top - amount,
            checked(rect.Width + amount * 2),
            checked(rect.Height + amount * 2));

    private static PixelRect Union(IEnumerable<PixelRect> frames)
    {
        // Empty frames are skipped, and the result stays default when no frame is non-empty.
        var result = default(PixelRect);
        foreach (var frame in frames.Where(frame => !frame.IsEmpty))
            result = PixelRect.Union(result, frame);
        return result;
    }
}
