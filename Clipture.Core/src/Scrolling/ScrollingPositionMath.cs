/*
 * Converts between scroll positions given as percentages and rows of movement, treating viewSize
 * as the visible percentage of the content (strictly between 0 and 100).
 */
namespace Clipture.Core.Scrolling;

public static class ScrollingPositionMath
{
    public const double PageFraction = 0.72;

    /// <summary>
    /// Requests 0.72 rows of a 1-row viewport, a step of 72*viewSize/(100-viewSize) percent, which
    /// is 18 for viewSize 20.
    /// </summary>
    public static double? NextPercent(double currentPercent, double viewSize)
    {
        return NextPercent(currentPercent, viewSize, 1, PageFraction);
    }

    public static double? NextPercent(
        double currentPercent,
        double viewSize,
        int viewportHeight,
        double requestedRows)
    {
        if (!IsValid(currentPercent, viewSize) ||
            currentPercent >= 99.8 ||
            viewportHeight <= 0 ||
            requestedRows <= 0)
        {
            return null;
        }

        const double precision = 100;
        // Scrollable distance in rows: 800 rows at viewSize 20 give 3200, so 576 requested rows
        // make an 18% step. Steps are at least 0.5% and stop at 100, and positions from 99.8% up
        // return null.
        var rowsPerScrollPercent =
            (viewportHeight * (precision - viewSize)) / viewSize;
        var percentDelta = requestedRows / rowsPerScrollPercent * precision;
        return Math.Min(100, currentPercent + Math.Max(0.5, percentDelta));
    }

    public static int? EstimateMovedRows(
        double beforePercent,
        double afterPercent,
        double viewSize,
        int viewportHeight)
    {
        if (!IsValid(beforePercent, viewSize) ||
            afterPercent < 0 ||
            afterPercent <= beforePercent + 0.01 ||
            viewportHeight <= 0)
        {
            return null;
        }

        const double precision = 100;
        var rowsPerScrollPercent =
            (viewportHeight * (precision - viewSize)) / viewSize;
        // Inverse of NextPercent: 18% of 3200 rows gives 576. The result is kept between 2 and the
        // viewport height minus 2, and null is returned unless the position advanced by more than
        // 0.01.
        var rows = (int)Math.Round(
            rowsPerScrollPercent * (afterPercent - beforePercent) / precision);
        return Math.Clamp(rows, 2, Math.Max(2, viewportHeight - 2));
    }

    private static bool IsValid(double percent, double viewSize)
    {
        return percent >= 0 && percent <= 100 && viewSize > 0 && viewSize < 100;
    }
}
