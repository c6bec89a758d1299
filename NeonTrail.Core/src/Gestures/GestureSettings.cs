/*
 * Keeps the gesture switch, its modifier key and one binding per letter, raising change notices
 * through the Observable base so bound views can refresh. Bindings sit in a private dictionary
 * seeded from DefaultBindings, and a letter without an entry reads as a new default binding that
 * is not stored. Update and Load change the dictionary directly and then raise notices for
 * Bindings and for ActiveCount, which is computed from it.
 */
using System.Text.Json.Serialization;

namespace NeonTrail.Gestures;

/// <summary>The modifier key tied to gestures.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<GestureModifier>))]
public enum GestureModifier
{
    Alt,
    Ctrl,
    Shift,
    Win,
}

/// <summary>One drawn letter and the action it runs.</summary>
public sealed class GestureSettings : Observable
{
    /// <summary>Every letter that can carry a gesture, in alphabetical order.</summary>
    public static IReadOnlyList<string> Letters { get; } =
        Enumerable.Range('A', 26).Select(c => ((char)c).ToString()).ToArray();

    private bool _enabled = true;
    /// <summary>
    /// Starts as Alt, the enum's zero member.
    /// </summary>
    private GestureModifier _modifier;
    /// <summary>
    /// Each instance gets its own new dictionary, so edits never reach another instance.
    /// </summary>
    private Dictionary<string, GestureBinding> _bindings = DefaultBindings();

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

    public GestureModifier Modifier { get => _modifier; set => Set(ref _modifier, value); }

    public IReadOnlyDictionary<string, GestureBinding> Bindings => _bindings;

    /// <summary>
    /// Walks all 26 letters, so a letter with no entry is judged by a fresh default binding.
    /// </summary>
    public int ActiveCount => Letters.Count(letter => Binding(letter).IsActive);

    /// <summary>
    /// The fallback for a missing letter is not added to the dictionary.
    /// </summary>
    public GestureBinding Binding(string letter) =>
        _bindings.GetValueOrDefault(letter) ?? new GestureBinding();

    public string? OtherLetter(GestureBinding candidate, string excluding)
    {
        // A binding with no ActionKey can't clash. Otherwise this gives the first other letter in
        // A–Z order whose stored binding has the same key: checking for C a candidate that shares
        // F's key gives F.
        if (candidate.ActionKey is not { } key) return null;
        return Letters.FirstOrDefault(letter =>
            letter != excluding && _bindings.GetValueOrDefault(letter)?.ActionKey == key);
    }

    public void Update(string letter, Func<GestureBinding, GestureBinding> change)
    {
        // The callback gets the current or default binding, and its result is stored, adding the
        // letter if it had no entry.
        _bindings[letter] = change(Binding(letter));
        // The dictionary is changed in place, so the notices are raised by hand; ActiveCount is
        // derived and needs its own.
        OnPropertyChanged(nameof(Bindings));
        OnPropertyChanged(nameof(ActiveCount));
    }

    /// <summary>Starting letters an everyday Windows user already knows; I and L start switched off.</summary>
    public static Dictionary<string, GestureBinding> DefaultBindings()
    {
        static GestureBinding App(string name, string launch) => new()
        {
            Kind = GestureActionKind.OpenApp,
            App = new AppTarget(name, launch),
        };

        return new Dictionary<string, GestureBinding>
        {
            ["C"] = App("Calendar", "outlookcal:"),
            ["F"] = App("File Explorer", "explorer.exe"),
            ["N"] = App("Notepad", "notepad.exe"),
            ["T"] = App("Terminal", "wt.exe"),
            ["S"] = new() { Kind = GestureActionKind.Screenshot },
            ["M"] = new() { Kind = GestureActionKind.Mute },
            ["P"] = new() { Kind = GestureActionKind.NextPreset },
            ["W"] = new() { Kind = GestureActionKind.PressKeys, Keys = new KeyCombo(0x57, KeyModifiers.Ctrl, "Ctrl+W") },
            ["I"] = new() { Enabled = false },
            ["L"] = new() { Enabled = false },
        };
    }

    /// <summary>A hint for the letters whose shapes are easy to confuse.</summary>
    public static string? Tip(string letter) => letter switch
    {
        "O" => "Start at the top and close the loop. An open loop reads as C.",
        "C" => "Leave a clear gap on the right. A closed curve reads as O.",
        "U" => "Round the bottom. A sharp point reads as V.",
        "V" => "Make a sharp point at the bottom. A rounded base reads as U.",
        "D" => "Draw the down-stroke, then a full-height bowl back to the top. A small bowl reads as P.",
        "P" => "Draw the down-stroke, then a small bowl that stops halfway. A full-height bowl reads as D.",
        "I" or "L" => "A single straight stroke misfires easily, so this letter starts switched off.",
        _ => null,
    };

    /// <summary>
    /// The dictionary is copied, so later Update calls leave the returned data unchanged.
    /// </summary>
    public GestureSettingsData ToData() => new(Enabled, Modifier, new(_bindings));

    public void Load(GestureSettingsData data)
    {
        Enabled = data.Enabled;
        Modifier = data.Modifier;
        // Copied so this dictionary stays separate from the record's; a null Bindings makes the
        // copy throw.
        _bindings = new(data.Bindings);
        // Assigning the field skips Set, so the notices are raised here.
        OnPropertyChanged(nameof(Bindings));
        OnPropertyChanged(nameof(ActiveCount));
    }
}

/// <summary>The persisted shape of the gesture settings.</summary>
public sealed record GestureSettingsData(bool Enabled, GestureModifier Modifier, Dictionary<string, GestureBinding> Bindings);
