/*
 * Runs the capture workflows: region overlay, scrolling capture, region reselect, colour picker,
 * annotation editors and pinned images. Start snapshots the virtual desktop and opens an overlay.
 * The overlay's events copy the image, pin it, or start a scrolling capture, and a completed
 * scrolling capture opens an editor. The overlay, scrolling window and picker each live in one
 * field that is cleared on Closed. Editors and pins sit in lists until they close. Every public
 * entry point first refocuses a visible session rather than starting another, and each region the
 * overlay reports updates LastRegion and notifies LastRegionChanged.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Clipture.App.Capture;
using Clipture.App.Editor;
using Clipture.App.Services;
using Clipture.Core.Geometry;
using Clipture.Platform.Windows.Capture;
using Clipture.Platform.Windows.Clipboard;
using Clipture.Platform.Windows.Ocr;

namespace Clipture.App;

public sealed class CaptureCoordinator
{
    private readonly DesktopCaptureService desktopCapture;
    private readonly WindowDiscoveryService windowDiscovery;
    private readonly ClipboardBridge clipboard;
    private readonly LocalOcrService ocrService;
    /// <summary>
    /// Hold references to the open editors and pins; each removes itself when its window closes.
    /// </summary>
    private readonly List<AnnotationEditorWindow> editors = [];
    private readonly List<PinWindow> pins = [];
    private readonly ImageExportService exportService;
    private CaptureOverlayWindow? overlay;
    private ScrollingCaptureWindow? scrollingCapture;
    private ColorPickerWindow? colorPicker;

    public CaptureCoordinator(
        DesktopCaptureService desktopCapture,
        WindowDiscoveryService windowDiscovery,
        ClipboardBridge clipboard,
        LocalOcrService ocrService)
    {
        this.desktopCapture = desktopCapture;
        this.windowDiscovery = windowDiscovery;
        this.clipboard = clipboard;
        this.ocrService = ocrService;
        // One export service is shared with the overlay, the editors and the pins.
        exportService = new ImageExportService(clipboard);
        ShowSelectionBorder = true;
        IncludeWindowPresentation = true;
    }

    public bool PlayCaptureSound { get; set; }

    public bool ShowSelectionBorder { get; set; }

    public bool IncludeWindowPresentation { get; set; }

    public PixelRect? LastRegion { get; set; }

    public Action<PixelRect>? LastRegionChanged { get; set; }

    public bool ActivateCaptureSession()
    {
        // Checked in the order overlay, scrolling capture, colour picker. Closed or never-opened
        // windows are null and fail the check, so the method returns false when none is showing.
        var activeWindow = new Window?[] { overlay, scrollingCapture, colorPicker }
            .FirstOrDefault(window => window?.IsVisible == true);
        if (activeWindow is null)
        {
            return false;
        }

        activeWindow.Activate();
        return true;
    }

    public void Start()
    {
        if (ActivateCaptureSession())
        {
            return;
        }

        // The desktop is captured before the overlay window exists, so the overlay is not part of
        // the frame it shows.
        var frame = desktopCapture.CaptureVirtualDesktop();
        var windows = windowDiscovery.Enumerate(frame.PixelBounds);
        overlay = new CaptureOverlayWindow(
            frame,
            windows,
            desktopCapture,
            ocrService,
            clipboard,
            exportService,
            ShowSelectionBorder,
            IncludeWindowPresentation,
            LastRegion
        );
        overlay.Completed += (image, region) =>
        {
            StoreLastRegion(region);
            CopyCapture(image);
        };
        overlay.RegionCommitted += StoreLastRegion;
        overlay.PinRequested += (image, region) =>
        {
            StoreLastRegion(region);
            Pin(image);
        };
        overlay.ScrollingRequested += StartScrollingCapture;
        // Clearing the field marks the session as over for ActivateCaptureSession.
        overlay.Closed += (_, _) => overlay = null;
        overlay.Show();
        overlay.Activate();
    }

    private void StartScrollingCapture(ScrollingCaptureRequest request)
    {
        StoreLastRegion(request.Region);
        // Close the old window before assigning the new one, because the old window's Closed
        // handler sets the field to null and would clear the new reference if it ran afterwards.
        scrollingCapture?.Close();
        scrollingCapture = new ScrollingCaptureWindow(request, desktopCapture, new ScrollableAutomationResolver());
        // The finished scrolling image goes to an editor, which also copies it to the clipboard.
        scrollingCapture.Completed += OpenEditor;
        scrollingCapture.Closed += (_, _) => scrollingCapture = null;
        scrollingCapture.Show();
        scrollingCapture.Activate();
    }

    public void ReselectLastRegion()
    {
        if (ActivateCaptureSession())
        {
            return;
        }

        if (LastRegion is not { } region)
        {
            Controls.MacAlertWindow.Show(null, "还没有上次截图区域", "先完成一次区域截图，之后即可重新截取同一位置。", "好", null);
            return;
        }

        // Captures the stored region again straight away, with no overlay, and opens the result in
        // an editor.
        var image = desktopCapture.CaptureRegion(region);
        OpenEditor(image);
    }

    public void PickColor()
    {
        if (ActivateCaptureSession())
        {
            return;
        }

        var frame = desktopCapture.CaptureVirtualDesktop();
        colorPicker = new ColorPickerWindow(frame, clipboard);
        colorPicker.Closed += (_, _) => colorPicker = null;
        colorPicker.Show();
        colorPicker.Activate();
    }

    /// <summary>
    /// The only path that changes LastRegion from a capture, so the listener hears about every
    /// change.
    /// </summary>
    private void StoreLastRegion(PixelRect region)
    {
        LastRegion = region;
        LastRegionChanged?.Invoke(region);
    }

    private void CopyCapture(BitmapSource image)
    {
        clipboard.WriteImage(image);

        if (PlayCaptureSound)
        {
            System.Media.SystemSounds.Asterisk.Play();
        }
    }

    private void OpenEditor(BitmapSource image)
    {
        CopyCapture(image);
        // Pin is passed in so pins created from an editor are tracked in the same list.
        var editor = new AnnotationEditorWindow(image, clipboard, exportService, Pin);
        editors.Add(editor);
        editor.Closed += (_, _) => editors.Remove(editor);
        editor.Show();
        editor.Activate();
    }

    private void Pin(BitmapSource image)
    {
        var pin = new PinWindow(image, clipboard, exportService);
        pins.Add(pin);
        pin.Closed += (_, _) => pins.Remove(pin);
        pin.Show();
        pin.Activate();
    }
}
