/*
 * Code-behind for the settings window: it binds to a SettingsViewModel, passes button clicks to
 * it, and repaints a 360×200 SkiaSharp trail preview each time the model's trail settings raise
 * PropertyChanged. Gesture editing uses pop-ups built on demand: an action menu and an app list,
 * each marking choices another letter already holds. While the model is recording, the window's
 * key preview turns the next non-modifier key into a shortcut. Closing the window detaches it from
 * the model and ends training and recording.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NeonTrail.App.Native;
using NeonTrail.App.Platform;
using NeonTrail.Gestures;
using NeonTrail.Trail;
using SkiaSharp;

namespace NeonTrail.App.UI;

internal partial class SettingsWindow : Window
{
    /// <summary>
    /// The bitmap and the Skia surface over its buffer both use this size; they must agree because
    /// Skia writes into the bitmap's own buffer and stride.
    /// </summary>
    private const int PreviewWidth = 360;
    private const int PreviewHeight = 200;

    private readonly SettingsViewModel _model;
    private readonly Action _checkOrDownloadUpdate;
    /// <summary>
    /// Pbgra32 is premultiplied blue-green-red-alpha, the same layout as the Bgra8888/Premul
    /// surface in PaintPreview, so Skia's pixels need no conversion.
    /// </summary>
    private readonly WriteableBitmap _preview = new(PreviewWidth, PreviewHeight, 96, 96, PixelFormats.Pbgra32, null);
    private readonly bool _darkFrame;

    public SettingsWindow(SettingsViewModel model, Action checkOrDownloadUpdate, bool darkFrame)
    {
        // Named elements such as Preview exist only after InitializeComponent. The preview is
        // painted once here, then again on each trail change.
        InitializeComponent();
        _model = model;
        _checkOrDownloadUpdate = checkOrDownloadUpdate;
        _darkFrame = darkFrame;
        DataContext = model;
        Preview.Source = _preview;
        PaintPreview();
        model.Trail.PropertyChanged += OnTrailChanged;
        // The window handle needed for the frame calls exists only after the source is
        // initialised.
        SourceInitialized += (_, _) => ApplyWindowFrame();
    }

    private void ApplyWindowFrame()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        int useDark = _darkFrame ? 1 : 0;
        // Sends the dark-frame flag as 1 or 0. The results of both attribute calls are ignored.
        Win32.DwmSetWindowAttribute(hwnd, 20, ref useDark, sizeof(int));
        int corner = 2;
        Win32.DwmSetWindowAttribute(hwnd, 33, ref corner, sizeof(int));
    }

    private void OnTrailChanged(object? sender, PropertyChangedEventArgs e) => PaintPreview();

    /// <summary>Paints the preview straight into the bitmap the window shows.</summary>
    private void PaintPreview()
    {
        // The back buffer may be written only between Lock and Unlock. The surface is disposed
        // before Unlock, so Skia holds no pointer into the buffer afterwards.
        _preview.Lock();
        using (var surface = SKSurface.Create(new SKImageInfo(PreviewWidth, PreviewHeight, SKColorType.Bgra8888, SKAlphaType.Premul),
                   _preview.BackBuffer, _preview.BackBufferStride))
        {
            TrailPreviewPainter.Paint(surface.Canvas, PreviewWidth, PreviewHeight, _model.Trail);
            surface.Canvas.Flush();
        }
        // Marking the whole bitmap dirty makes WPF show all of it again after Unlock.
        _preview.AddDirtyRect(new Int32Rect(0, 0, PreviewWidth, PreviewHeight));
        _preview.Unlock();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unhooking stops the model from keeping a closed window alive and repainting it. Training
        // and recording are ended so they don't outlast the window.
        _model.Trail.PropertyChanged -= OnTrailChanged;
        _model.CancelTraining();
        _model.IsRecordingKeys = false;
        base.OnClosed(e);
    }

    // Licence

    private async void Activate_Click(object sender, RoutedEventArgs e) => await _model.License.ActivateAsync();
    private async void StartTrial_Click(object sender, RoutedEventArgs e) => await _model.License.StartTrialAsync();
    private async void Deactivate_Click(object sender, RoutedEventArgs e) => await _model.License.DeactivateAsync();
    private void ToggleLicenseEntry_Click(object sender, RoutedEventArgs e) => _model.ToggleLicenseEntry();
    private void Buy_Click(object sender, RoutedEventArgs e) => App.OpenInShell(_model.BuyUrl.AbsoluteUri);

    // Trail

    private void Reset_Click(object sender, RoutedEventArgs e) => _model.Trail.Reset();

    // Gestures

    private void Letter_Click(object sender, RoutedEventArgs e)
    {
        // Hides an open app list whose owner labels were built for an earlier state.
        AppList.Visibility = Visibility.Collapsed;
        _model.SelectLetter((string)((FrameworkElement)sender).Tag);
    }

    /// <summary>Lists every action, naming the letter that already does it.</summary>
    private void ChooseAction_Click(object sender, RoutedEventArgs e)
    {
        // A new menu is built on each click, so its labels follow the current bindings. For
        // example, an action held by Q reads "<label> (already on Q)".
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        foreach (var (kind, takenBy) in _model.ActionChoices())
        {
            var item = new MenuItem { Header = kind.Label() + (takenBy is null ? "" : $" (already on {takenBy})") };
            item.Click += (_, _) => _model.SetAction(kind);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void ChooseApp_Click(object sender, RoutedEventArgs e)
    {
        // A second click closes the list instead of rebuilding it.
        if (AppList.Visibility == Visibility.Visible)
        {
            AppList.Visibility = Visibility.Collapsed;
            return;
        }
        AppList.ItemsSource = AppCatalog.All
            .Select(app => new AppChoice(app, AppCatalog.Icon(app),
                _model.AppOwner(app) is { } owner ? $"already on {owner}" : null))
            .ToList();
        AppList.Visibility = Visibility.Visible;
    }

    private void AppList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Replacing ItemsSource can raise this event with nothing selected; the type check ignores
        // that case.
        if (AppList.SelectedItem is not AppChoice choice) return;
        _model.SetApp(choice.App);
        AppList.Visibility = Visibility.Collapsed;
    }

    private void RecordKeys_Click(object sender, RoutedEventArgs e) => _model.IsRecordingKeys = true;

    /// <summary>While recording, the next key pressed with its modifiers becomes the shortcut.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_model.IsRecordingKeys) return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F
        // arrives as System with SystemKey F.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier pressed on its own is skipped, so holding Ctrl and then pressing T records
        // Ctrl+T.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin)
        {
            return;
        }

        var held = Keyboard.Modifiers;
        var modifiers = (held.HasFlag(ModifierKeys.Control) ? KeyModifiers.Ctrl : KeyModifiers.None)
                        | (held.HasFlag(ModifierKeys.Alt) ? KeyModifiers.Alt : KeyModifiers.None)
                        | (held.HasFlag(ModifierKeys.Shift) ? KeyModifiers.Shift : KeyModifiers.None)
                        | (held.HasFlag(ModifierKeys.Windows) ? KeyModifiers.Win : KeyModifiers.None);
        // Stores the virtual-key code, the flags and a display name such as "Ctrl+Shift+K". The
        // prefix always orders the flags Win, Ctrl, Alt, Shift.
        _model.SetKeys(new KeyCombo(KeyInterop.VirtualKeyFromKey(key), modifiers, modifiers.Prefix() + key));
        // Marked handled so the recorded key does not also act on the window's controls.
        e.Handled = true;
    }

    private void BeginTraining_Click(object sender, RoutedEventArgs e) => _model.BeginTraining();
    private void CancelTraining_Click(object sender, RoutedEventArgs e) => _model.CancelTraining();
    private void ResetHandwriting_Click(object sender, RoutedEventArgs e) => _model.ResetHandwriting();

    // General

    private void Update_Click(object sender, RoutedEventArgs e) => _checkOrDownloadUpdate();

    /// <summary>One row of the app picker.</summary>
    private sealed record AppChoice(AppTarget App, ImageSource? Icon, string? Owner);
}
