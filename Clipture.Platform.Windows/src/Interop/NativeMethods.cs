using System.Runtime.InteropServices;
using System.Text;

namespace Clipture.Platform.Windows.Interop;

/// <summary>
/// The one home of every Win32 call the program makes.
/// </summary>
public static class NativeMethods
{
    public const int GwlStyle = -16;
    public const int GwlExStyle = -20;
    /// <summary>
    /// This is a long because 0x80000000 does not fit in an int; compare it against the
    /// pointer-sized style value.
    /// </summary>
    public const long WsPopup = 0x80000000L;
    public const long WsExToolWindow = 0x00000080L;
    public const int DwmwaExtendedFrameBounds = 9;
    public const int DwmwaCloaked = 14;
    public const int DwmwaUseImmersiveDarkMode = 20;
    public const int DwmwaSystemBackdropType = 38;
    /// <summary>
    /// The virtual screen spans all monitors. Its X and Y origin is negative when a monitor sits
    /// left of or above the primary one.
    /// </summary>
    public const int SmXVirtualScreen = 76;
    public const int SmYVirtualScreen = 77;
    public const int SmCxVirtualScreen = 78;
    public const int SmCyVirtualScreen = 79;
    /// <summary>
    /// CaptureBlt is OR'd with SrcCopy so that layered windows are included in the copied pixels.
    /// </summary>
    public const uint SrcCopy = 0x00CC0020;
    public const uint CaptureBlt = 0x40000000;
    public const uint InputKeyboard = 1;
    public const uint KeyEventKeyUp = 0x0002;
    /// <summary>
    /// With this affinity, a window is left out of screen captures.
    /// </summary>
    public const uint WdaExcludeFromCapture = 0x00000011;

    /// <summary>
    /// Return false to stop EnumWindows before it reaches the last window.
    /// </summary>
    public delegate bool EnumWindowsProc(nint window, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// The fields run Left, Right, Top, Bottom as in MARGINS, unlike NativeRect; reordering them
    /// would extend the wrong sides.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Margins
    {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }

    /// <summary>
    /// Type selects the union member; InputKeyboard (1) makes the system read Keyboard.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    /// <summary>
    /// The mouse member is never used but sets the union's size, which SendInput checks.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        /// <summary>
        /// Both members overlay the same bytes at offset zero, and MouseInput is the larger one.
        /// </summary>
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardInput
    {
        /// <summary>
        /// Only the virtual key is filled in. A zero Time lets the system stamp the event itself.
        /// </summary>
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        /// <summary>
        /// nint keeps this field pointer-sized, so the struct layout matches both 32-bit and 64-bit
        /// processes.
        /// </summary>
        public nint ExtraInfo;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLength(nint window);

    /// <summary>
    /// maxCount includes the terminating null, so a title of GetWindowTextLength characters needs a
    /// buffer one larger.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint window, StringBuilder text, int maxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(nint window);

    /// <summary>
    /// The overloads differ only in the out type; size must be that type's byte size: 4 for int, 16
    /// for NativeRect.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint window, int attribute, out NativeRect value, int size);

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    public static extern int DwmExtendFrameIntoClientArea(nint window, ref Margins margins);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(nint window, out NativeRect rect);

    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint window);

    /// <summary>
    /// SetLastError is set on the calls whose failure is later read with Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AddClipboardFormatListener(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RemoveClipboardFormatListener(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(nint window, int identifier, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(nint window, int identifier);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Every GetDC has to be paired with a ReleaseDC on the same window.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint window, nint deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateCompatibleDC(nint deviceContext);

    /// <summary>
    /// Create the bitmap from the screen DC, not the memory DC; a bitmap made from a fresh memory
    /// DC is monochrome.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateCompatibleBitmap(nint deviceContext, int width, int height);

    /// <summary>
    /// SelectObject returns the object it replaced. A bitmap cannot be deleted while it is selected
    /// into a DC.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint deviceContext, nint gdiObject);

    [DllImport("gdi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BitBlt(nint destination, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(nint gdiObject);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteDC(nint deviceContext);
}
