namespace Clipture.Core.Settings;

/// <summary>
/// Pure mapping with no side effects; a disabled history always yields null whatever mode was
/// persisted.
/// </summary>
public static class TrayIconInteractionPolicy
{
    /// <summary>Maps the persisted tray mode onto the history-only panel mode.</summary>
    /// <remarks>Returns null when clipboard history is disabled.</remarks>
    public static ClipboardPanelMode? HistoryMode(
        bool clipboardHistoryEnabled,
        ClipboardPanelMode presentationMode) => clipboardHistoryEnabled
            ? presentationMode
            : null;
}
