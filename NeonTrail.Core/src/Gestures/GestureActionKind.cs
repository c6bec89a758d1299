using System.Text.Json.Serialization;

namespace NeonTrail.Gestures;

/// <summary>What a gesture does when its letter is drawn.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<GestureActionKind>))]
public enum GestureActionKind
{
    /// <summary>
    /// Saved by name, so renaming a member breaks stored settings.
    /// </summary>
    None,
    OpenApp,
    QuitApp,
    RunCommand,
    PressKeys,
    OpenLink,
    Screenshot,
    Mute,
    LockScreen,
    NextPreset,
    ToggleTrail,
}
