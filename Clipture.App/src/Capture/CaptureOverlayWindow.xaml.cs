using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clipture.App.Controls;
using Clipture.App.Editor;
using Clipture.App.Services;
using Clipture.Core.Annotations;
using Clipture.Core.Capture;
using Clipture.Core.Geometry;
using Clipture.Platform.Windows.Capture;
using Clipture.Platform.Windows.Clipboard;
using Clipture.Platform.Windows.Ocr;
using CaptureMode = Clipture.Core.Capture.CaptureMode;

namespace Clipture.App.Capture;

/// <summary>
/// The capture session on a frozen desktop frame: choose a window or drag a region, annotate it,
/// then copy, pin, save, read its text or extend it into a scrolling capture. Every PixelRect is in
/// physical screen pixels; the window's own DPI scale turns them into layout units.
/// </summary>
public partial class CaptureOverlayWindow : Window
{
    // Windows draw their shadow outside their frame; the presentation bounds take it in.
    private const int PresentationPadding = 16;
    // A press that moves less than this many pixels is a click, not a drag.
    private const int DragThreshold = 4;

    private readonly FrozenDesktopFrame frame;
    private readonly IReadOnlyList<WindowCandidate> windows;
    private readonly LocalOcrService ocrService;
    private readonly ClipboardBridge clipboard;
    private readonly ImageExportService exportService;
    private readonly bool showSelectionBorder;
    private readonly bool includeWindowPresentation;
    private readonly PixelRect? lastRegion;
    private readonly List<WindowCandidate> selectedWindows = [];
    private double scale = 1;
    private CaptureSelection? selection;
    private PixelRect? hover;
    private PixelPoint? pressPoint;
    private bool dragging;
    private Point? toolbarGrip;
    private bool toolbarMoved;
    private AnnotationSurface? surface;

    public CaptureOverlayWindow(
        FrozenDesktopFrame frame,
        IReadOnlyList<WindowCandidate> windows,
        DesktopCaptureService desktopCapture,
        LocalOcrService ocrService,
        ClipboardBridge clipboard,
        ImageExportService exportService,
        bool showSelectionBorder,
        bool includeWindowPresentation,
        PixelRect? lastRegion)
    {
        this.frame = frame;
        this.windows = windows;
        this.ocrService = ocrService;
        this.clipboard = clipboard;
        this.exportService = exportService;
        this.showSelectionBorder = showSelectionBorder;
        this.includeWindowPresentation = includeWindowPresentation;
        this.lastRegion = lastRegion;
        InitializeComponent();
        Desktop.Source = frame.Bitmap;
        Toolbar.Items = CaptureToolbarItems.Capture;
        Toolbar.ItemInvoked += Toolbar_ItemInvoked;
        RefreshUndo();
        Palette.StyleChanged += (_, style) => surface?.Canvas.ApplyStyle(style);
        SourceInitialized += (_, _) => FitToFrame();
        DpiChanged += (_, _) => FitToFrame();
    }

    public event Action<BitmapSource, PixelRect>? Completed;
    public event Action<PixelRect>? RegionCommitted;
    public event Action<BitmapSource, PixelRect>? PinRequested;
    public event Action<ScrollingCaptureRequest>? ScrollingRequested;

    private double CanvasWidth => frame.PixelBounds.Width / scale;
    private double CanvasHeight => frame.PixelBounds.Height / scale;

    private void FitToFrame()
    {
        scale = CaptureChromeLayout.CoverScreenPixels(this, frame.PixelBounds);
        Root.Width = Desktop.Width = CanvasWidth;
        Root.Height = Desktop.Height = CanvasHeight;
        surface?.SetZoom(1 / scale);
        UpdateChrome();
    }

    private PixelPoint ToPixel(Point point) => new(
        frame.PixelBounds.Left + (int)Math.Floor(point.X * scale),
        frame.PixelBounds.Top + (int)Math.Floor(point.Y * scale));

    private Rect ToLayout(PixelRect rect) => CaptureChromeLayout.ToLayout(rect, frame.PixelBounds, scale);

    private WindowCandidate? WindowAt(PixelPoint point) => windows
        .Where(window => WindowCaptureGeometry.Contains(window, point))
        .OrderBy(window => window.ZOrder)
        .FirstOrDefault();

    private PixelRect WindowBounds(IEnumerable<WindowCandidate> chosen) =>
        WindowCaptureGeometry.CombinedBounds(chosen, includeWindowPresentation, PresentationPadding).Clamp(frame.PixelBounds);

    private void Select(CaptureSelection? chosen)
    {
        selection = chosen is { Bounds.IsEmpty: false } ? chosen : null;
        hover = null;
        toolbarMoved = false;
        UpdateChrome();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (surface is not null || TextPanel.IsVisible)
        {
            return;
        }

        pressPoint = ToPixel(e.GetPosition(Root));
        dragging = false;
        CaptureMouse();
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        var point = ToPixel(e.GetPosition(Root));
        if (pressPoint is { } start && IsMouseCaptured)
        {
            dragging |= Math.Abs(point.X - start.X) >= DragThreshold || Math.Abs(point.Y - start.Y) >= DragThreshold;
            if (dragging)
            {
                selectedWindows.Clear();
                Select(new CaptureSelection(PixelRect.FromPoints(start, point).Clamp(frame.PixelBounds), CaptureMode.Region, []));
            }
        }
        else if (selection is null && surface is null)
        {
            var window = WindowAt(point);
            var hovered = window is null ? (PixelRect?)null : WindowBounds([window]);
            // Most moves stay over the same window, so the chrome is rebuilt only when it changes.
            if (hovered != hover)
            {
                hover = hovered;
                UpdateChrome();
            }
        }
    }

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (pressPoint is not { } start || !IsMouseCaptured)
        {
            return;
        }

        ReleaseMouseCapture();
        pressPoint = null;
        if (dragging || WindowAt(start) is not { } window)
        {
            return;
        }

        // Ctrl+click adds a window to the selection or takes it out again.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || selection?.Mode != CaptureMode.Window)
        {
            selectedWindows.Clear();
        }

        if (!selectedWindows.Remove(window))
        {
            selectedWindows.Add(window);
        }

        Select(selectedWindows.Count == 0
            ? null
            : new CaptureSelection(WindowBounds(selectedWindows), CaptureMode.Window, selectedWindows.Select(item => item.Handle).ToArray()));
    }

    private void Window_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (selection is null)
        {
            Close();
            return;
        }

        // Clearing drops any annotations, so the next choice starts afresh.
        if (surface is not null)
        {
            Root.Children.Remove(surface);
            surface = null;
            Toolbar.SelectedItem = null;
        }

        TextPanel.Visibility = Visibility.Collapsed;
        selectedWindows.Clear();
        Select(null);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (surface?.IsEditingText == true || RecognizedText.IsKeyboardFocusWithin && e.Key != Key.Escape)
        {
            return;
        }

        e.Handled = true;
        if (e.Key == Key.Escape)
        {
            Close();
        }
        else if (e.Key == Key.Enter && selection is null)
        {
            if (lastRegion is { } region)
            {
                Select(new CaptureSelection(region.Clamp(frame.PixelBounds), CaptureMode.Region, []));
            }
        }
        else if (e.Key == Key.Enter)
        {
            Complete();
        }
        else if (e.Key == Key.S && selection is not null)
        {
            Save();
        }
        else if (e.Key == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && surface is not null)
        {
            surface.Canvas.Undo();
        }
        else
        {
            e.Handled = false;
        }
    }

    private void Toolbar_ItemInvoked(object? sender, CaptureToolbarItem item)
    {
        if (selection is not { } chosen)
        {
            return;
        }

        if (item.AnnotationTool is { } tool)
        {
            StartAnnotating(chosen);
            surface!.CommitInlineEditor();
            surface.Canvas.SelectTool(tool);
            Toolbar.SelectedItem = item.Id;
            UpdateChrome();
            return;
        }

        switch (item.Id)
        {
            case CaptureToolbarItemId.Undo:
                surface?.Canvas.Undo();
                break;
            case CaptureToolbarItemId.RecognizeText:
                _ = RecognizeTextAsync();
                break;
            case CaptureToolbarItemId.Scroll:
                // The overlay closes first, so the scrolling window sees the live screen.
                Close();
                ScrollingRequested?.Invoke(new ScrollingCaptureRequest(chosen.Bounds));
                break;
            case CaptureToolbarItemId.Cancel:
                Close();
                break;
            case CaptureToolbarItemId.More:
                ShowMoreMenu();
                break;
            case CaptureToolbarItemId.Save:
                Save();
                break;
            case CaptureToolbarItemId.Complete:
                Complete();
                break;
        }
    }

    /// <summary>
    /// Fixes the selection and lays an annotation surface over it, at a zoom where image pixels
    /// meet screen pixels.
    /// </summary>
    private void StartAnnotating(CaptureSelection chosen)
    {
        if (surface is not null)
        {
            return;
        }

        surface = new AnnotationSurface(frame.Crop(chosen.Bounds));
        surface.SetZoom(1 / scale);
        surface.Canvas.HistoryChanged += RefreshUndo;
        surface.Canvas.CurrentStyleChanged += style => Palette.CurrentStyle = style;
        Root.Children.Insert(Root.Children.IndexOf(SelectionOutline) + 1, surface);
        RefreshUndo();
    }

    private void RefreshUndo() => Toolbar.SetItemEnabled(CaptureToolbarItemId.Undo, surface?.Canvas.Document.CanUndo == true);

    private BitmapSource SelectedImage(CaptureSelection chosen)
    {
        if (surface is null)
        {
            return frame.Crop(chosen.Bounds);
        }

        surface.CommitInlineEditor();
        return surface.Canvas.CompositedImage();
    }

    private void Complete()
    {
        if (selection is not { } chosen)
        {
            return;
        }

        Completed?.Invoke(SelectedImage(chosen), chosen.Bounds);
        Close();
    }

    private void PinButton_Click(object sender, RoutedEventArgs e)
    {
        if (selection is not { } chosen)
        {
            return;
        }

        PinRequested?.Invoke(SelectedImage(chosen), chosen.Bounds);
        Close();
    }

    private void Save()
    {
        if (selection is { } chosen && exportService.Save(this, SelectedImage(chosen), "保存截图") is not null)
        {
            RegionCommitted?.Invoke(chosen.Bounds);
            Close();
        }
    }

    private void ShowMoreMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("在照片中打开", exportService.OpenInDefaultApplication));
        menu.Items.Add(MenuItem("复制图片文件", exportService.CopyAsFile));
        menu.PlacementTarget = Toolbar.ButtonFor(CaptureToolbarItemId.More);
        menu.IsOpen = true;
    }

    private MenuItem MenuItem(string header, Action<BitmapSource> export)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) =>
        {
            if (selection is not { } chosen)
            {
                return;
            }

            export(SelectedImage(chosen));
            RegionCommitted?.Invoke(chosen.Bounds);
            Close();
        };
        return item;
    }

    private async Task RecognizeTextAsync()
    {
        if (selection is not { } chosen)
        {
            return;
        }

        RegionCommitted?.Invoke(chosen.Bounds);
        string text;
        try
        {
            text = await ocrService.RecognizeAsync(SelectedImage(chosen));
        }
        catch (Exception exception)
        {
            MacAlertWindow.Show(this, "无法识别文字", exception.Message);
            return;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            MacAlertWindow.Show(this, "没有识别到文字", "选中的区域里没有找到可以识别的文字。");
            return;
        }

        RecognizedText.Text = text;
        TextPanel.Visibility = Visibility.Visible;
        TextPanel.UpdateLayout();
        var rect = ToLayout(chosen.Bounds);
        Canvas.SetLeft(TextPanel, Math.Clamp(rect.Left, 12, Math.Max(12, CanvasWidth - TextPanel.ActualWidth - 12)));
        Canvas.SetTop(TextPanel, Math.Clamp(rect.Top, 12, Math.Max(12, CanvasHeight - TextPanel.ActualHeight - 12)));
        RecognizedText.Focus();
    }

    private void CopyAllText_Click(object sender, RoutedEventArgs e)
    {
        clipboard.WriteText(RecognizedText.Text);
        Close();
    }

    private void Toolbar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Buttons take their own clicks, so this is a press on the toolbar's background.
        toolbarGrip = e.GetPosition(Toolbar);
        Toolbar.CaptureMouse();
        e.Handled = true;
    }

    private void Toolbar_MouseMove(object sender, MouseEventArgs e)
    {
        if (toolbarGrip is not { } grip || !Toolbar.IsMouseCaptured)
        {
            return;
        }

        var pointer = e.GetPosition(Root);
        var origin = CaptureChromeLayout.ConstrainToolbarOrigin(Toolbar, new Point(pointer.X - grip.X, pointer.Y - grip.Y), CanvasWidth, CanvasHeight);
        CaptureChromeLayout.PlaceToolbarAt(Toolbar, origin);
        toolbarMoved = true;
        UpdateChrome();
        e.Handled = true;
    }

    private void Toolbar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        toolbarGrip = null;
        Toolbar.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void UpdateChrome()
    {
        var lit = selection?.Bounds ?? hover;
        var full = new RectangleGeometry(new Rect(0, 0, CanvasWidth, CanvasHeight));
        Dim.Data = lit is { } litRect
            ? new CombinedGeometry(GeometryCombineMode.Exclude, full, new RectangleGeometry(ToLayout(litRect)))
            : full;
        Place(HoverOutline, selection is null ? hover : null);
        Place(SelectionOutline, showSelectionBorder ? selection?.Bounds : null);

        var visible = selection is null ? Visibility.Collapsed : Visibility.Visible;
        SizeBadge.Visibility = Toolbar.Visibility = PinButton.Visibility = visible;
        PaletteHost.Visibility = surface is not null && Toolbar.SelectedItem is not null ? Visibility.Visible : Visibility.Collapsed;
        if (selection is not { } chosen)
        {
            return;
        }

        var rect = ToLayout(chosen.Bounds);
        SizeText.Text = $"{chosen.Bounds.Width} × {chosen.Bounds.Height}";
        CaptureChromeLayout.PlaceSizeBadge(SizeBadge, rect, CanvasWidth, CanvasHeight);
        if (!toolbarMoved)
        {
            CaptureChromeLayout.PlaceToolbar(Toolbar, rect, CanvasWidth, CanvasHeight);
        }

        CaptureChromeLayout.PlacePinButton(PinButton, rect, CanvasWidth, CanvasHeight);
        if (surface is not null)
        {
            Canvas.SetLeft(surface, rect.Left);
            Canvas.SetTop(surface, rect.Top);
            CaptureChromeLayout.PlacePalette(PaletteHost, Toolbar, CanvasWidth, CanvasHeight);
        }
    }

    private void Place(FrameworkElement element, PixelRect? rect)
    {
        element.Visibility = rect is null ? Visibility.Collapsed : Visibility.Visible;
        if (rect is { } shown)
        {
            var layout = ToLayout(shown);
            Canvas.SetLeft(element, layout.Left);
            Canvas.SetTop(element, layout.Top);
            element.Width = layout.Width;
            element.Height = layout.Height;
        }
    }
}
