using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clipture.Core.Capture;
using Clipture.Core.Geometry;
using Clipture.Core.Scrolling;
using Clipture.Platform.Windows.Capture;
using Clipture.Platform.Windows.Interop;

namespace Clipture.App.Capture;

/// <summary>
/// Takes a frame of the live region every 150 ms and stitches each one that moved onto a growing
/// image, scrolling the element under the region by itself until it reaches the end or is paused.
/// The region stays fully transparent, so the program beneath keeps its clicks and wheel.
/// </summary>
public partial class ScrollingCaptureWindow : Window
{
    private const int MaximumRelaxation = 2;
    private readonly ScrollingCaptureRequest request;
    private readonly DesktopCaptureService desktopCapture;
    private readonly ScrollableAutomationResolver resolver;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly PixelRect screen;
    private double scale = 1;
    private bool isPaused;
    private ScrollingCompositeBuilder? builder;
    private BgraFrame? previous;
    private int? expectedRows;
    private int relaxationLevel;

    public ScrollingCaptureWindow(ScrollingCaptureRequest request, DesktopCaptureService desktopCapture, ScrollableAutomationResolver resolver)
    {
        this.request = request;
        this.desktopCapture = desktopCapture;
        this.resolver = resolver;
        screen = desktopCapture.VirtualScreenBounds;
        InitializeComponent();
        // Without a scrollable element there is nothing to scroll by itself; scrolling by hand is
        // still stitched.
        isPaused = !resolver.Resolve(request.Region);
        Toolbar.Items = CaptureToolbarItems.Scrolling(isPaused);
        Toolbar.ItemInvoked += Toolbar_ItemInvoked;
        SourceInitialized += (_, _) =>
        {
            // The toolbar can sit over the region, so the window keeps itself out of its frames.
            NativeMethods.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, NativeMethods.WdaExcludeFromCapture);
            FitToScreen();
        };
        DpiChanged += (_, _) => FitToScreen();
        timer.Tick += (_, _) => TakeFrame();
        Loaded += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    public event Action<BitmapSource>? Completed;

    private double CanvasWidth => screen.Width / scale;
    private double CanvasHeight => screen.Height / scale;

    private void FitToScreen()
    {
        scale = CaptureChromeLayout.CoverScreenPixels(this, screen);
        Root.Width = CanvasWidth;
        Root.Height = CanvasHeight;
        var outline = Rect.Inflate(CaptureChromeLayout.ToLayout(request.Region, screen, scale), 3, 3);
        Canvas.SetLeft(RegionFrame, outline.Left);
        Canvas.SetTop(RegionFrame, outline.Top);
        RegionFrame.Width = outline.Width;
        RegionFrame.Height = outline.Height;
        CaptureChromeLayout.PlaceToolbar(Toolbar, outline, CanvasWidth, CanvasHeight);
        PlacePreview(outline);
    }

    /// <summary>
    /// Beside the region, right or else left; hidden where neither side has room, since anything
    /// over the region would be captured.
    /// </summary>
    private void PlacePreview(Rect outline)
    {
        var width = PreviewHost.Width;
        var left = outline.Right + 12 + width <= CanvasWidth - 12 ? outline.Right + 12 : outline.Left - 12 - width;
        PreviewHost.Visibility = left >= 12 ? Visibility.Visible : Visibility.Collapsed;
        PreviewHost.MaxHeight = Math.Max(80, CanvasHeight - 24);
        Canvas.SetLeft(PreviewHost, left);
        Canvas.SetTop(PreviewHost, Math.Clamp(outline.Top, 12, Math.Max(12, CanvasHeight - PreviewHost.MaxHeight - 12)));
    }

    private void TakeFrame()
    {
        var frame = BgraFrameBitmapBridge.ToFrame(desktopCapture.CaptureRegion(request.Region));
        if (builder is null || previous is null)
        {
            builder = new ScrollingCompositeBuilder(frame);
            previous = frame;
            RefreshPreview();
            AutoScroll();
            return;
        }

        var registration = ScrollingFrameRegistrar.Register(previous, frame, expectedRows, relaxationLevel);
        if (registration is { Kind: ScrollingRegistrationKind.Moved, AddedRows: > 1, Confidence: < 0.5 } && expectedRows is not null)
        {
            // The estimate does not fit what moved: measure the distance by search instead.
            registration = ScrollingFrameRegistrar.Register(previous, frame, null, relaxationLevel);
        }

        if (registration.Kind == ScrollingRegistrationKind.Unreliable)
        {
            // The frame is dropped; the next one is compared a little more loosely.
            relaxationLevel = Math.Min(MaximumRelaxation, relaxationLevel + 1);
            return;
        }

        if (registration.Kind == ScrollingRegistrationKind.Moved && registration.AddedRows > 1)
        {
            relaxationLevel = 0;
            if (builder.Append(frame, registration.AddedRows, registration.SeamRow))
            {
                previous = frame;
                RefreshPreview();
            }
        }
        else if (registration.Kind == ScrollingRegistrationKind.Moved && expectedRows is not null)
        {
            // A scroll was asked for but the screen has not caught up yet: wait for it.
            return;
        }

        expectedRows = null;
        if (builder.IsAtCapacity)
        {
            SetPaused(true);
            StatusText.Text = "已达到最长图片，请完成截图";
            return;
        }

        AutoScroll();
    }

    private void AutoScroll()
    {
        var state = resolver.ReadState();
        if (isPaused || !state.IsAvailable)
        {
            return;
        }

        if (state.IsAtBottom)
        {
            SetPaused(true);
            StatusText.Text = "已滚动到底部";
            return;
        }

        // Percentages count rows of the scrolled element's own viewport; each step asks for a
        // share of the region, which is what the next frame must overlap.
        var height = resolver.ViewportHeight;
        var next = ScrollingPositionMath.NextPercent(state.VerticalPercent, state.VerticalViewSize, height, request.Region.Height * ScrollingPositionMath.PageFraction);
        if (next is { } percent && resolver.TrySetVerticalPercent(percent))
        {
            var after = resolver.ReadState();
            expectedRows = ScrollingPositionMath.EstimateMovedRows(
                state.VerticalPercent,
                after.IsAvailable ? after.VerticalPercent : percent,
                state.VerticalViewSize,
                height);
        }
    }

    private void RefreshPreview()
    {
        if (builder is null || PreviewHost.Visibility != Visibility.Visible)
        {
            return;
        }

        var preview = builder.BuildPreview(
            Math.Max(1, (int)((PreviewHost.Width - 16) * scale)),
            Math.Max(1, (int)((PreviewHost.MaxHeight - 60) * scale)));
        PreviewImage.Source = BgraFrameBitmapBridge.ToBitmapSource(preview);
        PreviewImage.Width = preview.Width / scale;
        PreviewImage.Height = preview.Height / scale;
    }

    private void SetPaused(bool paused)
    {
        isPaused = paused;
        Toolbar.Items = CaptureToolbarItems.Scrolling(paused);
    }

    private void Complete()
    {
        timer.Stop();
        if (builder is null)
        {
            TakeFrame();
        }

        Completed?.Invoke(BgraFrameBitmapBridge.ToBitmapSource(builder!.Build()));
        Close();
    }

    private void Toolbar_ItemInvoked(object? sender, CaptureToolbarItem item)
    {
        switch (item.Id)
        {
            case CaptureToolbarItemId.ScrollPause:
                SetPaused(true);
                break;
            case CaptureToolbarItemId.ScrollResume:
                SetPaused(false);
                break;
            case CaptureToolbarItemId.Complete:
                Complete();
                break;
            case CaptureToolbarItemId.Cancel:
                Close();
                break;
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Complete();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }
}
