/*
 * Draws annotation layers (rectangles, ellipses, lines, arrows, freehand strokes, mosaic patches,
 * text and numbered step badges) with WPF drawing primitives, and flattens them with a base image
 * into one frozen bitmap. Composite is the export path: it picks the step layers that have text,
 * widens the canvas by a legend column, and grows the height to fit that legend. It then draws the
 * image, every layer through DrawLayer, and the legend. DrawLayer is public so other callers can
 * draw single layers, passing a mosaic provider and a flag that enlarges step badges. The last
 * three helpers map core colour and geometry types to WPF ones.
 */
using Clipture.Core.Annotations;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Clipture.App.Editor;

internal static class AnnotationRenderer
{
    /// <summary>
    /// Badge radius for exported images and the legend; the editing radius is used only when
    /// DrawLayer gets isEditingStep.
    /// </summary>
    internal const double StepBadgeRadius = 10;
    internal const double EditingStepBadgeRadius = 13;

    private const double StepLabelFontSize = 14;
    private const double EditingStepFontSize = 18;
    /// <summary>
    /// Width of the legend column; DrawLegend leaves 320 - 56 - 20 - 10 = 234 for text, the same
    /// wrap width RequiredLegendHeight measures with.
    /// </summary>
    private const double StepLegendWidth = 320;
    private static readonly Typeface TextTypeface = new("Segoe UI Variable Text, Segoe UI");
    private static readonly Typeface SemiboldTypeface = new(
        new FontFamily("Segoe UI Variable Text, Segoe UI"),
        FontStyles.Normal,
        FontWeights.SemiBold,
        FontStretches.Normal);

    public static BitmapSource Composite(BitmapSource baseImage, IReadOnlyList<AnnotationLayer> layers)
    {
        // Steps with blank text get no legend row and do not widen the output, though DrawLayer
        // still draws their badges on the image.
        var steps = layers.Where(layer => layer.Kind == AnnotationKind.Step && !string.IsNullOrWhiteSpace(layer.Text)).OrderBy(layer => layer.Number).ToArray();
        var legendHeight = steps.Length == 0 ? 0 : RequiredLegendHeight(steps);
        var outputWidth = baseImage.PixelWidth + (steps.Length == 0 ? 0 : (int)StepLegendWidth);
        // The legend may be taller than the image, e.g. a 200 px image with a legend needing 250.4
        // gives 251 rows of output.
        var outputHeight = Math.Max(baseImage.PixelHeight, (int)Math.Ceiling(legendHeight));
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.Fant);
        using (var drawing = visual.RenderOpen())
        {
            if (steps.Length > 0)
            {
                // The white fill sits under the legend column and any strip below the image; with
                // no steps the output is the image's own size and gets no fill.
                drawing.DrawRectangle(Brushes.White, null, new Rect(0, 0, outputWidth, outputHeight));
            }
            // The image is drawn at its pixel size, which matches the 96 DPI target below whatever
            // DPI the source carries.
            drawing.DrawImage(baseImage, new Rect(0, 0, baseImage.PixelWidth, baseImage.PixelHeight));
            // Layers are drawn in list order, so later ones cover earlier ones; mosaics here are
            // built from baseImage, so they pixelate the original pixels rather than earlier
            // annotations.
            foreach (var layer in layers)
            {
                DrawLayer(drawing, baseImage, layer);
            }
            if (steps.Length > 0)
            {
                DrawLegend(drawing, steps, new Rect(baseImage.PixelWidth, 0, StepLegendWidth, outputHeight));
            }
        }
        // At 96 DPI one device-independent unit equals one pixel, so the rects above map straight
        // to output pixels.
        var target = new RenderTargetBitmap(outputWidth, outputHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    public static void DrawLayer(DrawingContext drawing, BitmapSource baseImage, AnnotationLayer layer,
        Func<AnnotationLayer, BitmapSource?>? mosaicProvider = null, bool isEditingStep = false)
    {
        // The stroke width is at least 1 even when the style gives zero or less.
        var pen = new Pen(new SolidColorBrush(ToMediaColor(layer.Style.StrokeColor)), Math.Max(1, layer.Style.LineWidth))
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();

        switch (layer.Kind)
        {
            case AnnotationKind.Rectangle:
                drawing.DrawRoundedRectangle(null, pen, ToRect(layer.Rect), 2, 2);
                break;
            case AnnotationKind.Ellipse:
                drawing.DrawEllipse(null, pen, ToPoint(layer.Rect.Center), layer.Rect.Width / 2, layer.Rect.Height / 2);
                break;
            case AnnotationKind.Line:
                drawing.DrawLine(pen, ToPoint(layer.Start), ToPoint(layer.End));
                break;
            case AnnotationKind.Arrow:
                drawing.DrawLine(pen, ToPoint(layer.Start), ToPoint(layer.End));
                // Each head is an open, unfilled two-segment stroke from one wing through the tip
                // to the other wing.
                foreach (var head in AnnotationGeometry.ArrowHeads(layer.Start, layer.End, layer.Style.LineWidth))
                {
                    var figure = new StreamGeometry();
                    using (var context = figure.Open())
                    {
                        context.BeginFigure(ToPoint(head.Wing), false, false);
                        context.LineTo(ToPoint(head.Tip), true, false);
                        context.LineTo(ToPoint(head.OtherWing), true, false);
                    }
                    figure.Freeze();
                    drawing.DrawGeometry(null, pen, figure);
                }
                break;
            case AnnotationKind.Freehand:
                DrawPolyline(drawing, pen, layer.Points);
                break;
            case AnnotationKind.Mosaic:
                // A provider result is used first; if there is no provider or it returns null, the
                // region is rebuilt from baseImage on every call.
                var mosaic = mosaicProvider?.Invoke(layer) ?? CreateMosaicRegion(baseImage, layer.Rect, layer.Style.MosaicBlockSize);
                if (mosaic is not null)
                {
                    drawing.DrawImage(mosaic, ToRect(layer.Rect));
                    // A faint white border (alpha 72) outlines the pixelated area.
                    drawing.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(72, 255, 255, 255)), 1), ToRect(layer.Rect));
                }
                break;
            case AnnotationKind.Text:
                // Text is filled with the stroke colour brush.
                DrawText(drawing, layer.Text, layer.Rect, layer.Style.FontSize, pen.Brush!);
                break;
            case AnnotationKind.Step:
                var radius = isEditingStep ? EditingStepBadgeRadius : StepBadgeRadius;
                // The digit size is capped by the radius: editing gives min(18, 13 × 1.24) =
                // 16.12, otherwise min(14, 10 × 1.15) = 11.5.
                var numberSize = isEditingStep ? Math.Min(EditingStepFontSize, radius * 1.24) : Math.Min(StepLabelFontSize, radius * 1.15);
                DrawStepBadge(drawing, layer.Number, layer.Start, pen.Brush!, radius, numberSize);
                break;
        }
    }

    /// <summary>
    /// Returns a pixelated copy of the requested area, or null when the area falls outside the
    /// source.
    /// </summary>
    public static BitmapSource? CreateMosaicRegion(BitmapSource source, CanvasRect requested, double blockSize)
    {
        // Edges round outward and are clamped to the image, e.g. Left 10.6 and Right 20.2 become
        // columns 10 to 21.
        var left = Math.Clamp((int)Math.Floor(requested.Left), 0, source.PixelWidth);
        var top = Math.Clamp((int)Math.Floor(requested.Top), 0, source.PixelHeight);
        var right = Math.Clamp((int)Math.Ceiling(requested.Right), 0, source.PixelWidth);
        var bottom = Math.Clamp((int)Math.Ceiling(requested.Bottom), 0, source.PixelHeight);
        var width = right - left;
        var height = bottom - top;
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        // Formats other than Bgra32 and Pbgra32 are converted to Bgra32 so each pixel is four
        // bytes in B, G, R, A order, as the offsets below expect.
        var converted = source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Pbgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        // The buffer holds only the clipped region, so the stride is its width times four bytes.
        var stride = width * 4;
        var pixels = new byte[stride * height];
        converted.CopyPixels(new Int32Rect(left, top, width, height), pixels, stride, 0);

        // Blocks are at least 4 px, e.g. a size of 2.4 rounds to 2 and is raised to 4.
        var block = Math.Max(4, (int)Math.Round(blockSize));
        for (var yy = 0; yy < height; yy += block)
        {
            for (var xx = 0; xx < width; xx += block)
            {
                // Blocks at the right and bottom edges are cut short, e.g. width 10 with block 4
                // gives columns 0–3, 4–7 and 8–9.
                var maxY = Math.Min(yy + block, height);
                var maxX = Math.Min(xx + block, width);
                // Sums are long so large blocks of bytes cannot overflow.
                long blue = 0, green = 0, red = 0, alpha = 0;
                var count = (maxY - yy) * (maxX - xx);
                for (var y = yy; y < maxY; y++)
                {
                    for (var x = xx; x < maxX; x++)
                    {
                        var offset = y * stride + x * 4;
                        blue += pixels[offset];
                        green += pixels[offset + 1];
                        red += pixels[offset + 2];
                        alpha += pixels[offset + 3];
                    }
                }
                // Integer division truncates each channel mean toward zero.
                var mean = (
                    Blue: (byte)(blue / count),
                    Green: (byte)(green / count),
                    Red: (byte)(red / count),
                    Alpha: (byte)(alpha / count));
                for (var y = yy; y < maxY; y++)
                {
                    for (var x = xx; x < maxX; x++)
                    {
                        var offset = y * stride + x * 4;
                        pixels[offset] = mean.Blue;
                        pixels[offset + 1] = mean.Green;
                        pixels[offset + 2] = mean.Red;
                        pixels[offset + 3] = mean.Alpha;
                    }
                }
            }
        }

        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    private static void DrawPolyline(DrawingContext drawing, Pen pen, IReadOnlyList<CanvasPoint> points)
    {
        if (points.Count == 0)
        {
            return;
        }
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The figure is neither filled nor closed, so only the stroke is drawn.
            context.BeginFigure(ToPoint(points[0]), false, false);
            for (var index = 1; index < points.Count; index++)
            {
                context.LineTo(ToPoint(points[index]), true, false);
            }
        }
        geometry.Freeze();
        drawing.DrawGeometry(null, pen, geometry);
    }

    private static void DrawText(DrawingContext drawing, string text, CanvasRect rect, double fontSize, Brush brush)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        // Text wraps to the rect width; both limits are kept at 1 or more so an empty or inverted
        // rect still gives a valid layout size.
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            SemiboldTypeface, fontSize, brush, 1.0)
        {
            MaxTextWidth = Math.Max(1, rect.Width),
            MaxTextHeight = Math.Max(1, rect.Height),
            Trimming = TextTrimming.None
        };
        drawing.DrawText(formatted, new Point(rect.X, rect.Y));
    }

    private static void DrawStepBadge(DrawingContext drawing, int number, CanvasPoint center, Brush fill, double radius, double numberFontSize)
    {
        // The badge is a filled circle with no outline, in the layer's stroke colour.
        drawing.DrawEllipse(fill, null, ToPoint(center), radius, radius);
        var formatted = new FormattedText(number.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, TextTypeface, numberFontSize, Brushes.White, 1.0)
        {
            TextAlignment = TextAlignment.Center
        };
        // Centre alignment with no MaxTextWidth centres the line on the origin's x, and the
        // measured height centres it on y, so any number of digits sits in the middle of the circle.
        drawing.DrawText(formatted, new Point(center.X, center.Y - formatted.Height / 2));
    }

    private static void DrawLegend(DrawingContext drawing, IReadOnlyList<AnnotationLayer> steps, Rect frame)
    {
        // Rows start 24 below the top; badges are centred 28 + radius from the left edge and text
        // starts 20 past that centre.
        var y = frame.Top + 24;
        var textX = frame.Left + 28 + 20 + StepBadgeRadius;
        var textWidth = frame.Width - 56 - 20 - StepBadgeRadius;
        foreach (var step in steps)
        {
            var fill = new SolidColorBrush(ToMediaColor(step.Style.StrokeColor));
            fill.Freeze();
            var text = new FormattedText(step.Text.Trim(), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                SemiboldTypeface, StepLabelFontSize, new SolidColorBrush(Color.FromRgb(15, 15, 15)), 1.0)
            { MaxTextWidth = textWidth };
            // Rows are at least 20 tall so a badge fits even beside short text, and rows are
            // spaced 12 apart.
            var rowHeight = Math.Max(20, text.Height);
            // Rows that would cross the 12 px bottom margin are dropped; with a frame sized by
            // RequiredLegendHeight every row fits, since both measure the same text at the same
            // width.
            if (y + rowHeight > frame.Bottom - 12)
            {
                break;
            }
            var center = new CanvasPoint(frame.Left + 28 + StepBadgeRadius, y + rowHeight / 2);
            // Legend digits use 11.5, the same size the normal badge rule gives for radius 10.
            DrawStepBadge(drawing, step.Number, center, fill, StepBadgeRadius, Math.Min(StepLabelFontSize, 11.5));
            drawing.DrawText(text, new Point(textX, y + (rowHeight - text.Height) / 2));
            y += rowHeight + 12;
        }
    }

    private static double RequiredLegendHeight(IReadOnlyList<AnnotationLayer> steps)
    {
        // The starting 36 covers the legend's 24 top and 12 bottom margins.
        var height = 36.0;
        foreach (var step in steps)
        {
            var text = new FormattedText(step.Text.Trim(), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                SemiboldTypeface, StepLabelFontSize, Brushes.Black, 1.0) { MaxTextWidth = 234 };
            height += Math.Max(20, text.Height) + 12;
        }
        return height;
    }

    /// <summary>
    /// Core colours are RGBA while WPF takes alpha first, so the channels are reordered here.
    /// </summary>
    public static Color ToMediaColor(RgbaColor color) => Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
    public static Rect ToRect(CanvasRect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);
    public static Point ToPoint(CanvasPoint point) => new(point.X, point.Y);
}
