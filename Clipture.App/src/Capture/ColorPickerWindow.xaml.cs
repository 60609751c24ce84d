using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Clipture.Core.Scrolling;
using Clipture.Platform.Windows.Capture;
using Clipture.Platform.Windows.Clipboard;

namespace Clipture.App.Capture;

/// <summary>
/// Shows the frozen desktop with a loupe beside the mouse; a click or Enter copies the colour
/// under it as #RRGGBB.
/// </summary>
public partial class ColorPickerWindow : Window
{
    // An odd number of pixels across, so one pixel sits in the middle.
    private const int LoupePixels = 13;
    private readonly FrozenDesktopFrame frame;
    private readonly ClipboardBridge clipboard;
    private readonly BgraFrame pixels;
    private readonly ImageBrush magnified;
    private double scale = 1;
    private string hex = string.Empty;

    public ColorPickerWindow(FrozenDesktopFrame frame, ClipboardBridge clipboard)
    {
        this.frame = frame;
        this.clipboard = clipboard;
        pixels = BgraFrameBitmapBridge.ToFrame(frame.Bitmap);
        InitializeComponent();
        Desktop.Source = frame.Bitmap;
        magnified = new ImageBrush(frame.Bitmap) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
        Magnified.Fill = magnified;
        SourceInitialized += (_, _) => FitToFrame();
        DpiChanged += (_, _) => FitToFrame();
        Loaded += (_, _) => ShowColorAt(Mouse.GetPosition(Root));
    }

    private void FitToFrame()
    {
        scale = CaptureChromeLayout.CoverScreenPixels(this, frame.PixelBounds);
        Root.Width = Desktop.Width = Width;
        Root.Height = Desktop.Height = Height;
    }

    private void ShowColorAt(Point position)
    {
        var x = Math.Clamp((int)Math.Floor(position.X * scale), 0, pixels.Width - 1);
        var y = Math.Clamp((int)Math.Floor(position.Y * scale), 0, pixels.Height - 1);
        var offset = y * pixels.Stride + x * 4;
        var (blue, green, red) = (pixels.Pixels[offset], pixels.Pixels[offset + 1], pixels.Pixels[offset + 2]);
        hex = $"#{red:X2}{green:X2}{blue:X2}";
        HexText.Text = hex;
        RgbText.Text = $"{red}, {green}, {blue}";
        Swatch.Background = new SolidColorBrush(Color.FromRgb(red, green, blue));
        // The frozen frame is a 96 DPI bitmap, so its units are its pixels.
        magnified.Viewbox = new Rect(x - LoupePixels / 2, y - LoupePixels / 2, LoupePixels, LoupePixels);

        Loupe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = Loupe.DesiredSize;
        var left = position.X + 20 + size.Width <= Root.Width ? position.X + 20 : position.X - 20 - size.Width;
        var top = position.Y + 20 + size.Height <= Root.Height ? position.Y + 20 : position.Y - 20 - size.Height;
        Canvas.SetLeft(Loupe, Math.Max(0, left));
        Canvas.SetTop(Loupe, Math.Max(0, top));
    }

    private void Pick()
    {
        clipboard.WriteText(hex);
        Close();
    }

    private void Window_MouseMove(object sender, MouseEventArgs e) => ShowColorAt(e.GetPosition(Root));

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Pick();

    private void Window_MouseRightButtonUp(object sender, MouseButtonEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Pick();
        }
        else if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
