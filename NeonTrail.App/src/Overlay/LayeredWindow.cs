/*
 * Creates a borderless popup window over the given screen rectangle that stays topmost, lets mouse
 * input pass through and never takes focus, and backs it with a 32-bit top-down DIB section
 * selected into a memory DC. That DIB's pixel memory is wrapped directly as a SkiaSharp surface,
 * so drawing on Canvas writes straight into the bitmap the compositor reads. Present flushes Skia
 * and hands the DC to UpdateLayeredWindowIndirect with per-pixel alpha. SetVisible and KeepOnTop
 * track visibility in _visible and reassert topmost order. Dispose tears down the Skia surface and
 * the GDI objects before destroying the window.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using NeonTrail.App.Native;
using SkiaSharp;

namespace NeonTrail.App.Overlay;

/// <summary>
/// A click-through, always-on-top layered window whose BGRA surface is composited onto the
/// desktop pixel for pixel: transparent wherever nothing is drawn, alpha-premultiplied
/// everywhere else.
/// </summary>
internal sealed class LayeredWindow : IDisposable
{
    private const string ClassName = "NeonTrailOverlay";
    private static bool _registered;
    /// <summary>
    /// Held in a static field so the delegate stays reachable while native code keeps the function
    /// pointer taken from it.
    /// </summary>
    private static readonly Win32.WndProc Procedure = WindowProcedure;

    private readonly IntPtr _dc;
    private readonly IntPtr _bitmap;
    private readonly IntPtr _previousBitmap;
    private readonly SKSurface _surface;
    /// <summary>
    /// Starts false because WS_POPUP is created without WS_VISIBLE, so the window begins hidden.
    /// </summary>
    private bool _visible;

    public IntPtr Handle { get; }

    public Win32.RECT Bounds { get; }

    public SKCanvas Canvas => _surface.Canvas;

    public LayeredWindow(Win32.RECT bounds)
    {
        Bounds = bounds;

        var instance = Win32.GetModuleHandle(null);

        // The class is registered on the first construction only, and later windows reuse it by
        // ClassName.
        if (!_registered)
        {
            var windowClass = new Win32.WNDCLASSEX
            {
                cbSize = Marshal.SizeOf<Win32.WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Procedure),
                hInstance = instance,
                lpszClassName = ClassName
            };

            Win32.RegisterClassEx(ref windowClass);
            _registered = true;
        }

        // WS_EX_NOACTIVATE: showing the overlay never takes the foreground from the app being picked.
        Handle = Win32.CreateWindowEx(
            Win32.WS_EX_LAYERED | Win32.WS_EX_TOPMOST | Win32.WS_EX_TRANSPARENT |
            Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE,
            ClassName, "NeonTrail", Win32.WS_POPUP,
            bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);

        if (Handle == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // A negative height makes the first row the top row, matching Skia's row order. Thirty-two
        // bits per pixel gives the stride of Width * 4 used below; for example, 1920 pixels wide
        // means 7680 bytes per row.
        var info = new Win32.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<Win32.BITMAPINFOHEADER>(),
            biWidth = bounds.Width,
            biHeight = -bounds.Height, // top-down
            biPlanes = 1,
            biBitCount = 32
        };

        _dc = Win32.CreateCompatibleDC(IntPtr.Zero);
        // The pixels pointer returned here is the bitmap's own memory, and the Skia surface below
        // renders into it in place.
        _bitmap = Win32.CreateDIBSection(_dc, ref info, 0, out var pixels, IntPtr.Zero, 0);
        // The previous selection is kept so Dispose can restore it before deleting the bitmap.
        _previousBitmap = Win32.SelectObject(_dc, _bitmap);

        // Premultiplied BGRA matches what AC_SRC_ALPHA blending expects from the source bitmap.
        _surface = SKSurface.Create(new SKImageInfo(
            bounds.Width, bounds.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
            pixels, bounds.Width * 4);

        // Start out fully transparent.
        _surface.Canvas.Clear(SKColors.Transparent);
        // Pushes the cleared surface once, so the window has layered content before it is first
        // shown.
        Present(null);
    }

    /// <summary>Presents the surface; <paramref name="dirty"/> limits the recomposition to the region that changed.</summary>
    public void Present(Win32.RECT? dirty)
    {
        // Skia must finish any pending drawing into the DIB before GDI reads it.
        _surface.Canvas.Flush();

        var position = new Win32.POINT { X = Bounds.Left, Y = Bounds.Top };
        var size = new Win32.SIZE { cx = Bounds.Width, cy = Bounds.Height };
        var source = new Win32.POINT();

        // With a constant alpha of 255, only each pixel's own alpha decides its transparency.
        var blend = new Win32.BLENDFUNCTION
        {
            BlendOp = Win32.AC_SRC_OVER,
            SourceConstantAlpha = 255,
            AlphaFormat = Win32.AC_SRC_ALPHA
        };

        unsafe
        {
            // Copied into a local so its address can be taken. When dirty is null the empty rect
            // is never passed on, and a null prcDirty recomposites the whole window.
            var sourceRect = dirty ?? new Win32.RECT();

            var update = new Win32.UPDATELAYEREDWINDOWINFO
            {
                cbSize = sizeof(Win32.UPDATELAYEREDWINDOWINFO),
                pptDst = &position,
                psize = &size,
                hdcSrc = _dc,
                pptSrc = &source,
                pblend = &blend,
                dwFlags = Win32.ULW_ALPHA,
                prcDirty = dirty is null ? null : &sourceRect
            };

            Win32.UpdateLayeredWindowIndirect(Handle, &update);
        }
    }

    public void SetVisible(bool visible)
    {
        // Returning early avoids redundant SetWindowPos and ShowWindow calls.
        if (visible == _visible)
        {
            return;
        }

        _visible = visible;

        if (visible)
        {
            // Shows the window and raises it to topmost in one call without activating it.
            Win32.SetWindowPos(Handle, Win32.HWND_TOPMOST, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW);
        }
        else
        {
            Win32.ShowWindow(Handle, Win32.SW_HIDE);
        }
    }

    /// <summary>Re-seats the window above everything (the taskbar re-acquires topmost when it activates).</summary>
    public void KeepOnTop()
    {
        // A hidden overlay is not re-seated.
        if (_visible)
        {
            Win32.SetWindowPos(Handle, Win32.HWND_TOPMOST, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
        }
    }

    /// <summary>
    /// Answering WM_MOUSEACTIVATE with MA_NOACTIVATE keeps a click from activating the overlay.
    /// Every other message gets default handling.
    /// </summary>
    private static IntPtr WindowProcedure(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam) =>
        message == Win32.WM_MOUSEACTIVATE ? (IntPtr)Win32.MA_NOACTIVATE
            : Win32.DefWindowProc(hwnd, message, wParam, lParam);

    public void Dispose()
    {
        // The surface goes first because it points into the DIB memory. The original bitmap is
        // then reselected so that _bitmap is no longer selected into the DC when it is deleted.
        _surface.Dispose();
        Win32.SelectObject(_dc, _previousBitmap);
        Win32.DeleteObject(_bitmap);
        Win32.DeleteDC(_dc);
        Win32.DestroyWindow(Handle);
    }
}
