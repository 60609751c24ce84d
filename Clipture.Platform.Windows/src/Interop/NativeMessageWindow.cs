using System.Windows.Interop;

namespace Clipture.Platform.Windows.Interop;

/// <summary>
/// Handled is the only settable member; a listener sets it to claim the message.
/// </summary>
public sealed class NativeWindowMessageEventArgs(int message, nint wParam, nint lParam) : EventArgs
{
    public int Message { get; } = message;
    public nint WParam { get; } = wParam;
    public nint LParam { get; } = lParam;
    public bool Handled { get; set; }
}

/// <summary>
/// A message-only window (its parent is HWND_MESSAGE) that raises every message it receives.
/// </summary>
public sealed class NativeMessageWindow : IDisposable
{
    /// <summary>
    /// -3 is HWND_MESSAGE. A window with this parent is never shown and gets no broadcast messages.
    /// </summary>
    private static readonly nint MessageOnlyParent = -3;
    private readonly HwndSource source;

    public NativeMessageWindow()
    {
        source = new HwndSource(new HwndSourceParameters("Clipture.MessageWindow")
        {
            ParentWindow = MessageOnlyParent,
            WindowStyle = 0
        });
        source.AddHook(Hook);
    }

    public nint Handle => source.Handle;

    public event EventHandler<NativeWindowMessageEventArgs>? MessageReceived;

    private nint Hook(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        var args = new NativeWindowMessageEventArgs(message, wParam, lParam);
        MessageReceived?.Invoke(this, args);
        // The return value is always 0; only the Handled flag tells HwndSource whether the message
        // was consumed.
        handled = args.Handled;
        return 0;
    }

    public void Dispose()
    {
        // The hook is removed before the source is disposed, so messages sent during teardown
        // reach no listener.
        source.RemoveHook(Hook);
        source.Dispose();
    }
}
