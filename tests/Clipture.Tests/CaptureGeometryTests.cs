using Clipture.Core.Capture;
using Clipture.Core.Geometry;

namespace Clipture.Tests;

public class CaptureGeometryTests
{
    /// <summary>
    /// The window spans x 100–200 and y 100–150. The popup reaches down to y 200, and the
    /// zero-width surface is empty.
    /// </summary>
    private static readonly WindowCandidate Window = new(1, "Editor", "app", new PixelRect(100, 100, 100, 50), 0)
    {
        TransientSurfaces = [new PixelRect(150, 140, 40, 60), new PixelRect(0, 0, 0, 10)]
    };

    [Fact]
    public void PresentationPaddingGrowsOnlyTheWindowFrame()
    {
        // Padding 10 grows only the window, from (100, 100, 100, 50) to (90, 90, 120, 70). The
        // popup keeps its size, and the empty surface is dropped.
        Assert.Equal([new PixelRect(90, 90, 120, 70), new PixelRect(150, 140, 40, 60)], WindowCaptureGeometry.PresentationFrames(Window, 10));
        // Union of x 90–210 and y 90–200, where the popup's bottom edge sets the height of 110.
        Assert.Equal(new PixelRect(90, 90, 120, 110), WindowCaptureGeometry.PresentationBounds(Window, 10));
        Assert.Equal(new PixelRect(100, 100, 100, 100), WindowCaptureGeometry.ContentBounds(Window));
        // (160, 190) is in the popup below the window. (120, 190) is below the window and left of
        // the popup.
        Assert.True(WindowCaptureGeometry.Contains(Window, new PixelPoint(160, 190)));
        Assert.False(WindowCaptureGeometry.Contains(Window, new PixelPoint(120, 190)));
    }

    [Fact]
    public void CombinedBoundsSkipEmptyFrames()
    {
        var empty = new WindowCandidate(2, "Hidden", "app", new PixelRect(0, 0, 0, 0), 1);
        var other = new WindowCandidate(3, "Other", "app", new PixelRect(400, 300, 50, 50), 2);

        // The content spans x 100–450 and y 100–350. If the empty frame at the origin were
        // counted, the union would start at 0.
        Assert.Equal(new PixelRect(100, 100, 350, 250), WindowCaptureGeometry.CombinedBounds([Window, empty, other], false, 10));
        Assert.Equal(new PixelRect(90, 90, 370, 270), WindowCaptureGeometry.CombinedBounds([Window, other], true, 10));
        Assert.True(WindowCaptureGeometry.CombinedBounds([empty], true, 0).IsEmpty);
    }

    [Fact]
    public void ClampKeepsRectsInsideTheBounds()
    {
        var bounds = new PixelRect(-1920, 0, 3840, 1080);

        // x -1950..-1900 is cut to -1920..-1900 (width 20), and y 1000..1200 is cut to 1000..1080
        // (height 80).
        Assert.Equal(new PixelRect(-1920, 1000, 20, 80), new PixelRect(-1950, 1000, 50, 200).Clamp(bounds));
        // A rect wholly right of the bounds collapses to zero width at the right edge and keeps
        // its y range.
        Assert.Equal(new PixelRect(1920, 10, 0, 10), new PixelRect(2000, 10, 10, 10).Clamp(bounds));
        Assert.Equal(new PixelRect(5, 5, 10, 20), PixelRect.FromPoints(new PixelPoint(15, 25), new PixelPoint(5, 5)));
    }

    [Fact]
    public void ScrollingToolbarSwapsItsFirstItemWithThePauseState()
    {
        var running = CaptureToolbarItems.Scrolling(false);
        var paused = CaptureToolbarItems.Scrolling(true);

        Assert.Equal(CaptureToolbarItemId.ScrollPause, running[0].Id);
        Assert.Equal(CaptureToolbarItemId.ScrollResume, paused[0].Id);
        Assert.True(paused[0].DisplaysTitle);
        Assert.False(paused[0].IsDestructive);
        // Skip(1) yields exactly Cancel and Complete, so the divider flag sits on the Cancel item
        // itself.
        Assert.Equal([CaptureToolbarItemId.Cancel, CaptureToolbarItemId.Complete], paused.Skip(1).Select(item => item.Id));
        Assert.True(paused[1].IsDivider);
        Assert.Equal("完成并复制长截图  Enter", paused[2].ToolTip);
    }
}
