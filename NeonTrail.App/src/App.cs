using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using NeonTrail.App.Input;
using NeonTrail.App.Native;
using NeonTrail.App.Overlay;
using NeonTrail.App.Platform;
using NeonTrail.App.UI;
using NeonTrail.Gestures;
using NeonTrail.Updates;
using Forms = System.Windows.Forms;
using LicenseManager = NeonTrail.Licensing.LicenseManager;

namespace NeonTrail.App;

/// <summary>
/// The tray program: loads the settings and the licence, starts the trail overlay, the gestures
/// and the update check, and lives in the notification area until Quit.
/// </summary>
internal sealed class App : Application
{
    private const int ToggleHotkeyId = 1;
    private const uint VK_T = 0x54;

    private readonly HttpClient _http = new();
    private AppState _state = null!;
    private LicenseManager _license = null!;
    private UpdateChecker _updates = null!;
    private GestureController _gestures = null!;
    private TrailOverlay _overlay = null!;
    private SettingsViewModel _settings = null!;
    private HwndSource _hotkeyWindow = null!;
    private DispatcherTimer _trialTimer = null!;
    private Forms.NotifyIcon _tray = null!;
    private SettingsWindow? _settingsWindow;

    [STAThread]
    public static void Main() => new App().Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Closing a window leaves the program in the tray; only Quit ends it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        _state = new AppState(AppPaths.DataFolder);
        var config = Configuration.Load();
        _license = new LicenseManager(new CredentialStore(), _http, config, DeviceIdentity.Hash);
        _updates = new UpdateChecker(_http, config);
        _gestures = new GestureController(_state, new HandwritingStore(AppPaths.DataFolder), Dispatcher);
        _settings = new SettingsViewModel(_state, _gestures, _license, _updates, new StartupManager(), _state.Ui, _state.SaveUi);

        _overlay = new TrailOverlay(_state, _license, Dispatcher);
        RegisterToggleShortcut();
        _tray = CreateTray();
        // Keeps the trial countdown current, and ends the trial when its time is up.
        _trialTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
            (_, _) => _license.RefreshTrial(), Dispatcher);

        _ = _license.LoadAsync();
        _ = _updates.CheckAsync();

        // A sign-in launch starts quietly in the tray.
        if (!e.Args.Contains("--startup"))
        {
            new WelcomeWindow(OpenSettings, darkFrame: !SystemTheme.AppsUseLightTheme).Show();
        }
    }

    /// <summary>Ctrl+Alt+T flips the trail; when another program holds it, the labels drop it.</summary>
    private void RegisterToggleShortcut()
    {
        _hotkeyWindow = new HwndSource(new HwndSourceParameters("NeonTrail shortcuts") { ParentWindow = new IntPtr(-3) });
        _hotkeyWindow.AddHook((IntPtr _, int message, IntPtr wParam, IntPtr _, ref bool handled) =>
        {
            if (message == Win32.WM_HOTKEY && wParam == ToggleHotkeyId)
            {
                ToggleTrail();
                handled = true;
            }
            return IntPtr.Zero;
        });
        _state.ToggleShortcutAvailable = Win32.RegisterHotKey(_hotkeyWindow.Handle, ToggleHotkeyId,
            Win32.MOD_CONTROL | Win32.MOD_ALT | Win32.MOD_NOREPEAT, VK_T);
    }

    private Forms.NotifyIcon CreateTray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Settings…", null, (_, _) => OpenSettings());
        var toggle = new Forms.ToolStripMenuItem();
        toggle.Click += (_, _) => ToggleTrail();
        var update = new Forms.ToolStripMenuItem();
        update.Click += (_, _) => CheckOrDownloadUpdate();
        menu.Items.AddRange([toggle, update, new Forms.ToolStripSeparator()]);
        menu.Items.Add("Quit", null, (_, _) => Quit());
        // The labels are worded by the view model, and read each time the menu opens.
        menu.Opening += (_, _) =>
        {
            toggle.Text = _settings.ToggleTrailTitle;
            toggle.ShortcutKeyDisplayString = _settings.ToggleTrailShortcut;
            update.Text = _settings.UpdateMenuTitle;
        };

        var tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "NeonTrail",
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => OpenSettings();
        return tray;
    }

    private void ToggleTrail() => _state.Trail.Enabled = !_state.Trail.Enabled;

    /// <summary>Opens the download page when a newer version is out; otherwise checks again.</summary>
    private void CheckOrDownloadUpdate()
    {
        if (_updates.Status == UpdateStatus.Available && _updates.DownloadUrl is { } page)
        {
            OpenInShell(page.AbsoluteUri);
        }
        else
        {
            _ = _updates.CheckAsync();
        }
    }

    /// <summary>Opens a link, file or program the way Explorer would.</summary>
    internal static void OpenInShell(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Nothing is registered to open it; there is nothing more to do.
        }
    }

    /// <summary>Opens the settings window, or brings the open one forward.</summary>
    private void OpenSettings()
    {
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(_settings, CheckOrDownloadUpdate, darkFrame: !SystemTheme.AppsUseLightTheme);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        if (_settingsWindow.WindowState == WindowState.Minimized)
        {
            _settingsWindow.WindowState = WindowState.Normal;
        }
        _settingsWindow.Activate();
    }

    private void Quit()
    {
        Win32.UnregisterHotKey(_hotkeyWindow.Handle, ToggleHotkeyId);
        _hotkeyWindow.Dispose();
        _trialTimer.Stop();
        _tray.Visible = false;
        _tray.Dispose();
        _overlay.Dispose();
        _gestures.Dispose();
        _license.RefreshTrial(checkpoint: true);
        Shutdown();
    }
}
