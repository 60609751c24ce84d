using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clipture.App.Appearance;
using Clipture.App.Controls;
using Clipture.Core.Settings;
using Clipture.Platform.Windows.Clipboard;

namespace Clipture.App;

/// <summary>
/// Every change applies at once through ApplySettings; a refused change is explained and the
/// controls go back to the settings in force.
/// </summary>
public partial class SettingsWindow : Window
{
    private static readonly int[] RetentionChoices = [7, 30, 90, 365];
    private readonly ClipboardHistoryRepository repository;
    private AppSettings current;
    private bool refreshing;

    public SettingsWindow(AppSettings settings, ClipboardHistoryRepository repository)
    {
        current = settings;
        this.repository = repository;
        InitializeComponent();
        SystemThemeService.Attach(this, true);
        RecordHotkey(CaptureHotkeyBox, (candidate, text) => candidate with { CaptureHotkey = text });
        RecordHotkey(ClipboardHotkeyBox, (candidate, text) => candidate with { ClipboardHotkey = text });
        RecordHotkey(ReselectHotkeyBox, (candidate, text) => candidate with { ReselectHotkey = text });
        RecordHotkey(ColorPickerHotkeyBox, (candidate, text) => candidate with { ColorPickerHotkey = text });
        // Click is raised only by the user, never by the refresh below.
        PlayCaptureSoundBox.Click += (_, _) => Apply(current with { PlayCaptureSound = PlayCaptureSoundBox.IsChecked == true });
        ShowSelectionBorderBox.Click += (_, _) => Apply(current with { ShowSelectionBorder = ShowSelectionBorderBox.IsChecked == true });
        IncludeWindowPresentationBox.Click += (_, _) => Apply(current with { IncludeWindowPresentation = IncludeWindowPresentationBox.IsChecked == true });
        ClipboardHistoryEnabledBox.Click += (_, _) => Apply(current with { ClipboardHistoryEnabled = ClipboardHistoryEnabledBox.IsChecked == true });
        LaunchAtLoginBox.Click += (_, _) => Apply(current with { LaunchAtLogin = LaunchAtLoginBox.IsChecked == true });
        PanelModeBox.SelectionChanged += (_, _) => Apply(current with { ClipboardPanelMode = PanelModeBox.SelectedIndex == 1 ? ClipboardPanelMode.Popover : ClipboardPanelMode.Docked });
        RetentionBox.SelectionChanged += (_, _) =>
        {
            if (RetentionBox.SelectedItem is ComboBoxItem { Tag: int days })
            {
                Apply(current with { ClipboardRetentionDays = days });
            }
        };
        Refresh();
    }

    public Func<AppSettings, string?>? ApplySettings { get; set; }

    private void Apply(AppSettings candidate)
    {
        if (refreshing || candidate == current)
        {
            return;
        }

        // Null means the change took effect; anything else is the reason it did not.
        var message = ApplySettings?.Invoke(candidate);
        if (message is null)
        {
            current = candidate;
        }
        else
        {
            MacAlertWindow.Show(this, "设置没有生效", message);
        }

        Refresh();
    }

    private void Refresh()
    {
        refreshing = true;
        CaptureHotkeyBox.Text = current.CaptureHotkey;
        ClipboardHotkeyBox.Text = current.ClipboardHotkey;
        ReselectHotkeyBox.Text = current.ReselectHotkey;
        ColorPickerHotkeyBox.Text = current.ColorPickerHotkey;
        PlayCaptureSoundBox.IsChecked = current.PlayCaptureSound;
        ShowSelectionBorderBox.IsChecked = current.ShowSelectionBorder;
        IncludeWindowPresentationBox.IsChecked = current.IncludeWindowPresentation;
        ClipboardHistoryEnabledBox.IsChecked = current.ClipboardHistoryEnabled;
        LaunchAtLoginBox.IsChecked = current.LaunchAtLogin;
        PanelModeBox.SelectedIndex = current.ClipboardPanelMode == ClipboardPanelMode.Popover ? 1 : 0;
        RetentionBox.Items.Clear();
        foreach (var days in RetentionChoices.Append(current.ClipboardRetentionDays).Distinct().Order())
        {
            RetentionBox.Items.Add(new ComboBoxItem { Content = $"{days} 天", Tag = days });
        }

        RetentionBox.SelectedItem = RetentionBox.Items.Cast<ComboBoxItem>().First(item => (int)item.Tag == current.ClipboardRetentionDays);
        refreshing = false;
    }

    /// <summary>
    /// The field takes the combination pressed in it, written as HotkeyGesture writes it; one that
    /// HotkeyGesture refuses is explained and not applied. Tab and Shift+Tab still move between
    /// fields.
    /// </summary>
    private void RecordHotkey(TextBox box, Func<AppSettings, string, AppSettings> update)
    {
        box.PreviewKeyDown += (_, e) =>
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Tab && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift)
            {
                return;
            }

            e.Handled = true;
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            {
                return;
            }

            var parts = new List<string>();
            if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) parts.Add("Win");
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            parts.Add(key switch
            {
                >= Key.A and <= Key.Z => key.ToString(),
                >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
                _ => key.ToString()
            });
            try
            {
                Apply(update(current, HotkeyGesture.Parse(string.Join('+', parts)).ToString()));
            }
            catch (FormatException exception)
            {
                MacAlertWindow.Show(this, "快捷键无效", exception.Message);
                Refresh();
            }
        };
    }

    private async void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        if (MacAlertWindow.Show(this, "清空剪贴板历史？", "所有剪贴板记录和其中的图片都会被删除，且无法恢复。", "清空", "取消"))
        {
            await repository.ClearAsync();
        }
    }
}
