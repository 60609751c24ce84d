/*
 * Holds one immutable drawn mark whose meaningful geometry depends on Kind: Rect for rectangle,
 * ellipse, mosaic and text, Start and End for line and arrow, Points for freehand, and Start as
 * center plus Number for step. The factory methods set only the fields their kind uses and give
 * each layer a new Guid. SelectionBounds and Translate branch on Kind the same way, so a new kind
 * must be handled in both.
 */
namespace Clipture.Core.Annotations;

public sealed record AnnotationLayer
{
    public required Guid Id { get; init; }
    public required AnnotationKind Kind { get; init; }
    public required AnnotationStyle Style { get; init; }
    public CanvasRect Rect { get; init; }
    public CanvasPoint Start { get; init; }
    public CanvasPoint End { get; init; }
    public IReadOnlyList<CanvasPoint> Points { get; init; } = [];
    public string Text { get; init; } = string.Empty;
    public int Number { get; init; }

    /// <summary>
    /// Step ignores Rect and builds a fixed-size box around its center Start, offset by 10 on each
    /// axis. Any unlisted kind gets the default rect.
    /// </summary>
    public CanvasRect SelectionBounds => Kind switch
    {
        AnnotationKind.Rectangle or AnnotationKind.Ellipse or AnnotationKind.Mosaic or AnnotationKind.Text => Rect,
        AnnotationKind.Line or AnnotationKind.Arrow => CanvasRect.FromPoints(Start, End),
        AnnotationKind.Freehand => CanvasRect.FromPoints(Points),
        AnnotationKind.Step => new CanvasRect(Start.X - 10, Start.Y - 10, 20, 20),
        _ => default
    };

    public static AnnotationLayer Shape(AnnotationKind kind, CanvasRect rect, AnnotationStyle style) =>
        new() { Id = Guid.NewGuid(), Kind = kind, Style = style, Rect = rect };

    public static AnnotationLayer Segment(AnnotationKind kind, CanvasPoint start, CanvasPoint end, AnnotationStyle style) =>
        new() { Id = Guid.NewGuid(), Kind = kind, Style = style, Start = start, End = end };

    /// <summary>
    /// ToArray copies the points, so later edits to the caller's list do not change the layer.
    /// </summary>
    public static AnnotationLayer Freehand(IReadOnlyList<CanvasPoint> points, AnnotationStyle style) =>
        new() { Id = Guid.NewGuid(), Kind = AnnotationKind.Freehand, Style = style, Points = points.ToArray() };

    public static AnnotationLayer TextLayer(CanvasRect rect, string text, AnnotationStyle style) =>
        new() { Id = Guid.NewGuid(), Kind = AnnotationKind.Text, Style = style, Rect = rect, Text = text };

    public static AnnotationLayer Step(CanvasPoint center, int number, string text, AnnotationStyle style) =>
        new() { Id = Guid.NewGuid(), Kind = AnnotationKind.Step, Style = style, Start = center, Number = number, Text = text };

    /// <summary>
    /// Returns a new record through with, keeping Id, Style and Text, and moves only the fields
    /// this kind uses. An unlisted kind comes back unchanged.
    /// </summary>
    public AnnotationLayer Translate(CanvasVector offset) => Kind switch
    {
        AnnotationKind.Rectangle or AnnotationKind.Ellipse or AnnotationKind.Mosaic or AnnotationKind.Text =>
            this with { Rect = Rect.Translate(offset) },
        AnnotationKind.Line or AnnotationKind.Arrow =>
            this with { Start = Start + offset, End = End + offset },
        AnnotationKind.Freehand =>
            this with { Points = Points.Select(point => point + offset).ToArray() },
        AnnotationKind.Step =>
            this with { Start = Start + offset },
        _ => this
    };
}

public enum AnnotationKind
{
    Rectangle,
    Ellipse,
    Line,
    Arrow,
    Freehand,
    Mosaic,
    Text,
    Step
}

/// <summary>
/// Select has no matching AnnotationKind, and Pencil stands where the kinds have Freehand.
/// </summary>
public enum AnnotationTool
{
    Select,
    Rectangle,
    Ellipse,
    Line,
    Arrow,
    Pencil,
    Mosaic,
    Text,
    Step
}
