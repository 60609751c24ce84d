/*
 * Immutable settings record whose init-only properties start at the hotkey constants, enabled
 * flags and a 365-day retention. An object initializer that leaves a property out keeps that
 * default, and a with-expression yields a changed copy instead of mutating a shared instance.
 */
using Clipture.Core.Geometry;

namespace Clipture.Core.Settings;

public sealed record AppSettings
{
    public const string DefaultCaptureHotkey = "Win+Ctrl+A";
    public const string PreviousDefaultCaptureHotkey = "Ctrl+Alt+A";
    public const string DefaultClipboardHotkey = "Ctrl+Shift+V";
    public const string DefaultReselectHotkey = "Ctrl+Alt+L";
    public const string DefaultColorPickerHotkey = "Ctrl+Alt+C";

    /// <summary>
    /// Hotkeys are stored as text in the form HotkeyGesture.Parse accepts, such as "Win+Ctrl+A".
    /// </summary>
    public string CaptureHotkey { get; init; } = DefaultCaptureHotkey;
    public string ClipboardHotkey { get; init; } = DefaultClipboardHotkey;
    public string ReselectHotkey { get; init; } = DefaultReselectHotkey;
    public string ColorPickerHotkey { get; init; } = DefaultColorPickerHotkey;
    public bool ClipboardHistoryEnabled { get; init; } = true;
    public ClipboardPanelMode ClipboardPanelMode { get; init; } =
        ClipboardPanelMode.Docked;
    public bool LaunchAtLogin { get; init; } = true;
    public bool PlayCaptureSound { get; init; } = true;
    public bool ShowSelectionBorder { get; init; } = true;
    public bool IncludeWindowPresentation { get; init; } = true;
    public int ClipboardRetentionDays { get; init; } = 365;
    /// <summary>
    /// Nullable with no initializer, so it stays null until a region is assigned.
    /// </summary>
    public PixelRect? LastCaptureRegion { get; init; }
}

public enum ClipboardPanelMode
{
    Docked,
    Popover
}
