using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using NeonTrail.App.Native;
using NeonTrail.App.Platform;
using NeonTrail.Gestures;

namespace NeonTrail.App.Input;

/// <summary>
/// Turns strokes drawn while the gesture modifier is held into letters, and letters into their
/// actions; while a letter is being trained, its strokes become samples instead.
/// </summary>
internal sealed class GestureController : Observable, IDisposable
{
    private const int SamplesPerTraining = 3;
    /// <summary>Cursor travel, in pixels, from which a held modifier counts as drawing.</summary>
    private const double MinStrokeLength = 24;
    /// <summary>An unassigned key, pressed once a stroke starts so that releasing the modifier opens
    /// no menu (Alt) and no Start (Win).</summary>
    private const ushort VK_MASK = 0xE8;
    private const ushort VK_SHIFT = 0x10;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_MENU = 0x12;
    private const ushort VK_LWIN = 0x5B;
    private const ushort VK_SNAPSHOT = 0x2C;
    private const ushort VK_F4 = 0x73;
    private const ushort VK_VOLUME_MUTE = 0xAD;

    private readonly AppState _state;
    private readonly Dispatcher _dispatcher;
    private readonly LowLevelHook _keyboardHook;
    private readonly LowLevelHook _mouseHook;
    private readonly HandwritingStore _store;
    private readonly Dictionary<string, List<List<Point2>>> _userStrokes;
    private readonly List<List<Point2>> _samples = [];
    private GestureRecognizer _recognizer;
    private string? _trainingLetter;
    private int _trainingSampleCount;
    /// <summary>The points of the stroke being drawn, while the modifier is held.</summary>
    private List<Point2>? _stroke;
    private double _strokeLength;

    public GestureController(AppState state, HandwritingStore store, Dispatcher dispatcher)
    {
        _state = state;
        _store = store;
        _dispatcher = dispatcher;
        _userStrokes = store.Load();
        _recognizer = new GestureRecognizer(_userStrokes);
        _keyboardHook = new LowLevelHook(Win32.WH_KEYBOARD_LL, OnKey);
        _mouseHook = new LowLevelHook(Win32.WH_MOUSE_LL, OnMouse);
    }

    /// <summary>The letter whose samples are being recorded, or null.</summary>
    public string? TrainingLetter { get => _trainingLetter; private set => Set(ref _trainingLetter, value); }

    public int TrainingSampleCount { get => _trainingSampleCount; private set => Set(ref _trainingSampleCount, value); }

    public bool HasUserStrokes(string letter) => _userStrokes.GetValueOrDefault(letter) is { Count: > 0 };

    public void BeginTraining(string letter)
    {
        _samples.Clear();
        TrainingSampleCount = 0;
        TrainingLetter = letter;
    }

    public void CancelTraining()
    {
        _samples.Clear();
        TrainingSampleCount = 0;
        TrainingLetter = null;
    }

    public void ResetHandwriting(string letter)
    {
        if (!_userStrokes.Remove(letter)) return;
        SaveUserStrokes();
    }

    /// <summary>Pressing the modifier starts a stroke; releasing it ends the stroke.</summary>
    private void OnKey(IntPtr message, IntPtr data)
    {
        var key = Marshal.PtrToStructure<Win32.KBDLLHOOKSTRUCT>(data);
        if ((key.flags & Win32.LLKHF_INJECTED) != 0 || !IsGestureModifier(key.vkCode)) return;

        if (message == (IntPtr)Win32.WM_KEYDOWN || message == (IntPtr)Win32.WM_SYSKEYDOWN)
        {
            // A held key repeats its press; the stroke under way goes on.
            if (_stroke is null && (_state.Gestures.Enabled || TrainingLetter is not null))
            {
                _stroke = [];
                _strokeLength = 0;
            }
        }
        else if (_stroke is { } stroke)
        {
            _stroke = null;
            // A plain press and release of the modifier is left to Windows as it is.
            if (_strokeLength >= MinStrokeLength)
            {
                _dispatcher.BeginInvoke(() => Finish(stroke));
            }
        }
    }

    private void OnMouse(IntPtr message, IntPtr data)
    {
        if (_stroke is not { } stroke || message != (IntPtr)Win32.WM_MOUSEMOVE) return;
        var at = Marshal.PtrToStructure<Win32.MSLLHOOKSTRUCT>(data).pt;
        var point = new Point2(at.X, at.Y);
        var wasDrawing = _strokeLength >= MinStrokeLength;
        if (stroke.Count > 0) _strokeLength += Point2.Distance(stroke[^1], point);
        stroke.Add(point);
        if (!wasDrawing && _strokeLength >= MinStrokeLength) Press(VK_MASK);
    }

    /// <summary>The left and right keys of the chosen modifier.</summary>
    private bool IsGestureModifier(uint key) => _state.Gestures.Modifier switch
    {
        GestureModifier.Alt => key is 0xA4 or 0xA5,
        GestureModifier.Ctrl => key is 0xA2 or 0xA3,
        GestureModifier.Shift => key is 0xA0 or 0xA1,
        _ => key is 0x5B or 0x5C,
    };

    /// <summary>A done stroke is a training sample, or else a letter whose binding runs.</summary>
    private void Finish(List<Point2> stroke)
    {
        if (TrainingLetter is not null)
        {
            AddSample(stroke);
            return;
        }

        var gestures = _state.Gestures;
        var allowed = GestureSettings.Letters.Where(letter => gestures.Binding(letter).IsActive).ToHashSet();
        if (gestures.Enabled && _recognizer.Recognize(stroke, allowed) is { } match)
        {
            Run(gestures.Binding(match.Letter));
        }
    }

    private void Run(GestureBinding binding)
    {
        switch (binding.Kind)
        {
            case GestureActionKind.OpenApp when binding.App is { } app:
                AppCatalog.Launch(app);
                break;
            case GestureActionKind.QuitApp:
                Press(VK_MENU, VK_F4);
                break;
            case GestureActionKind.RunCommand when binding.Command.Trim().Length > 0:
                RunCommand(binding.Command);
                break;
            case GestureActionKind.PressKeys when binding.Keys is { } keys:
                Press([.. ModifierKeys(keys.Modifiers), (ushort)keys.VirtualKey]);
                break;
            case GestureActionKind.OpenLink when binding.Link.Trim() is { Length: > 0 } link:
                // A link typed without a scheme, such as example.com, opens as a web page.
                App.OpenInShell(link.Contains(':') ? link : "https://" + link);
                break;
            case GestureActionKind.Screenshot:
                Press(VK_LWIN, VK_SNAPSHOT);
                break;
            case GestureActionKind.Mute:
                Press(VK_VOLUME_MUTE);
                break;
            case GestureActionKind.LockScreen:
                Win32.LockWorkStation();
                break;
            case GestureActionKind.NextPreset:
                _state.Trail.NextPreset();
                break;
            case GestureActionKind.ToggleTrail:
                _state.Trail.Enabled = !_state.Trail.Enabled;
                break;
        }
    }

    private static IEnumerable<ushort> ModifierKeys(KeyModifiers modifiers)
    {
        if (modifiers.HasFlag(KeyModifiers.Win)) yield return VK_LWIN;
        if (modifiers.HasFlag(KeyModifiers.Ctrl)) yield return VK_CONTROL;
        if (modifiers.HasFlag(KeyModifiers.Alt)) yield return VK_MENU;
        if (modifiers.HasFlag(KeyModifiers.Shift)) yield return VK_SHIFT;
    }

    /// <summary>Presses the keys in order and releases them in reverse, as one input.</summary>
    private static void Press(params ushort[] keys)
    {
        var inputs = keys.Select(key => KeyInput(key, 0))
            .Concat(keys.Reverse().Select(key => KeyInput(key, Win32.KEYEVENTF_KEYUP)))
            .ToArray();
        Win32.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Win32.INPUT>());
    }

    private static Win32.INPUT KeyInput(ushort key, uint flags) => new()
    {
        type = Win32.INPUT_KEYBOARD,
        u = new Win32.INPUTUNION { ki = new Win32.KEYBDINPUT { wVk = key, dwFlags = flags } },
    };

    /// <summary>Runs the command through the shell, with no console window.</summary>
    private static void RunCommand(string command)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + command)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The shell could not be started; there is nothing more to do.
        }
    }

    /// <summary>Keeps one training sample; the last one stores them all beside the letter's own.</summary>
    private void AddSample(List<Point2> stroke)
    {
        if (TrainingLetter is not { } letter || GestureRecognizer.ToShape(stroke) is null) return;
        _samples.Add(stroke);
        TrainingSampleCount = _samples.Count;
        if (_samples.Count < SamplesPerTraining) return;

        _userStrokes[letter] = [.. _userStrokes.GetValueOrDefault(letter) ?? [], .. _samples];
        SaveUserStrokes();
        CancelTraining();
    }

    /// <summary>Stores the strokes and hands them to the recognizer, so the next stroke uses them.</summary>
    private void SaveUserStrokes()
    {
        _store.Save(_userStrokes);
        _recognizer = new GestureRecognizer(_userStrokes);
        OnPropertyChanged(nameof(HasUserStrokes));
    }

    public void Dispose()
    {
        _keyboardHook.Dispose();
        _mouseHook.Dispose();
    }
}
