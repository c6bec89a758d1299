/*
 * Checks that AppState writes its settings to settings.json in the given folder and restores them
 * when constructed again, and that a corrupt file gives defaults. It also checks how TrailSettings
 * clamps its values, tracks the current preset from the colours and resets. Each AppState test
 * uses its own new temp folder, so tests never share a settings file.
 */
using NeonTrail.Gestures;
using NeonTrail.Trail;

namespace NeonTrail.Tests;

public class SettingsTests
{
    [Fact]
    public void AppStateKeepsSettingsAcrossStarts()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var state = new AppState(folder);

        state.Trail.TrailLength = 40;
        state.Trail.ApplyPreset(Preset.Dracula);
        state.Gestures.Modifier = GestureModifier.Ctrl;
        // The binding is replaced by a copy made with a with-expression, carrying key code,
        // modifiers and display text together.
        state.Gestures.Update("Q", b => b with { Kind = GestureActionKind.PressKeys, Keys = new KeyCombo(0x41, KeyModifiers.Ctrl | KeyModifiers.Shift, "Ctrl+Shift+A") });
        state.SaveUi(new UiState("gestures", true));

        var text = File.ReadAllText(Path.Combine(folder, "settings.json"));
        // Enums are written by name, not as numbers.
        Assert.Contains("\"Ctrl\"", text);
        Assert.Contains("\"PressKeys\"", text);

        var again = new AppState(folder);
        Assert.Equal(40, again.Trail.TrailLength);
        Assert.Equal(Preset.Dracula, again.Trail.CurrentPreset);
        Assert.Equal(GestureModifier.Ctrl, again.Gestures.Modifier);
        // The whole binding has to survive the round trip for these to compare equal.
        Assert.Equal(state.Gestures.Binding("Q"), again.Gestures.Binding("Q"));
        Assert.Equal(new UiState("gestures", true), again.Ui);
    }

    [Fact]
    public void BrokenSettingsFileGivesDefaults()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Truncated JSON: construction must not throw, and every section falls back to its
        // defaults.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"Trail\": [1, 2");

        var state = new AppState(folder);

        // The defaults are a trail length of 25, eight active gestures, and the trail tab with the
        // flag off.
        Assert.Equal(25, state.Trail.TrailLength);
        Assert.Equal(8, state.Gestures.ActiveCount);
        Assert.Equal(new UiState("trail", false), state.Ui);
    }

    [Fact]
    public void TrailValuesAreClamped()
    {
        // Each value moves to its nearest limit: 500 down to 60, 0 up to 0.1, 1 up to 4, 99 down
        // to 60, 2 down to 1.0 and 0 up to 0.1.
        var trail = new TrailSettings { TrailLength = 500, Linger = 0, BaseWidth = 1, GlowSize = 99, Taper = 2, Smoothness = 0 };

        Assert.Equal((60, 0.1, 4, 60, 1.0, 0.1), (trail.TrailLength, trail.Linger, trail.BaseWidth, trail.GlowSize, trail.Taper, trail.Smoothness));
    }

    [Fact]
    public void PresetsFollowTheColours()
    {
        var trail = new TrailSettings();
        Assert.Equal(Preset.Neon, trail.CurrentPreset);

        trail.ApplyPreset(Preset.Dracula);
        Assert.Equal(Preset.Dracula, trail.CurrentPreset);
        Assert.Equal(Presets.CoreColor(Preset.Dracula), trail.CoreColor);

        // The preset cycle goes from ViceCity back to Neon.
        trail.ApplyPreset(Preset.ViceCity);
        trail.NextPreset();
        Assert.Equal(Preset.Neon, trail.CurrentPreset);

        // Once the colours match no preset, CurrentPreset is null, and NextPreset starts again
        // from Neon.
        trail.MidColor = new TrailColor(0.5, 0.5, 0.5);
        Assert.Null(trail.CurrentPreset);
        trail.NextPreset();
        Assert.Equal(Preset.Neon, trail.CurrentPreset);
    }

    [Fact]
    public void ResetRestoresTheDefaults()
    {
        var trail = new TrailSettings { Enabled = false, TrailLength = 50, Sparks = false, HighContrast = true };
        trail.ApplyPreset(Preset.Lime);

        trail.Reset();

        // Comparing ToData snapshots checks every persisted field at once, including Enabled,
        // Sparks, HighContrast and the preset colours.
        Assert.Equal(new TrailSettings().ToData(), trail.ToData());
    }
}
