/*
 * Turns gesture modifiers and action kinds into display labels and key flags, and defines the
 * records that store what a recognized gesture does. GestureBinding holds one action's settings;
 * IsActive and ActionKey are computed from them and left out of JSON. ActionKey reduces a binding
 * to a normalized string, so two bindings that do the same thing produce the same key even when
 * their text differs in case, spacing, link scheme or trailing slashes.
 */
using System.Text.Json.Serialization;

namespace NeonTrail.Gestures;

public static class GestureLabels
{
    public static string Label(this GestureModifier modifier) => modifier.ToString();

    /// <summary>
    /// Alt, Ctrl and Shift map to their own flags; any other modifier value falls through to Win.
    /// </summary>
    public static KeyModifiers Flag(this GestureModifier modifier) => modifier switch
    {
        GestureModifier.Alt => KeyModifiers.Alt,
        GestureModifier.Ctrl => KeyModifiers.Ctrl,
        GestureModifier.Shift => KeyModifiers.Shift,
        _ => KeyModifiers.Win,
    };

    /// <summary>
    /// Unlisted kinds fall back to the enum member name.
    /// </summary>
    public static string Label(this GestureActionKind kind) => kind switch
    {
        GestureActionKind.None => "No action",
        GestureActionKind.OpenApp => "Open app",
        GestureActionKind.QuitApp => "Quit current app (Alt+F4)",
        GestureActionKind.RunCommand => "Run command",
        GestureActionKind.PressKeys => "Press keys",
        GestureActionKind.OpenLink => "Open link",
        GestureActionKind.Screenshot => "Take screenshot (Win+PrtScn)",
        GestureActionKind.Mute => "Mute / unmute",
        GestureActionKind.LockScreen => "Lock screen",
        GestureActionKind.NextPreset => "Next preset",
        GestureActionKind.ToggleTrail => "Trail on / off",
        _ => kind.ToString(),
    };

    /// <summary>Prettifies a keyboard shortcut for display, e.g. "Win+Ctrl+".</summary>
    public static string Prefix(this KeyModifiers modifiers)
    {
        // The order is fixed at Win, Ctrl, Alt, Shift, whatever order the flags were set in. For
        // example, Shift|Ctrl gives "Ctrl+Shift+".
        var items = new List<string>();
        if (modifiers.HasFlag(KeyModifiers.Win)) items.Add("Win");
        if (modifiers.HasFlag(KeyModifiers.Ctrl)) items.Add("Ctrl");
        if (modifiers.HasFlag(KeyModifiers.Alt)) items.Add("Alt");
        if (modifiers.HasFlag(KeyModifiers.Shift)) items.Add("Shift");

        // With no flags the result is empty rather than a lone "+".
        return items.Count == 0 ? "" : string.Join("+", items) + "+";
    }
}

/// <summary>A keyboard combination: a virtual key code plus modifier flags.</summary>
public sealed record KeyCombo(int VirtualKey, KeyModifiers Modifiers, string Display);

/// <summary>An app the user picked via the app browser.</summary>
public sealed record AppTarget(string Name, string Launch);

/// <summary>What a recognized gesture should do on the user's behalf.</summary>
public sealed record GestureBinding
{
    public bool Enabled { get; init; } = true;

    public GestureActionKind Kind { get; init; } = GestureActionKind.None;

    public AppTarget? App { get; init; }

    public string Command { get; init; } = "";

    public string Link { get; init; } = "";

    public KeyCombo? Keys { get; init; }

    /// <summary>
    /// Computed from Enabled and Kind, so it is not written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => Enabled && Kind != GestureActionKind.None;

    /// <summary>
    /// A stable key identifying the <em>action</em> this binding performs.
    /// <c>null</c> for bindings without a concrete action.
    /// </summary>
    [JsonIgnore]
    public string? ActionKey
    {
        get
        {
            switch (Kind)
            {
                case GestureActionKind.None:
                    return null;
                case GestureActionKind.OpenApp:
                    // Only the launch string counts, trimmed and lowercased, so "Notepad.exe " and
                    // "notepad.exe" give the same key. The display name is ignored.
                    return App != null ? "app:" + App.Launch.Trim().ToLowerInvariant() : null;
                case GestureActionKind.RunCommand:
                    var command = Command.Trim().ToLowerInvariant();
                    // A blank or whitespace-only command has no key.
                    return command.Length != 0 ? "command:" + command : null;
                case GestureActionKind.OpenLink:
                    var link = Link.Trim().ToLowerInvariant();
                    // Removes the scheme, so http and https links to the same place give the same
                    // key.
                    var marker = link.IndexOf("://", StringComparison.Ordinal);
                    if (marker >= 0)
                    {
                        link = link[(marker + 3)..];
                    }

                    link = link.TrimEnd('/');
                    return link.Length != 0 ? "link:" + link : null;
                case GestureActionKind.PressKeys:
                    // Only the key code and the modifier flags as an integer are used. Display
                    // text does not affect the key.
                    return Keys != null ? $"keys:{Keys.VirtualKey}:{(int)Keys.Modifiers}" : null;
                default:
                    // Parameterless actions such as Mute are keyed by kind name alone, for example
                    // "action:Mute".
                    return "action:" + Kind;
            }
        }
    }
}
