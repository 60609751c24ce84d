/*
 * Shows a captured bitmap on an annotation surface in a window and connects the toolbar, style
 * palette, keyboard shortcuts and Ctrl+wheel zoom to its canvas. The constructor builds the
 * surface, sizes the window, and subscribes to canvas events so the palette follows the current
 * style and the Undo button follows history. On Loaded it fits the zoom to the viewport and
 * selects the rectangle tool. Copy, save, pin, open and copy-as-file all render
 * canvas.CompositedImage(), and toolbar actions commit any inline text editor first so unfinished
 * text is included.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Clipture.App.Appearance;
using Clipture.App.Services;
using Clipture.App.Controls;
using Clipture.Core.Annotations;
using Clipture.Core.Capture;
using Clipture.Platform.Windows.Clipboard;

namespace Clipture.App.Editor;

public partial class AnnotationEditorWindow : Window
{
    private readonly ClipboardBridge clipboard;
    private readonly Action<BitmapSource> onPin;
    private readonly ImageExportService exportService;
    /// <summary>
    /// Owns the zoomable visual; canvas is its Canvas, kept separately because most editing calls
    /// go straight to it.
    /// </summary>
    private readonly AnnotationSurface annotationSurface;
    private readonly AnnotationCanvas canvas;

    public AnnotationEditorWindow(BitmapSource image, ClipboardBridge clipboard, ImageExportService exportService, Action<BitmapSource> onPin)
    {
        this.clipboard = clipboard;
        this.exportService = exportService;
        this.onPin = onPin;
        InitializeComponent();
        SystemThemeService.Attach(this, false);

        CaptureToolbar.Items = CaptureToolbarItems.Editor;
        CaptureToolbar.ItemInvoked += CaptureToolbar_ItemInvoked;
        annotationSurface = new AnnotationSurface(image);
        canvas = annotationSurface.Canvas;
        // The palette and canvas stay in step in both directions: the canvas's current style is
        // pushed into the palette, and palette edits are applied back to the canvas.
        canvas.HistoryChanged += RefreshHistoryState;
        canvas.CurrentStyleChanged += style => StylePalette.CurrentStyle = style;
        StylePalette.StyleChanged += (_, style) => canvas.ApplyStyle(style);
        CanvasHost.Children.Add(annotationSurface);
        // CanvasHost is sized to the surface here and after every zoom so the scroll viewer's
        // extent matches the scaled image.
        CanvasHost.Width = annotationSurface.Width;
        CanvasHost.Height = annotationSurface.Height;
        ImageInfo.Text = $"{image.PixelWidth} × {image.PixelHeight}";
        ConfigureInitialWindowSize(image);
        // Fitting waits for Loaded because Viewport.ActualWidth and ActualHeight are not known
        // until after the first layout.
        Loaded += (_, _) =>
        {
            FitCanvasToViewport();
            SelectTool(AnnotationTool.Rectangle, showPalette: false);
            RefreshHistoryState();
            canvas.Focus();
        };
    }

    /// <summary>
    /// The window wraps the image padded by 52 and 126, with at least 760×520 and at most 90%×88%
    /// of the work area. For example, with a 1920×1040 work area and a 400×300 image, the width
    /// clamps 452 up to 760 and the height clamps 426 up to 520.
    /// </summary>
    private void ConfigureInitialWindowSize(BitmapSource image)
    {
        var work = SystemParameters.WorkArea;
        var monitorWidth = Math.Max(MinWidth, work.Width * 0.90);
        var monitorHeight = Math.Max(MinHeight, work.Height * 0.88);
        Width = Math.Clamp(image.PixelWidth + 52, Math.Min(760, monitorWidth), monitorWidth);
        Height = Math.Clamp(image.PixelHeight + 126, Math.Min(520, monitorHeight), monitorHeight);
    }

    /// <summary>
    /// Picks the largest zoom that shows the whole image, never above 1 and never below 0.15. For
    /// example, a 1000×600 viewport leaves 972×572, so a 2000×900 image gets min(0.486, 0.636) =
    /// 0.486.
    /// </summary>
    private void FitCanvasToViewport()
    {
        var availableWidth = Math.Max(1, Viewport.ActualWidth - 28);
        var availableHeight = Math.Max(1, Viewport.ActualHeight - 28);
        var fit = Math.Min(availableWidth / canvas.BaseImage.PixelWidth, availableHeight / canvas.BaseImage.PixelHeight);
        SetZoom(Math.Clamp(Math.Min(1, fit), 0.15, 1));
    }

    private void SetZoom(double zoom)
    {
        annotationSurface.SetZoom(zoom);
        CanvasHost.Width = annotationSurface.Width;
        CanvasHost.Height = annotationSurface.Height;
    }

    private void CaptureToolbar_ItemInvoked(object? sender, CaptureToolbarItem item)
    {
        // Committing first ensures that a pending text edit is finished before any tool switch or
        // output.
        annotationSurface.CommitInlineEditor();
        if (item.AnnotationTool is { } tool)
        {
            // The style palette is hidden for Select and shown for drawing tools.
            SelectTool(tool, showPalette: tool != AnnotationTool.Select);
            return;
        }

        switch (item.Id)
        {
            case CaptureToolbarItemId.Undo:
                canvas.Undo();
                break;
            case CaptureToolbarItemId.Cancel:
                Close();
                break;
            case CaptureToolbarItemId.Pin:
                onPin(canvas.CompositedImage());
                Close();
                break;
            case CaptureToolbarItemId.More:
                ShowMoreMenu();
                break;
            case CaptureToolbarItemId.Save:
                SaveImage();
                break;
            case CaptureToolbarItemId.Complete:
                Complete();
                break;
        }
    }

    private void SelectTool(AnnotationTool tool, bool showPalette)
    {
        canvas.SelectTool(tool);
        // Highlights the toolbar entry whose AnnotationTool matches the tool being selected.
        CaptureToolbar.SelectedItem = CaptureToolbarItems.Editor.First(item => item.AnnotationTool == tool).Id;
        StylePalette.Visibility = showPalette ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowMoreMenu()
    {
        var menu = new ContextMenu();
        var openInPhotos = new MenuItem { Header = "在照片中打开" };
        openInPhotos.Click += (_, _) => OpenInDefaultApplication();
        var copyAsFile = new MenuItem { Header = "复制图片文件" };
        copyAsFile.Click += (_, _) => CopyAsFile();
        menu.Items.Add(openInPhotos);
        menu.Items.Add(copyAsFile);
        menu.PlacementTarget = CaptureToolbar.ButtonFor(CaptureToolbarItemId.More);
        menu.IsOpen = true;
    }

    private void SaveImage()
    {
        annotationSurface.CommitInlineEditor();
        var image = canvas.CompositedImage();
        // If exportService.Save returns a null path, the status text is left unchanged.
        var savedPath = exportService.Save(this, image, "保存截图");
        if (savedPath is not null)
        {
            ImageInfo.Text = "已保存 · " + System.IO.Path.GetFileName(savedPath);
        }
    }

    private void Complete()
    {
        annotationSurface.CommitInlineEditor();
        var image = canvas.CompositedImage();
        clipboard.WriteImage(image);
        ImageInfo.Text = $"{image.PixelWidth} × {image.PixelHeight} · 已复制";
        Close();
    }

    private void OpenInDefaultApplication()
    {
        exportService.OpenInDefaultApplication(canvas.CompositedImage());
    }

    private void CopyAsFile()
    {
        exportService.CopyAsFile(canvas.CompositedImage());
        ImageInfo.Text = "已复制图片文件";
    }

    private void RefreshHistoryState()
    {
        // This runs on every HistoryChanged event and once on load. Redo has no toolbar button and
        // is reached only through Ctrl+Shift+Z.
        CaptureToolbar.SetItemEnabled(CaptureToolbarItemId.Undo, canvas.Document.CanUndo);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While text is being edited, all keys go to the editor, so typing Esc, Enter, S or P does
        // not close, save or pin the window.
        if (annotationSurface.IsEditingText)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            Complete();
            e.Handled = true;
            return;
        }

        // S saves either on its own or with Ctrl, but not with any other modifiers.
        if (e.Key == Key.S && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Control))
        {
            SaveImage();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Unlike the toolbar route, this shortcut does not pass through
            // CaptureToolbar_ItemInvoked, so it has to commit the editor itself.
            annotationSurface.CommitInlineEditor();
            onPin(canvas.CompositedImage());
            Close();
            e.Handled = true;
            return;
        }

        // HasFlag lets other modifiers ride along. Ctrl+Shift+Z redoes, and any other Ctrl+Z
        // combination undoes.
        if (e.Key == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) canvas.Redo(); else canvas.Undo();
            e.Handled = true;
        }
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without Ctrl the wheel is left to scroll the viewport normally.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            return;
        }

        var oldZoom = canvas.Zoom;
        var offset = e.GetPosition(canvas);
        var viewportOffset = e.GetPosition(Viewport);
        // Each notch scales by 1.12 within 0.15 to 4. For example, 3.8 × 1.12 = 4.256 clamps to 4.
        var newZoom = Math.Clamp(oldZoom * (e.Delta > 0 ? 1.12 : 1 / 1.12), 0.15, 4);
        // Dividing by the old zoom converts the cursor position back to unscaled image
        // coordinates. The 0.0001 floor prevents division by zero.
        var imageX = offset.X / Math.Max(0.0001, oldZoom);
        var imageY = offset.Y / Math.Max(0.0001, oldZoom);

        SetZoom(newZoom);
        // The layout is forced so the viewport's scroll extent reflects the new size before the
        // offsets are set, which would otherwise be limited to the old extent.
        Viewport.UpdateLayout();
        // Keeps the image point under the cursor fixed. The canvas sits after CanvasHost's 14-unit
        // margin, so at zoom 1 with the cursor at canvas x 200 and viewport x 100, zooming to
        // 1.12 scrolls to 14 + 200 × 1.12 − 100 = 138.
        Viewport.ScrollToHorizontalOffset(CanvasHost.Margin.Left + imageX * newZoom - viewportOffset.X);
        Viewport.ScrollToVerticalOffset(CanvasHost.Margin.Top + imageY * newZoom - viewportOffset.Y);
        e.Handled = true;
    }
}
