/*
 * Declares the Windows API functions, structures and constants the rest of the program calls
 * through P/Invoke. App registers its toggle shortcut with RegisterHotKey and watches for
 * WM_HOTKEY. LowLevelHook installs keyboard and mouse hooks through SetWindowsHookEx, and
 * GestureController and TrailOverlay read the hook data as KBDLLHOOKSTRUCT and MSLLHOOKSTRUCT.
 * GestureController sends keys as arrays of INPUT through SendInput, and TrailOverlay sizes its
 * window from the virtual-screen metrics and reads GetCursorPos. The sequential structures keep
 * their fields in native order, so their layout has to match the Windows definitions field for
 * field.
 */
using System.Runtime.InteropServices;

namespace NeonTrail.App.Native;

/// <summary>The Windows API calls, structures and constants the program uses.</summary>
internal static class Win32
{
    /// <summary>
    /// Signature of a window procedure. A delegate handed to native code must stay referenced for
    /// as long as Windows can call it, which is why LowLevelHook keeps its HookProc in a field.
    /// </summary>
    public delegate IntPtr WndProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// For low-level hooks, wParam carries the message id (WM_MOUSEMOVE, WM_KEYDOWN and so on) and
    /// lParam points at the hook structure. A negative code must be passed on untouched, which is
    /// why LowLevelHook calls back only when code &gt;= 0.
    /// </summary>
    public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    // Window styles and messages.
    public const uint WS_POPUP = 0x80000000;
    public const int WS_EX_TOPMOST = 0x00000008;
    public const int WS_EX_TRANSPARENT = 0x00000020;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_LAYERED = 0x00080000;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const uint WM_MOUSEACTIVATE = 0x0021;
    public const uint WM_HOTKEY = 0x0312;
    public const int MA_NOACTIVATE = 3;
    public const int SW_HIDE = 0;
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_SHOWWINDOW = 0x0040;
    /// <summary>
    /// Passed as SetWindowPos's insertAfter, it places a window above every non-topmost window.
    /// </summary>
    public static readonly IntPtr HWND_TOPMOST = new(-1);

    // Screen and input hooks.
    public const int SM_XVIRTUALSCREEN = 76;
    public const int SM_YVIRTUALSCREEN = 77;
    public const int SM_CXVIRTUALSCREEN = 78;
    public const int SM_CYVIRTUALSCREEN = 79;
    public const int WH_KEYBOARD_LL = 13;
    public const int WH_MOUSE_LL = 14;
    public const uint WM_MOUSEMOVE = 0x0200;
    public const uint WM_KEYDOWN = 0x0100;
    /// <summary>
    /// Keys pressed with Alt held, and Alt itself, arrive as WM_SYSKEYDOWN rather than WM_KEYDOWN,
    /// so GestureController.OnKey accepts both.
    /// </summary>
    public const uint WM_SYSKEYDOWN = 0x0104;
    /// <summary>
    /// Set on events produced by SendInput. GestureController skips such events, so keys it sends
    /// itself never start or end a stroke.
    /// </summary>
    public const uint LLKHF_INJECTED = 0x10;

    // Sent keys.
    public const uint INPUT_KEYBOARD = 1;
    /// <summary>
    /// A KEYBDINPUT with dwFlags 0 is a press and one with this flag is a release, which is how
    /// GestureController.Press builds its press and release pairs.
    /// </summary>
    public const uint KEYEVENTF_KEYUP = 0x0002;

    // Layered windows.
    public const byte AC_SRC_OVER = 0x00;
    public const byte AC_SRC_ALPHA = 0x01;
    /// <summary>
    /// With AC_SRC_ALPHA, the layered window is blended per pixel from the bitmap's alpha channel,
    /// and its colours are taken as premultiplied by that alpha.
    /// </summary>
    public const uint ULW_ALPHA = 0x00000002;

    // Hotkeys.
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    /// <summary>
    /// Holding Ctrl+Alt+T raises WM_HOTKEY once instead of repeating, so one held press flips the
    /// trail only once.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;

    // Shell icons.
    public const uint SHGFI_SMALLICON = 0x000000001;
    public const uint SHGFI_PIDL = 0x000000008;
    public const uint SHGFI_ICON = 0x000000100;

    // Credentials.
    public const uint CRED_TYPE_GENERIC = 1;
    /// <summary>
    /// The credential outlives the logon session and stays for this user on this machine.
    /// </summary>
    public const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Right and Bottom lie one past the last pixel, so Left 10 and Right 30 give a Width of
        /// 20.
        /// </summary>
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        /// <summary>
        /// Cursor position in screen coordinates. GestureController stores these values directly as
        /// stroke points.
        /// </summary>
        public POINT pt;
        public uint mouseData;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        /// <summary>
        /// Selects which member of the union Windows reads. GestureController sets INPUT_KEYBOARD
        /// and fills only ki.
        /// </summary>
        public uint type;
        public INPUTUNION u;
    }

    /// <summary>Holds the mouse member too, so that INPUT has the size SendInput expects.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct INPUTUNION
    {
        /// <summary>
        /// Both members start at offset 0, so the same bytes hold either one.
        /// </summary>
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        /// <summary>
        /// Without a scan-code flag, Windows uses wVk. GestureController leaves wScan at 0.
        /// </summary>
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE
    {
        public int cx;
        public int cy;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    /// <summary>
    /// The pointer fields let a caller leave an item out by passing null, and each pointee must
    /// stay in place for the length of the call. cbSize must hold the structure's size, and
    /// prcDirty lets an update cover only part of the window.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct UPDATELAYEREDWINDOWINFO
    {
        public int cbSize;
        public IntPtr hdcDst;
        public POINT* pptDst;
        public SIZE* psize;
        public IntPtr hdcSrc;
        public POINT* pptSrc;
        public uint crKey;
        public BLENDFUNCTION* pblend;
        public uint dwFlags;
        public RECT* prcDirty;
    }

    /// <summary>
    /// lpfnWndProc takes a function pointer made from a WndProc delegate, and that delegate must
    /// stay referenced while the class is in use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    /// <summary>
    /// A negative biHeight makes the bitmap top-down, with row 0 at the top. biSize must hold the
    /// structure's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    /// <summary>
    /// The sizes 260 and 80 match the fixed character arrays of the native structure. An icon
    /// returned in hIcon belongs to the caller and is released with DestroyIcon.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>
    /// Strings marshal as UTF-16 to match CredWriteW. CredentialBlob points at CredentialBlobSize
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    /// <summary>
    /// With null it returns the running executable's module, which LowLevelHook passes when
    /// installing its hooks.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string? moduleName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassEx(ref WNDCLASSEX windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr DefWindowProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern unsafe bool UpdateLayeredWindowIndirect(IntPtr hwnd, UPDATELAYEREDWINDOWINFO* info);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetCursorPos(out POINT point);

    /// <summary>
    /// With threadId 0, a low-level hook sees input from the whole desktop, and its callback runs
    /// on the installing thread's message loop. The call returns zero when it fails.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(int kind, HookProc procedure, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(IntPtr hook);

    /// <summary>
    /// size must equal Marshal.SizeOf&lt;INPUT&gt;() or Windows rejects the call. The return value
    /// is the number of events inserted.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool LockWorkStation();

    /// <summary>
    /// Returns false when another program already holds the combination, and App records that
    /// result in ToggleShortcutAvailable.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr hwnd, int id);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyIcon(IntPtr icon);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER info, uint usage, out IntPtr bits,
        IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    public static extern IntPtr SelectObject(IntPtr dc, IntPtr gdiObject);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr gdiObject);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(IntPtr dc);

    /// <summary>
    /// Blocks until the desktop compositor has presented its next frame.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmFlush();

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// The pidl it returns is allocated by the shell, and the caller frees it with CoTaskMemFree.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHParseDisplayName(string name, IntPtr bindContext, out IntPtr pidl, uint attributesIn,
        out uint attributesOut);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr SHGetFileInfo(IntPtr pidl, uint fileAttributes, ref SHFILEINFO info, uint size, uint flags);

    [DllImport("ole32.dll")]
    public static extern void CoTaskMemFree(IntPtr memory);

    /// <summary>
    /// The credential buffer it returns belongs to the caller and is released with CredFree.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CredRead(string target, uint type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CredDelete(string target, uint type, int flags);

    [DllImport("advapi32.dll")]
    public static extern void CredFree(IntPtr buffer);
}
