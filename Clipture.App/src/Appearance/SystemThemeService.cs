using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Clipture.Platform.Windows.Interop;
using Microsoft.Win32;

namespace Clipture.App.Appearance;

/// <summary>
/// Keeps the application's theme brushes and the windows' frames in step with the Windows app
/// theme (light or dark).
/// </summary>
public static class SystemThemeService
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    // The system backdrop attribute exists from Windows 11 22H2 on.
    private const int BackdropBuild = 22621;
    private const int MainWindowBackdrop = 2;
    private static readonly Color Accent = Color.FromRgb(0, 122, 255);
    private static readonly List<Window> AttachedWindows = [];
    private static Application? application;

    public static void Initialize(Application app)
    {
        application = app;
        ApplyBrushes();
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    public static void Shutdown() => SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;

    /// <summary>
    /// Gives the window the current theme's title bar and keeps it in step; with useBackdrop the
    /// window shows the system backdrop (Mica) where Windows offers it.
    /// </summary>
    public static void Attach(Window window, bool useBackdrop)
    {
        AttachedWindows.Add(window);
        window.Closed += (_, _) => AttachedWindows.Remove(window);
        window.SourceInitialized += (_, _) =>
        {
            ApplyFrame(window);
            if (useBackdrop && Environment.OSVersion.Version.Build >= BackdropBuild)
            {
                UseBackdrop(window);
            }
        };
    }

    private static bool IsLightTheme()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
    }

    private static void ApplyBrushes()
    {
        if (application is null)
        {
            return;
        }

        var light = IsLightTheme();
        SetBrush("AccentBrush", Accent);
        SetBrush("ElevatedSurfaceBrush", light ? Color.FromRgb(255, 255, 255) : Color.FromRgb(44, 44, 46));
        SetBrush("PrimaryTextBrush", light ? Color.FromRgb(29, 29, 31) : Color.FromRgb(245, 245, 247));
        SetBrush("SecondaryTextBrush", light ? Color.FromRgb(110, 110, 115) : Color.FromRgb(152, 152, 157));
    }

    private static void SetBrush(string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        application!.Resources[key] = brush;
    }

    private static void ApplyFrame(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0)
        {
            return;
        }

        var dark = IsLightTheme() ? 0 : 1;
        NativeMethods.DwmSetWindowAttribute(handle, NativeMethods.DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
    }

    private static void UseBackdrop(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // The backdrop shows through only where WPF paints nothing and the frame covers the
        // whole client area.
        window.Background = Brushes.Transparent;
        HwndSource.FromHwnd(handle)!.CompositionTarget.BackgroundColor = Colors.Transparent;
        var margins = new NativeMethods.Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        NativeMethods.DwmExtendFrameIntoClientArea(handle, ref margins);
        var backdrop = MainWindowBackdrop;
        NativeMethods.DwmSetWindowAttribute(handle, NativeMethods.DwmwaSystemBackdropType, ref backdrop, sizeof(int));
    }

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        application?.Dispatcher.BeginInvoke(() =>
        {
            ApplyBrushes();
            foreach (var window in AttachedWindows)
            {
                ApplyFrame(window);
            }
        });
    }
}
