using NeonTrail.App.Native;

namespace NeonTrail.App.Input;

/// <summary>
/// A low-level keyboard or mouse hook on the installing thread's message loop. It only watches:
/// every event is handed on unchanged.
/// </summary>
internal sealed class LowLevelHook : IDisposable
{
    /// <summary>Kept in a field so the delegate behind the hook is never collected.</summary>
    private readonly Win32.HookProc _procedure;
    private readonly IntPtr _handle;

    public LowLevelHook(int kind, Action<IntPtr, IntPtr> onEvent)
    {
        _procedure = (code, wParam, lParam) =>
        {
            if (code >= 0) onEvent(wParam, lParam);
            return Win32.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        };
        _handle = Win32.SetWindowsHookEx(kind, _procedure, Win32.GetModuleHandle(null), 0);
    }

    public void Dispose() => Win32.UnhookWindowsHookEx(_handle);
}
