using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clipture.Core.Annotations;

namespace Clipture.App.Editor;

/// <summary>
/// Draws the image and its annotation layers at the current zoom and turns mouse input, in image
/// pixels, into document changes. Each drawing, move or new text is one interaction, so it undoes
/// as one step.
/// </summary>
internal sealed class AnnotationCanvas : FrameworkElement
{
    // Drags shorter than this, in image pixels, draw nothing.
    private const double MinimumDrawing = 3;
    private static readonly Typeface TextTypeface = new(
        new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private readonly Dictionary<Guid, (CanvasRect Rect, double BlockSize, BitmapSource? Mosaic)> mosaicCache = [];
    private AnnotationTool tool = AnnotationTool.Rectangle;
    private AnnotationStyle style = AnnotationStyle.Default;
    private Guid? selectedId;
    private Guid? editingId;
    private IReadOnlyList<AnnotationLayer>? interactionStart;
    private AnnotationLayer? drawing;
    private AnnotationLayer? moving;
    private List<CanvasPoint>? stroke;
    private CanvasPoint pressPoint;
    private (Guid Id, IReadOnlyList<AnnotationLayer> Start)? newInlineLayer;

    public AnnotationCanvas(BitmapSource image)
    {
        BaseImage = image;
        Document = new AnnotationDocument(image.PixelWidth, image.PixelHeight);
        Focusable = true;
        FocusVisualStyle = null;
        Cursor = Cursors.Cross;
        SetZoom(1);
    }

    public event Action? HistoryChanged;
    public event Action<AnnotationStyle>? CurrentStyleChanged;
    public event Action<InlineEditRequest>? InlineEditRequested;

    public BitmapSource BaseImage { get; }
    public AnnotationDocument Document { get; }
    public double Zoom { get; private set; } = 1;
    public Func<bool>? DismissInlineEditor { get; set; }

    public void SetZoom(double zoom)
    {
        Zoom = zoom;
        Width = BaseImage.PixelWidth * zoom;
        Height = BaseImage.PixelHeight * zoom;
        InvalidateVisual();
    }

    public void SelectTool(AnnotationTool selected)
    {
        tool = selected;
        selectedId = null;
        Cursor = selected == AnnotationTool.Select ? Cursors.Arrow : Cursors.Cross;
        InvalidateVisual();
    }

    public void ApplyStyle(AnnotationStyle applied)
    {
        style = applied;
        if (selectedId is { } id && Document.Find(id) is { } layer && Document.Replace(layer with { Style = applied }))
        {
            Changed();
        }
    }

    public void Undo()
    {
        if (Document.Undo())
        {
            selectedId = null;
            Changed();
        }
    }

    public void Redo()
    {
        if (Document.Redo())
        {
            selectedId = null;
            Changed();
        }
    }

    public BitmapSource CompositedImage() => AnnotationRenderer.Composite(BaseImage, Document.Layers);

    /// <summary>
    /// The inline editor's answer. A new layer's open interaction is committed as one step; a new
    /// Text left blank is rolled back, and an existing one left blank is removed.
    /// </summary>
    public void UpdateInlineText(Guid id, string text, bool isText, bool wasCreated)
    {
        var layer = Document.Find(id);
        if (wasCreated && newInlineLayer is { } created && created.Id == id)
        {
            newInlineLayer = null;
            if (layer is null || (isText && string.IsNullOrWhiteSpace(text)))
            {
                Document.RestoreInteraction(created.Start);
            }
            else
            {
                Document.ReplaceDuringInteraction(WithText(layer, text));
                Document.CommitInteraction(created.Start);
                HistoryChanged?.Invoke();
            }
        }
        else if (layer is not null && (isText && string.IsNullOrWhiteSpace(text) ? Document.Remove(id) : Document.Replace(WithText(layer, text))))
        {
            HistoryChanged?.Invoke();
        }

        InvalidateVisual();
        Focus();
    }

    public void CancelNewInlineLayer(Guid id)
    {
        if (newInlineLayer is { } created && created.Id == id)
        {
            newInlineLayer = null;
            Document.RestoreInteraction(created.Start);
        }

        InvalidateVisual();
        Focus();
    }

    public void SetInlineEditingLayer(Guid? id)
    {
        editingId = id;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        context.DrawImage(BaseImage, new Rect(0, 0, Width, Height));
        context.PushTransform(new ScaleTransform(Zoom, Zoom));
        foreach (var layer in Document.Layers)
        {
            AnnotationRenderer.DrawLayer(context, BaseImage, layer, MosaicFor, layer.Id == editingId);
        }

        if (selectedId is { } id && Document.Find(id) is { } selected)
        {
            var outline = new Pen((Brush)FindResource("AccentBrush"), 1 / Zoom) { DashStyle = DashStyles.Dash };
            var bounds = AnnotationRenderer.ToRect(selected.SelectionBounds);
            bounds.Inflate(3 / Zoom, 3 / Zoom);
            context.DrawRectangle(null, outline, bounds);
        }

        context.Pop();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        DismissInlineEditor?.Invoke();
        Focus();
        e.Handled = true;
        var point = ToImage(e.GetPosition(this));
        pressPoint = point;
        if (Document.HitTest(point, 8 / Zoom) is { } hit)
        {
            selectedId = hit.Id;
            if (hit.Style != style)
            {
                style = hit.Style;
                CurrentStyleChanged?.Invoke(style);
            }

            if (e.ClickCount == 2 && hit.Kind is AnnotationKind.Text or AnnotationKind.Step)
            {
                InlineEditRequested?.Invoke(new InlineEditRequest(hit, false));
            }
            else
            {
                moving = hit;
                BeginDrag();
            }
        }
        else
        {
            selectedId = null;
            switch (tool)
            {
                case AnnotationTool.Select:
                    break;
                case AnnotationTool.Text:
                    AddInlineLayer(AnnotationLayer.TextLayer(OneLineRect(point), string.Empty, style));
                    break;
                case AnnotationTool.Step:
                    AddInlineLayer(AnnotationLayer.Step(point, Document.NextStepNumber, string.Empty, style));
                    break;
                default:
                    stroke = tool == AnnotationTool.Pencil ? [point] : null;
                    BeginDrag();
                    break;
            }
        }

        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (interactionStart is null || !IsMouseCaptured)
        {
            return;
        }

        var point = ToImage(e.GetPosition(this));
        if (moving is not null)
        {
            Document.ReplaceDuringInteraction(moving.Translate(new CanvasVector(point.X - pressPoint.X, point.Y - pressPoint.Y)));
        }
        else
        {
            stroke?.Add(point);
            var shape = tool switch
            {
                AnnotationTool.Ellipse => AnnotationLayer.Shape(AnnotationKind.Ellipse, CanvasRect.FromPoints(pressPoint, point), style),
                AnnotationTool.Mosaic => AnnotationLayer.Shape(AnnotationKind.Mosaic, CanvasRect.FromPoints(pressPoint, point), style),
                AnnotationTool.Line => AnnotationLayer.Segment(AnnotationKind.Line, pressPoint, point, style),
                AnnotationTool.Arrow => AnnotationLayer.Segment(AnnotationKind.Arrow, pressPoint, point, style),
                AnnotationTool.Pencil => AnnotationLayer.Freehand(stroke!, style),
                _ => AnnotationLayer.Shape(AnnotationKind.Rectangle, CanvasRect.FromPoints(pressPoint, point), style)
            };
            // The layer keeps the id it got on the first move, so the whole drag is one layer.
            var layer = drawing is null ? shape : shape with { Id = drawing.Id };
            if (drawing is null)
            {
                Document.AddDuringInteraction(layer);
            }
            else
            {
                Document.ReplaceDuringInteraction(layer);
            }

            drawing = layer;
        }

        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Ends the drag on release, or when another window takes the mouse.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (interactionStart is not { } start)
        {
            return;
        }

        var isDrawing = moving is null;
        if (isDrawing && (drawing is null || !IsMeaningful(drawing)))
        {
            Document.RestoreInteraction(start);
        }
        else if (Document.CommitInteraction(start))
        {
            HistoryChanged?.Invoke();
        }

        interactionStart = null;
        drawing = null;
        moving = null;
        stroke = null;
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Delete && selectedId is { } id && Document.Remove(id))
        {
            selectedId = null;
            Changed();
            e.Handled = true;
        }
    }

    private void BeginDrag()
    {
        interactionStart = Document.BeginInteraction();
        CaptureMouse();
    }

    private void AddInlineLayer(AnnotationLayer layer)
    {
        var start = Document.BeginInteraction();
        Document.AddDuringInteraction(layer);
        newInlineLayer = (layer.Id, start);
        InlineEditRequested?.Invoke(new InlineEditRequest(layer, true));
    }

    private CanvasRect OneLineRect(CanvasPoint point)
    {
        // One line (1.4 × the font size) plus the inline editor's 4-unit padding and 1-unit border
        // above and below, so the first line is not clipped while it is typed.
        var height = Math.Ceiling(style.FontSize * 1.4) + 2 * (4 + 1);
        var width = Math.Min(BaseImage.PixelWidth, Math.Max(120, style.FontSize * 6));
        return new CanvasRect(
            Math.Clamp(point.X, 0, Math.Max(0, BaseImage.PixelWidth - width)),
            Math.Clamp(point.Y, 0, Math.Max(0, BaseImage.PixelHeight - height)),
            width,
            height);
    }

    /// <summary>
    /// A Text layer grows to hold its text on one line, up to the image's right edge, so the
    /// renderer does not cut it off.
    /// </summary>
    private AnnotationLayer WithText(AnnotationLayer layer, string text)
    {
        if (layer.Kind != AnnotationKind.Text || text.Length == 0)
        {
            return layer with { Text = text };
        }

        var measured = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, TextTypeface, layer.Style.FontSize, Brushes.Black, 1.0)
        {
            MaxTextWidth = Math.Max(1, BaseImage.PixelWidth - layer.Rect.X)
        };
        var rect = layer.Rect with
        {
            Width = Math.Max(layer.Rect.Width, Math.Ceiling(measured.WidthIncludingTrailingWhitespace) + 2),
            Height = Math.Max(layer.Rect.Height, Math.Ceiling(measured.Height))
        };
        return layer with { Text = text, Rect = rect };
    }

    private static bool IsMeaningful(AnnotationLayer layer)
    {
        var bounds = layer.SelectionBounds;
        return layer.Kind is AnnotationKind.Rectangle or AnnotationKind.Ellipse or AnnotationKind.Mosaic
            ? bounds.Width >= MinimumDrawing && bounds.Height >= MinimumDrawing
            : Math.Max(bounds.Width, bounds.Height) >= MinimumDrawing;
    }

    private BitmapSource? MosaicFor(AnnotationLayer layer)
    {
        if (mosaicCache.TryGetValue(layer.Id, out var cached) && cached.Rect == layer.Rect && cached.BlockSize == layer.Style.MosaicBlockSize)
        {
            return cached.Mosaic;
        }

        var mosaic = AnnotationRenderer.CreateMosaicRegion(BaseImage, layer.Rect, layer.Style.MosaicBlockSize);
        mosaicCache[layer.Id] = (layer.Rect, layer.Style.MosaicBlockSize, mosaic);
        return mosaic;
    }

    private CanvasPoint ToImage(Point point) => new(point.X / Zoom, point.Y / Zoom);

    private void Changed()
    {
        HistoryChanged?.Invoke();
        InvalidateVisual();
    }
}
