/*
 * Declares the user32, shell32 and shcore functions the program calls, together with the structs
 * they marshal. It adds small helpers over some of them: reading a window's class name, changing
 * its extended style, finding the DPI scale of the monitor at a point, and sampling the left mouse
 * button. Most declarations are public and are called directly elsewhere. The raw calls behind the
 * helpers stay private.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Notchy.Core;

/// <summary>The Win32 calls the program makes.</summary>
public static class Native
{
    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// CharSet.Unicode with the fixed ByValTStr sizes lays out the wide-character form of the
    /// shell's file-info struct: 260 characters for the display name and 80 for the type name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    /// <summary>
    /// SHGFI_ICON makes SHGetFileInfo return an icon handle in hIcon, which the caller frees with
    /// DestroyIcon. SHGFI_LARGEICON is zero, so the large size is the default and SHGFI_SMALLICON
    /// switches to the small one.
    /// </summary>
    public const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0x0, SHGFI_SMALLICON = 0x1;
    /// <summary>
    /// These are the Win32 sentinel handles. Passed to SetWindowPos as the insert-after window, -1
    /// puts a window above all non-topmost windows. Used as a parent, -3 makes a window
    /// message-only.
    /// </summary>
    public static readonly nint HWND_TOPMOST = -1;
    public static readonly nint HWND_MESSAGE = -3;
    const int GWL_EXSTYLE = -20;

    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern nint GetShellWindow();
    [DllImport("user32.dll")] public static extern nint GetDesktopWindow();
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out RECT r);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint hwnd, StringBuilder name, int max);
    /// <summary>
    /// The Ptr variants read and write a pointer-sized value, carried here as nint.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern nint MonitorFromPoint(POINT p, uint flags);
    /// <summary>
    /// When shcore.dll or this export cannot be loaded, the call throws; ScaleForPoint catches that
    /// and answers 1.
    /// </summary>
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
    [DllImport("user32.dll")] public static extern bool DestroyIcon(nint icon);
    /// <summary>
    /// SetLastError lets a caller read, through Marshal.GetLastWin32Error, why a registration
    /// failed, for example because another program already holds the combination.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] public static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] public static extern bool RemoveClipboardFormatListener(nint hwnd);
    /// <summary>
    /// The number changes with every clipboard change, so a value stored right after the program
    /// writes to the clipboard later shows whether anything else has written since.
    /// </summary>
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();

    public static string ClassOf(nint hwnd)
    {
        var sb = new StringBuilder(256);
        // GetClassName returns the number of characters copied, so zero means failure and yields
        // an empty string. 256 characters is the longest a window class name can be.
        return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    /// <summary>Sets the bits of add and clears those of remove in the window's extended style.</summary>
    public static void AddExStyle(nint hwnd, long add, long remove) =>
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, (nint)(((long)GetWindowLongPtr(hwnd, GWL_EXSTYLE) | add) & ~remove));

    /// <summary>The DPI scale (1.0 at 96 DPI) of the monitor nearest to a point in physical pixels.</summary>
    public static double ScaleForPoint(int x, int y)
    {
        // MONITOR_DEFAULTTONEAREST, MDT_EFFECTIVE_DPI
        try { return GetDpiForMonitor(MonitorFromPoint(new POINT { X = x, Y = y }, 2), 0, out var dpi, out _) == 0 ? dpi / 96.0 : 1; }
        catch { return 1; }
    }

    /// <summary>
    /// GetAsyncKeyState sets the high bit, 0x8000, while the key is down at the moment of the call.
    /// 0x01 is the virtual-key code of the left mouse button.
    /// </summary>
    public static bool LeftButtonDown => (GetAsyncKeyState(0x01) & 0x8000) != 0;
}
