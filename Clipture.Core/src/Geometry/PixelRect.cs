/*
 * Immutable integer rectangle stored as origin plus size, with exclusive right and bottom edges,
 * half-open containment, clamping into bounds, and construction from two corners or as a union.
 */
namespace Clipture.Core.Geometry;

public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Left => X;
    public int Top => Y;
    /// <summary>
    /// Checked arithmetic throws OverflowException instead of wrapping when X + Width passes
    /// int.MaxValue.
    /// </summary>
    public int Right => checked(X + Width);
    public int Bottom => checked(Y + Height);
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public bool Contains(PixelPoint point)
    {
        return point.X >= Left && point.X < Right && point.Y >= Top && point.Y < Bottom;
    }

    /// <summary>
    /// Each edge is pinned into bounds on its own, so a rect lying wholly outside collapses to zero
    /// width or height on the nearest bounds edge.
    /// </summary>
    public PixelRect Clamp(PixelRect bounds)
    {
        var left = Math.Clamp(Left, bounds.Left, bounds.Right);
        var top = Math.Clamp(Top, bounds.Top, bounds.Bottom);
        var right = Math.Clamp(Right, bounds.Left, bounds.Right);
        var bottom = Math.Clamp(Bottom, bounds.Top, bounds.Bottom);
        return new PixelRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>
    /// Corners may come in any order, and the larger coordinates become the exclusive Right and
    /// Bottom: (5,5) and (2,8) give X 2, Y 5, width 3, height 3.
    /// </summary>
    public static PixelRect FromPoints(PixelPoint first, PixelPoint second)
    {
        var left = Math.Min(first.X, second.X);
        var top = Math.Min(first.Y, second.Y);
        var right = Math.Max(first.X, second.X);
        var bottom = Math.Max(first.Y, second.Y);
        return new PixelRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// An empty operand is ignored rather than stretching the union toward its origin; if both are
    /// empty, second is returned.
    /// </summary>
    public static PixelRect Union(PixelRect first, PixelRect second)
    {
        if (first.IsEmpty)
        {
            return second;
        }

        if (second.IsEmpty)
        {
            return first;
        }

        var left = Math.Min(first.Left, second.Left);
        var top = Math.Min(first.Top, second.Top);
        var right = Math.Max(first.Right, second.Right);
        var bottom = Math.Max(first.Bottom, second.Bottom);
        return new PixelRect(left, top, right - left, bottom - top);
    }
}
