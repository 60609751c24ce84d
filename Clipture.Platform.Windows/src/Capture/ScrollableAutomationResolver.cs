/*
 * Finds, through UI Automation, the nearest vertically scrolling element above the centre of a
 * capture region, and keeps its scroll pattern and viewport height as shared state. ReadState and
 * TrySetVerticalPercent act only on that stored pattern, so Resolve must run first; until it
 * succeeds they report unavailable or false.
 */
using System.Windows.Automation;
using Clipture.Core.Geometry;

namespace Clipture.Platform.Windows.Capture;

/// <summary>
/// Finds, through UI Automation, the vertically scrolling element under a capture region and
/// drives its scroll position.
/// </summary>
public sealed class ScrollableAutomationResolver
{
    /// <summary>
    /// ReadState counts any percent from this value up as the bottom, so 99.9 counts as reached.
    /// </summary>
    private const double BottomPercent = 99.8;
    private ScrollPattern? scroll;

    /// <summary>
    /// The scrolled element's visible height in physical pixels, which its scroll percentages
    /// are measured against.
    /// </summary>
    public int ViewportHeight { get; private set; }

    public bool Resolve(PixelRect region)
    {
        // Cleared first, so a failed search leaves ReadState unavailable rather than pointing at
        // an element found for an earlier region.
        scroll = null;
        try
        {
            // Halves are taken in floating point, so a region with Left 100 and Width 301 is
            // probed at x 250.5.
            var element = AutomationElement.FromPoint(new System.Windows.Point(
                region.Left + region.Width / 2.0,
                region.Top + region.Height / 2.0));
            // Walks up from the element under the centre to the nearest one that scrolls
            // vertically.
            while (element is not null && element != AutomationElement.RootElement)
            {
                if (element.TryGetCurrentPattern(ScrollPattern.Pattern, out var pattern) &&
                    pattern is ScrollPattern candidate &&
                    candidate.Current.VerticallyScrollable)
                {
                    scroll = candidate;
                    // Rounded to whole pixels, so a height of 612.6 gives 613.
                    ViewportHeight = (int)Math.Round(element.Current.BoundingRectangle.Height);
                    return true;
                }

                element = TreeWalker.ControlViewWalker.GetParent(element);
            }
        }
        catch (ElementNotAvailableException)
        {
        }

        return false;
    }

    public ScrollTargetState ReadState()
    {
        if (scroll is null)
        {
            return ScrollTargetState.Unavailable;
        }

        try
        {
            var current = scroll.Current;
            if (!current.VerticallyScrollable)
            {
                return ScrollTargetState.Unavailable;
            }

            return new ScrollTargetState(
                current.VerticalScrollPercent,
                current.VerticalViewSize,
                current.VerticalScrollPercent >= BottomPercent);
        }
        catch (ElementNotAvailableException)
        {
            // Dropped, so later calls report unavailable or false without touching the vanished
            // element until Resolve runs again.
            scroll = null;
            return ScrollTargetState.Unavailable;
        }
    }

    public bool TrySetVerticalPercent(double percent)
    {
        if (scroll is null)
        {
            return false;
        }

        try
        {
            // NoScroll leaves the horizontal position unchanged; the clamp turns 104 into 100 and
            // -3 into 0.
            scroll.SetScrollPercent(ScrollPattern.NoScroll, Math.Clamp(percent, 0, 100));
            return true;
        }
        catch (Exception exception) when (exception is ElementNotAvailableException or InvalidOperationException or ArgumentException)
        {
            // On failure AutoScroll records no expected row count for the next frame.
            return false;
        }
    }
}
