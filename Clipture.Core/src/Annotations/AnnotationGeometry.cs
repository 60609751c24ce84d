namespace Clipture.Core.Annotations;

public readonly record struct CanvasVector(double X, double Y);

public readonly record struct CanvasPoint(double X, double Y)
{
    public static CanvasPoint operator +(CanvasPoint point, CanvasVector offset) =>
        new(point.X + offset.X, point.Y + offset.Y);
}

public readonly record struct CanvasRect(double X, double Y, double Width, double Height)
{
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public CanvasPoint Center => new(X + Width / 2, Y + Height / 2);

    public CanvasRect Translate(CanvasVector offset) => this with { X = X + offset.X, Y = Y + offset.Y };

    public static CanvasRect FromPoints(CanvasPoint first, CanvasPoint second) => FromPoints([first, second]);

    /// <summary>
    /// The bounds of all points; an empty list gives the default rect.
    /// </summary>
    public static CanvasRect FromPoints(IReadOnlyList<CanvasPoint> points)
    {
        if (points.Count == 0) return default;
        var left = points.Min(point => point.X);
        var top = points.Min(point => point.Y);
        return new CanvasRect(left, top, points.Max(point => point.X) - left, points.Max(point => point.Y) - top);
    }
}

public static class AnnotationGeometry
{
    private const double StepRadius = 10;
    private const double ArrowHeadAngle = Math.PI / 6;

    /// <summary>
    /// Outlined shapes and strokes are hit within tolerance plus half their line width; Mosaic and
    /// Text anywhere inside their rect grown by tolerance; a Step within its badge radius.
    /// </summary>
    public static bool HitTest(AnnotationLayer layer, CanvasPoint point, double tolerance)
    {
        var reach = tolerance + layer.Style.LineWidth / 2;
        return layer.Kind switch
        {
            AnnotationKind.Rectangle => DistanceToRectOutline(layer.Rect, point) <= reach,
            AnnotationKind.Ellipse => DistanceToEllipse(layer.Rect, point) <= reach,
            AnnotationKind.Mosaic or AnnotationKind.Text =>
                point.X >= layer.Rect.Left - tolerance && point.X <= layer.Rect.Right + tolerance &&
                point.Y >= layer.Rect.Top - tolerance && point.Y <= layer.Rect.Bottom + tolerance,
            AnnotationKind.Line or AnnotationKind.Arrow => DistanceToSegment(point, layer.Start, layer.End) <= reach,
            AnnotationKind.Freehand => layer.Points.Count == 1
                ? Distance(point, layer.Points[0]) <= reach
                : layer.Points.Zip(layer.Points.Skip(1)).Any(pair => DistanceToSegment(point, pair.First, pair.Second) <= reach),
            AnnotationKind.Step => Distance(point, layer.Start) <= StepRadius + tolerance,
            _ => false
        };
    }

    /// <summary>
    /// One (wing, tip, wing) triple per head with the tip at end; the wings lengthen with the line
    /// width. A zero-length arrow has no direction and so no head.
    /// </summary>
    public static IReadOnlyList<(CanvasPoint Wing, CanvasPoint Tip, CanvasPoint OtherWing)> ArrowHeads(CanvasPoint start, CanvasPoint end, double lineWidth)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        if (dx == 0 && dy == 0) return [];
        var angle = Math.Atan2(dy, dx);
        var length = 10 + Math.Max(1, lineWidth) * 3;
        CanvasPoint Wing(double side) => new(
            end.X - length * Math.Cos(angle + side * ArrowHeadAngle),
            end.Y - length * Math.Sin(angle + side * ArrowHeadAngle));
        return [(Wing(-1), end, Wing(1))];
    }

    private static double Distance(CanvasPoint first, CanvasPoint second) =>
        Math.Sqrt((first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y));

    private static double DistanceToSegment(CanvasPoint point, CanvasPoint start, CanvasPoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared == 0) return Distance(point, start);
        var t = Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared, 0, 1);
        return Distance(point, new CanvasPoint(start.X + t * dx, start.Y + t * dy));
    }

    private static double DistanceToRectOutline(CanvasRect rect, CanvasPoint point)
    {
        var outsideX = Math.Max(Math.Max(rect.Left - point.X, point.X - rect.Right), 0);
        var outsideY = Math.Max(Math.Max(rect.Top - point.Y, point.Y - rect.Bottom), 0);
        if (outsideX > 0 || outsideY > 0) return Math.Sqrt(outsideX * outsideX + outsideY * outsideY);
        return Math.Min(Math.Min(point.X - rect.Left, rect.Right - point.X), Math.Min(point.Y - rect.Top, rect.Bottom - point.Y));
    }

    /// <summary>
    /// Measured along the ray from the centre, which is exact on the axes and close enough
    /// elsewhere for picking; a flat ellipse is its rect's outline.
    /// </summary>
    private static double DistanceToEllipse(CanvasRect rect, CanvasPoint point)
    {
        var radiusX = rect.Width / 2;
        var radiusY = rect.Height / 2;
        if (radiusX <= 0 || radiusY <= 0) return DistanceToRectOutline(rect, point);
        var center = rect.Center;
        var dx = point.X - center.X;
        var dy = point.Y - center.Y;
        var normalized = Math.Sqrt(dx * dx / (radiusX * radiusX) + dy * dy / (radiusY * radiusY));
        if (normalized == 0) return Math.Min(radiusX, radiusY);
        var fromCenter = Math.Sqrt(dx * dx + dy * dy);
        return Math.Abs(fromCenter - fromCenter / normalized);
    }
}
