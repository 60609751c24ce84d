/*
 * Holds a scroll target's vertical position, view size and bottom flag; Unavailable sets percent
 * -1 and IsAvailable false.
 */
namespace Clipture.Platform.Windows.Capture;

public readonly record struct ScrollTargetState(
    double VerticalPercent,
    double VerticalViewSize,
    bool IsAtBottom,
    bool IsAvailable = true)
{
    public static ScrollTargetState Unavailable => new(-1, 0, false, false);
}
