using System.ComponentModel;
using System.Runtime.InteropServices;
using Clipture.Core.Settings;
using Clipture.Platform.Windows.Interop;

namespace Clipture.Platform.Windows.Input;

/// <summary>
/// System-wide hotkeys registered on the message window; disposing releases every combination.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;
    private const uint ModNoRepeat = 0x4000;

    private readonly NativeMessageWindow messageWindow;
    private readonly Dictionary<int, Action> actions = [];
    private bool disposed;

    public GlobalHotkeyService(NativeMessageWindow messageWindow)
    {
        this.messageWindow = messageWindow;
        messageWindow.MessageReceived += OnMessageReceived;
    }

    /// <summary>
    /// Throws Win32Exception with Windows' error when the combination cannot be registered,
    /// usually because another program holds it.
    /// </summary>
    public void Register(int identifier, HotkeyGesture gesture, Action action)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // MOD_NOREPEAT keeps a held combination from firing again on every keyboard auto-repeat.
        var modifiers = ModNoRepeat |
            (gesture.Alt ? ModAlt : 0) |
            (gesture.Control ? ModControl : 0) |
            (gesture.Shift ? ModShift : 0) |
            (gesture.Windows ? ModWin : 0);
        // Letters and digits share their virtual-key code with their uppercase character.
        if (!NativeMethods.RegisterHotKey(messageWindow.Handle, identifier, modifiers, char.ToUpperInvariant(gesture.Key)))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // The action is stored only after Windows accepts the combination, so Dispose unregisters
        // only identifiers that were registered. Registering an identifier again keeps only the
        // last action.
        actions[identifier] = action;
    }

    private void OnMessageReceived(object? sender, NativeWindowMessageEventArgs args)
    {
        // WParam carries the identifier passed to RegisterHotKey. Hotkeys this service did not
        // register stay unhandled for other listeners.
        if (args.Message != WmHotkey || !actions.TryGetValue((int)args.WParam, out var action))
        {
            return;
        }

        // Marking the message as handled keeps HwndSource from passing it on to default
        // processing.
        args.Handled = true;
        action();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // The handler is detached before the combinations are released, so a WM_HOTKEY that
        // arrives late finds no handler.
        messageWindow.MessageReceived -= OnMessageReceived;
        foreach (var identifier in actions.Keys)
        {
            NativeMethods.UnregisterHotKey(messageWindow.Handle, identifier);
        }

        actions.Clear();
    }
}
