/*
 * A small window that pins an image on screen, with cursor-anchored wheel zoom, opacity and size
 * presets, copy/save/open actions and keyboard shortcuts. The constructor fits the image into 62%
 * of the work area, centres the window and fixes the scale limits. After that, ApplyScale is the
 * single place that turns a scale into window size and position. The window is always the image at
 * currentScale plus a 36-pixel margin, with a minimum of 156×116. The context menu is rebuilt on
 * every right-click, so its checkmarks reflect the current opacity and scale.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clipture.App.Appearance;
using Clipture.App.Services;
using Clipture.Platform.Windows.Clipboard;

namespace Clipture.App.Editor;

public partial class PinWindow : Window
{
    private readonly System.Windows.Media.Imaging.BitmapSource image;
    private readonly ClipboardBridge clipboard;
    private readonly ImageExportService exportService;
    /// <summary>
    /// Width over height, with the height floored at 1 to avoid dividing by zero.
    /// </summary>
    private readonly double imageAspect;
    private readonly double minimumScale;
    private readonly double maximumScale;
    /// <summary>
    /// Ascending order, which StepScale relies on.
    /// </summary>
    private static readonly double[] ScalePresets = [0.5, 0.75, 1, 1.5, 2];
    /// <summary>
    /// Descending order, so StepOpacity moves toward index 0 to raise opacity.
    /// </summary>
    private static readonly double[] OpacityPresets = [1, 0.85, 0.7, 0.5];
    private double currentScale;
    private bool staysOnTop = true;

    public PinWindow(System.Windows.Media.Imaging.BitmapSource image, ClipboardBridge clipboard, ImageExportService exportService)
    {
        this.image = image;
        this.clipboard = clipboard;
        this.exportService = exportService;
        InitializeComponent();
        SystemThemeService.Attach(this, false);
        PinnedImage.Source = image;
        imageAspect = (double)image.PixelWidth / Math.Max(1, image.PixelHeight);
        var area = SystemParameters.WorkArea;
        // Example: a 2000×1000 image on a 1920×1040 work area gives width min(2000, 1190.4) =
        // 1190.4 and height 595.2, which is under 644.8, so the window becomes 1226.4×631.2.
        var targetWidth = Math.Min(image.PixelWidth, area.Width * 0.62);
        var targetHeight = targetWidth / imageAspect;
        if (targetHeight > area.Height * 0.62)
        {
            targetHeight = area.Height * 0.62;
            targetWidth = targetHeight * imageAspect;
        }
        Width = Math.Max(156, targetWidth + 36);
        Height = Math.Max(116, targetHeight + 36);
        // Derived from the final Width, so the 156 floor can make the starting scale larger than
        // the fitted width implies. In the example above, 1190.4 / 2000 = 0.5952.
        currentScale = (Width - 36) / Math.Max(1, image.PixelWidth);
        // The smallest scale that keeps the image at least 96 pixels wide and 72 tall, floored at
        // 0.05, but never above the starting scale. For 2000×1000 this gives max(0.048, 0.072) =
        // 0.072.
        minimumScale = Math.Min(currentScale, Math.Max(0.05, Math.Max(96.0 / image.PixelWidth, 72.0 / image.PixelHeight)));
        maximumScale = Math.Max(4, currentScale);
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
        UpdateControls(false);
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside a Button are left to the button. Otherwise a double-click closes the
        // window and a single press drags it.
        if (FindVisualParent<Button>(e.OriginalSource as DependencyObject) is not null) return;
        if (e.ClickCount == 2) Close();
        else DragMove();
    }

    private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var anchor = e.GetPosition(this);
        // Each wheel notch multiplies or divides the scale by 1.1 around the cursor.
        var factor = e.Delta > 0 ? 1.10 : 1 / 1.10;
        ApplyScale(currentScale * factor, anchor);
        UpdateControls(true);
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        // Toggles Topmost. The button colour and tooltip show the new state.
        staysOnTop = !staysOnTop;
        Topmost = staysOnTop;
        PinButton.Foreground = staysOnTop ? (System.Windows.Media.Brush)FindResource("AccentBrush") : (System.Windows.Media.Brush)FindResource("SecondaryTextBrush");
        PinButton.ToolTip = staysOnTop ? "保持置顶" : "置于最前";
    }

    private void Window_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var menu = BuildContextMenu();
        menu.PlacementTarget = this;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void Window_MouseEnter(object sender, MouseEventArgs e) => UpdateControls(true);
    private void Window_MouseLeave(object sender, MouseEventArgs e) => UpdateControls(false);

    /// <summary>
    /// Both Visibility and Opacity follow the hover state. The zoom label is refreshed only when
    /// the controls are shown.
    /// </summary>
    private void UpdateControls(bool visible)
    {
        CloseButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        PinButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ZoomBadge.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Opacity = visible ? 1 : 0;
        PinButton.Opacity = visible ? 1 : 0;
        ZoomBadge.Opacity = visible ? 1 : 0;
        if (visible) ZoomText.Text = $"{Math.Round(currentScale * 100):0}%";
    }

    private System.Windows.Controls.ContextMenu BuildContextMenu()
    {
        var menu = new System.Windows.Controls.ContextMenu();
        menu.Items.Add(Item("复制图片", (_, _) => clipboard.WriteImage(image)));
        menu.Items.Add(Item("另存为…", (_, _) => exportService.Save(this, image, "保存贴图")));
        menu.Items.Add(Item("在照片中打开", (_, _) => exportService.OpenInDefaultApplication(image)));
        menu.Items.Add(new Separator());

        var opacity = new MenuItem { Header = "不透明度" };
        foreach (var preset in OpacityPresets)
        {
            // Each iteration captures its own preset, so each item sets its own value.
            var item = Item($"{preset * 100:0}%", (_, _) => Opacity = preset);
            item.IsCheckable = true;
            // A 0.005 tolerance absorbs floating-point drift when marking the current preset.
            item.IsChecked = Math.Abs(Opacity - preset) < 0.005;
            opacity.Items.Add(item);
        }
        menu.Items.Add(opacity);
        menu.Items.Add(Item("提高不透明度", (_, _) => StepOpacity(1)));
        menu.Items.Add(Item("降低不透明度", (_, _) => StepOpacity(-1)));

        var size = new MenuItem { Header = "尺寸" };
        foreach (var preset in ScalePresets)
        {
            var item = Item($"{preset * 100:0}%", (_, _) => ApplyScale(preset));
            item.IsCheckable = true;
            item.IsChecked = Math.Abs(currentScale - preset) < 0.005;
            size.Items.Add(item);
        }
        menu.Items.Add(size);
        menu.Items.Add(Item("放大", (_, _) => StepScale(1)));
        menu.Items.Add(Item("缩小", (_, _) => StepScale(-1)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("关闭贴图", (_, _) => Close()));
        return menu;
    }

    private static MenuItem Item(string title, RoutedEventHandler action)
    {
        var item = new MenuItem { Header = title };
        item.Click += action;
        return item;
    }

    private void ApplyScale(double requestedScale, Point? anchor = null)
    {
        // Keeps the window point under the anchor fixed on screen, defaulting to the window
        // centre. Example: Left 100, Width 400 and anchor X 100 give fraction 0.25 and screen X
        // 200. A new width of 600 then gives Left = 200 - 150 = 50.
        var scale = Math.Clamp(requestedScale, minimumScale, maximumScale);
        var oldX = Left;
        var oldY = Top;
        var oldWidth = Width;
        var oldHeight = Height;
        var anchorPoint = anchor ?? new Point(oldWidth / 2, oldHeight / 2);
        var normalizedX = Math.Clamp(anchorPoint.X / Math.Max(1, oldWidth), 0, 1);
        var normalizedY = Math.Clamp(anchorPoint.Y / Math.Max(1, oldHeight), 0, 1);
        var screenX = oldX + anchorPoint.X;
        var screenY = oldY + anchorPoint.Y;
        // Same 36 margin and 156×116 floor as the constructor.
        var newWidth = Math.Max(156, image.PixelWidth * scale + 36);
        var newHeight = Math.Max(116, image.PixelHeight * scale + 36);
        currentScale = scale;
        Width = newWidth;
        Height = newHeight;
        Left = screenX - normalizedX * newWidth;
        Top = screenY - normalizedY * newHeight;
        // Updates only the label text. Control visibility is left to UpdateControls.
        ZoomText.Text = $"{Math.Round(currentScale * 100):0}%";
    }

    private void StepOpacity(int direction)
    {
        // An opacity not in the list is treated as index 0. Example: at 0.7 (index 2), direction
        // +1 gives index 1, which is 0.85, and the result is clamped at both ends.
        var index = Array.FindIndex(OpacityPresets, value => Math.Abs(value - Opacity) < 0.005);
        if (index < 0) index = 0;
        Opacity = OpacityPresets[Math.Clamp(index - direction, 0, OpacityPresets.Length - 1)];
    }

    private void StepScale(int direction)
    {
        // Up picks the first preset more than 0.005 above the current scale, or else maximumScale.
        // Down picks the largest preset below, or else minimumScale. Example: from 0.5952, up
        // gives 0.75 and down gives 0.5.
        var next = direction > 0
            ? ScalePresets.FirstOrDefault(value => value > currentScale + 0.005, maximumScale)
            : ScalePresets.Reverse().FirstOrDefault(value => value < currentScale - 0.005, minimumScale);
        ApplyScale(next);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes, Ctrl+C copies and Ctrl+S saves. HasFlag also accepts these with extra
        // modifiers such as Shift.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            clipboard.WriteImage(image);
            e.Handled = true;
        }
        else if (e.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            exportService.Save(this, image, "保存贴图");
            e.Handled = true;
        }
    }

    /// <summary>
    /// Walks up the visual tree starting at the element itself, and returns null when the input is
    /// null or the root is reached with no match.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T match) return match;
            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }
        return null;
    }
}
