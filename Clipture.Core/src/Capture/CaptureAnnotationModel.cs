/*
 * Plain data types for a capture session: window candidates with their bounds and stacking
 * position, the final selection in region or window mode, and the toolbar items grouped by role.
 * Toolbar items derive an annotation tool from their id, so the toolbar can tell drawing tools
 * apart from commands and output actions.
 */
using Clipture.Core.Annotations;
using Clipture.Core.Geometry;

namespace Clipture.Core.Capture;

public sealed record WindowCandidate(
    nint Handle,
    string Title,
    string ProcessName,
    PixelRect Bounds,
    int ZOrder)
{
    /// <summary>
    /// Defaults to an empty list, so a candidate built with only the positional arguments never
    /// holds null here.
    /// </summary>
    public IReadOnlyList<PixelRect> TransientSurfaces { get; init; } = [];
}

public sealed record CaptureSelection(
    PixelRect Bounds,
    CaptureMode Mode,
    IReadOnlyList<nint> WindowHandles);

public sealed record CaptureToolbarItem(
    CaptureToolbarItemId Id,
    CaptureToolbarGroup Group,
    string Title,
    string Glyph,
    string ToolTip,
    bool IsDestructive = false,
    bool DisplaysTitle = false,
    bool IsDivider = false)
{
    /// <summary>
    /// Only the eight drawing ids map one-to-one to a tool. Every other id, such as Undo, Save or
    /// ScrollPause, yields null and is treated as a command rather than a drawing tool. A new
    /// drawing id needs a case here, or it will read as a command.
    /// </summary>
    public AnnotationTool? AnnotationTool => Id switch
    {
        CaptureToolbarItemId.Rectangle => Annotations.AnnotationTool.Rectangle,
        CaptureToolbarItemId.Ellipse => Annotations.AnnotationTool.Ellipse,
        CaptureToolbarItemId.Line => Annotations.AnnotationTool.Line,
        CaptureToolbarItemId.Arrow => Annotations.AnnotationTool.Arrow,
        CaptureToolbarItemId.Pencil => Annotations.AnnotationTool.Pencil,
        CaptureToolbarItemId.Mosaic => Annotations.AnnotationTool.Mosaic,
        CaptureToolbarItemId.Text => Annotations.AnnotationTool.Text,
        CaptureToolbarItemId.Step => Annotations.AnnotationTool.Step,
        _ => null
    };
}

public enum CaptureMode
{
    Region,
    Window
}

public enum CaptureToolbarGroup
{
    Annotation,
    CaptureMode,
    Output
}

public enum CaptureToolbarItemId
{
    Rectangle,
    Ellipse,
    Line,
    Arrow,
    Pencil,
    Mosaic,
    Text,
    Step,
    Undo,
    RecognizeText,
    Scroll,
    Cancel,
    Pin,
    More,
    Save,
    Complete,
    ScrollPause,
    ScrollResume
}
