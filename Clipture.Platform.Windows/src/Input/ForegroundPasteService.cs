using System.Runtime.InteropServices;
using Clipture.Platform.Windows.Interop;

namespace Clipture.Platform.Windows.Input;

public sealed class ForegroundPasteService
{
    private const ushort VirtualKeyControl = 0x11;
    private const ushort VirtualKeyV = 0x56;

    public nint GetForegroundWindow() => NativeMethods.GetForegroundWindow();

    /// <summary>
    /// Brings the window back to the front and presses Ctrl+V in it; a zero handle does nothing.
    /// </summary>
    public void Paste(nint targetWindow)
    {
        if (targetWindow == 0)
        {
            return;
        }

        // The window has to be in front before the keys go out, because SendInput delivers them to
        // whichever window has keyboard focus.
        NativeMethods.SetForegroundWindow(targetWindow);
        // The keys nest: Ctrl goes down first and comes up last, so V arrives with Ctrl held and
        // no key is left pressed afterwards.
        NativeMethods.Input[] inputs =
        [
            Key(VirtualKeyControl, 0),
            Key(VirtualKeyV, 0),
            Key(VirtualKeyV, NativeMethods.KeyEventKeyUp),
            Key(VirtualKeyControl, NativeMethods.KeyEventKeyUp)
        ];
        // The size must match the native INPUT structure, or SendInput rejects the whole batch.
        NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.Input>());
    }

    private static NativeMethods.Input Key(ushort virtualKey, uint flags) => new()
    {
        Type = NativeMethods.InputKeyboard,
        Data = new NativeMethods.InputUnion
        {
            Keyboard = new NativeMethods.KeyboardInput { VirtualKey = virtualKey, Flags = flags }
        }
    };
}
