/*
 * Positions the capture chrome (toolbar, size badge, colour palette and pin button) on a canvas
 * around a selection rect, keeping each element inside the canvas by a margin. It also maps
 * physical screen pixels to layout units through the window's DPI scale. Each placement measures
 * the element at unconstrained size, works out a preferred spot, tries fallbacks, and then clamps
 * the result into the canvas. PlacePalette reads the toolbar's canvas position, so the toolbar has
 * to be placed before the palette.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Clipture.Core.Geometry;

namespace Clipture.App;

internal static class CaptureChromeLayout
{
    /// <summary>
    /// Gap kept between the toolbar or palette and the canvas edges; the badge and the pin button
    /// use a fixed 8 instead.
    /// </summary>
    private const double ScreenMargin = 12;
    private const double SelectionGap = 12;

    public static void PlaceToolbar(
        FrameworkElement toolbar,
        Rect selection,
        double canvasWidth,
        double canvasHeight)
    {
        var size = Measure(toolbar);
        var width = size.Width;
        var height = size.Height;
        // Centres the toolbar on the selection. For example, a selection with left 100 and width
        // 400 and a toolbar 200 wide gives 100 + 100 = 200, which is then clamped to [12,
        // canvasWidth - 212].
        var left = Clamp(selection.Left + (selection.Width - width) / 2, ScreenMargin, canvasWidth - width - ScreenMargin);
        var below = selection.Bottom + SelectionGap;
        var above = selection.Top - height - SelectionGap;
        // Below the selection is preferred. Above is used only if it fits and the selection is
        // under 82% of the canvas height; otherwise the toolbar sits at the bottom edge over the
        // selection. With a canvas 1000 high and a toolbar 40 high, below fits while
        // selection.Bottom <= 936.
        var top = below + height <= canvasHeight - ScreenMargin
            ? below
            : above >= ScreenMargin && selection.Height < canvasHeight * 0.82
                ? above
                : canvasHeight - height - ScreenMargin;

        Canvas.SetLeft(toolbar, left);
        Canvas.SetTop(toolbar, Clamp(top, ScreenMargin, canvasHeight - height - ScreenMargin));
    }

    /// <summary>
    /// Clamps a requested origin, such as one from a drag, so the toolbar stays within the margins;
    /// the result is meant for PlaceToolbarAt.
    /// </summary>
    public static Point ConstrainToolbarOrigin(FrameworkElement toolbar, Point requested, double canvasWidth, double canvasHeight)
    {
        var size = Measure(toolbar);

        return new Point(
            Clamp(requested.X, ScreenMargin, canvasWidth - size.Width - ScreenMargin),
            Clamp(requested.Y, ScreenMargin, canvasHeight - size.Height - ScreenMargin)
        );
    }

    /// <summary>
    /// Applies the point unchanged with no clamping.
    /// </summary>
    public static void PlaceToolbarAt(FrameworkElement toolbar, Point origin)
    {
        Canvas.SetLeft(toolbar, origin.X);
        Canvas.SetTop(toolbar, origin.Y);
    }

    public static void PlaceSizeBadge(
        FrameworkElement badge,
        Rect selection,
        double canvasWidth,
        double canvasHeight)
    {
        badge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = badge.DesiredSize.Width;
        var height = badge.DesiredSize.Height;
        var left = Clamp(selection.Left, 8, canvasWidth - width - 8);
        var above = selection.Top - height - 7;
        // The badge goes 7 above the selection. If that lands within 8 of the canvas top, it moves
        // inside the selection at top + 8, or higher for a short selection. For example, top 5 and
        // height 20 give above -22, so top becomes min(Bottom - 28, 13).
        var top = above >= 8 ? above : Math.Min(selection.Bottom - height - 8, selection.Top + 8);

        Canvas.SetLeft(badge, left);
        Canvas.SetTop(badge, Clamp(top, 8, canvasHeight - height - 8));
    }

    public static void PlacePalette(
        FrameworkElement palette,
        FrameworkElement toolbar,
        double canvasWidth,
        double canvasHeight)
    {
        palette.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = palette.DesiredSize.Width;
        var height = palette.DesiredSize.Height;
        // Reads the toolbar's current canvas position, so PlaceToolbar or PlaceToolbarAt must have
        // run first.
        var toolbarLeft = Canvas.GetLeft(toolbar);
        var toolbarTop = Canvas.GetTop(toolbar);
        // ActualWidth is 0 before the toolbar's first layout pass, so the measured size stands in
        // until then.
        var toolbarWidth = toolbar.ActualWidth > 0 ? toolbar.ActualWidth : toolbar.DesiredSize.Width;
        var toolbarHeight = toolbar.ActualHeight > 0 ? toolbar.ActualHeight : toolbar.DesiredSize.Height;
        var left = Clamp(toolbarLeft + (toolbarWidth - width) / 2, ScreenMargin, canvasWidth - width - ScreenMargin);
        var above = toolbarTop - height - 7;
        var below = toolbarTop + toolbarHeight + 7;
        // Above the toolbar by 7 is preferred; below it is the fallback.
        var top = above >= ScreenMargin ? above : below;

        Canvas.SetLeft(palette, left);
        Canvas.SetTop(palette, Clamp(top, ScreenMargin, canvasHeight - height - ScreenMargin));
    }

    public static void PlacePinButton(
        FrameworkElement button,
        Rect selection,
        double canvasWidth,
        double canvasHeight)
    {
        button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = button.ActualWidth > 0 ? button.ActualWidth : button.DesiredSize.Width;
        var height = button.ActualHeight > 0 ? button.ActualHeight : button.DesiredSize.Height;
        var right = selection.Right + SelectionGap;
        var left = selection.Left - SelectionGap - width;
        // Right of the selection is preferred, then left of it; if neither fits, the button goes
        // just inside the selection's right edge.
        var requestedLeft = right + width <= canvasWidth - 8
            ? right
            : left >= 8
                ? left
                : selection.Right - width - 8;
        // Centres the button vertically on the selection's top edge.
        var requestedTop = selection.Top - height / 2;

        Canvas.SetLeft(button, Clamp(requestedLeft, 8, canvasWidth - width - 8));
        Canvas.SetTop(button, Clamp(requestedTop, 8, canvasHeight - height - 8));
    }

    /// <summary>
    /// Lays the window over a rect of physical screen pixels, converted with the window's own DPI
    /// scale, which it returns.
    /// </summary>
    public static double CoverScreenPixels(Window window, PixelRect bounds)
    {
        // The X scale is used for both axes.
        var scale = VisualTreeHelper.GetDpi(window).DpiScaleX;
        window.Left = bounds.Left / scale;
        window.Top = bounds.Top / scale;
        window.Width = bounds.Width / scale;
        window.Height = bounds.Height / scale;
        return scale;
    }

    /// <summary>
    /// A rect of physical screen pixels in the layout units of a canvas that covers origin.
    /// </summary>
    public static Rect ToLayout(PixelRect rect, PixelRect origin, double scale) => new(
        (rect.Left - origin.Left) / scale,
        (rect.Top - origin.Top) / scale,
        rect.Width / scale,
        rect.Height / scale);

    private static double Clamp(double value, double minimum, double maximum)
    {
        // If the element is larger than the space between the margins, the range is empty and the
        // element is pinned to the minimum. Math.Clamp would throw when minimum > maximum.
        return maximum <= minimum ? minimum : Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// Takes the larger of the explicit Width/Height and the desired size, so an element whose
    /// explicit size exceeds its content is clamped by its full footprint. NaN means the size is
    /// Auto.
    /// </summary>
    private static Size Measure(FrameworkElement element)
    {
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return new Size(
            double.IsNaN(element.Width) ? element.DesiredSize.Width : Math.Max(element.Width, element.DesiredSize.Width),
            double.IsNaN(element.Height) ? element.DesiredSize.Height : Math.Max(element.Height, element.DesiredSize.Height)
        );
    }
}
