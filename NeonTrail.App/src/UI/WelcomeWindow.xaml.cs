/*
 * Shows a welcome window that opens settings or simply closes. It sets two window attributes on
 * the native window through DwmSetWindowAttribute, and the first follows the dark-frame flag.
 */
using System.Windows;
using System.Windows.Interop;
using NeonTrail.App.Native;

namespace NeonTrail.App.UI;

internal partial class WelcomeWindow : Window
{
    private readonly Action _openSettings;
    private bool _darkFrame;

    public WelcomeWindow(Action openSettings, bool darkFrame)
    {
        InitializeComponent();
        _openSettings = openSettings;
        _darkFrame = darkFrame;
        // Clamped to 280..540, e.g. a 500-wide work area gives 468.
        Width = Math.Min(540, Math.Max(280, SystemParameters.WorkArea.Width - 32));
        MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height - 48);
        SourceInitialized += (_, _) => ApplyWindowFrame();
    }

    public void SetDarkFrame(bool dark)
    {
        _darkFrame = dark;
        ApplyWindowFrame();
    }

    private void ApplyWindowFrame()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no handle, so SetDarkFrame only stores the flag and
        // the constructor's handler applies it later.
        if (hwnd == IntPtr.Zero) return;
        int useDark = _darkFrame ? 1 : 0;
        Win32.DwmSetWindowAttribute(hwnd, 20, ref useDark, sizeof(int));
        int corner = 2;
        Win32.DwmSetWindowAttribute(hwnd, 33, ref corner, sizeof(int));
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e) => _openSettings();
    private void KeepRunning_Click(object sender, RoutedEventArgs e) => Close();
}
