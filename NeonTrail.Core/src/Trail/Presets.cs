namespace NeonTrail.Trail;

public static class Presets
{
    /// <summary>
    /// Lists every preset, ordered by the enum's underlying values.
    /// </summary>
    public static IReadOnlyList<Preset> All { get; } = Enum.GetValues<Preset>();

    /// <summary>
    /// Only Vice City needs a spaced label; every other preset shows its enum name unchanged.
    /// </summary>
    public static string Label(this Preset preset) => preset switch
    {
        Preset.ViceCity => "Vice City",
        _ => preset.ToString(),
    };

    /// <summary>Core width as a share of the ribbon width.</summary>
    public static double CoreWidthFraction(this Preset preset) => preset == Preset.Dracula ? 0.35 : 0.25;

    /// <summary>Color of the bright core stroke.</summary>
    public static TrailColor CoreColor(this Preset preset) =>
        preset == Preset.Dracula
            ? new TrailColor(0xFF / 255.0, 0xDC / 255.0, 0xD2 / 255.0)
            : TrailColor.White;

    /// <summary>
    /// Undefined enum values, such as cast integers, throw rather than fall back to a palette.
    /// Dracula and Vice City are written as byte values over 255, the same scale as FromBytes.
    /// Electric, Emerald, Orange and Violet reuse the mid color as the inner one.
    /// </summary>
    public static PresetColors Colors(this Preset preset) => preset switch
    {
        Preset.Neon => new PresetColors(new TrailColor(0.658824, 0.333333, 0.968627), new TrailColor(0.92549, 0.282353, 0.6), new TrailColor(0.219608, 0.741176, 0.972549)),
        Preset.Lime => new PresetColors(new TrailColor(0.301961, 0.486275, 0.058824), new TrailColor(0.639216, 0.901961, 0.207843), new TrailColor(0.87451, 1, 0.615686)),
        Preset.Blue => new PresetColors(new TrailColor(0.145098, 0.388235, 0.921569), new TrailColor(0.219608, 0.741176, 0.972549), new TrailColor(0.576471, 0.772549, 0.992157)),
        Preset.Pink => new PresetColors(new TrailColor(0.615686, 0.090196, 0.301961), new TrailColor(0.92549, 0.282353, 0.6), new TrailColor(0.984314, 0.811765, 0.909804)),
        Preset.Electric => new PresetColors(new TrailColor(0.11, 0.31, 0.85), new TrailColor(0.22, 0.74, 0.97), new TrailColor(0.22, 0.74, 0.97)),
        Preset.Emerald => new PresetColors(new TrailColor(0.02, 0.59, 0.41), new TrailColor(0.2, 0.83, 0.6), new TrailColor(0.2, 0.83, 0.6)),
        Preset.Orange => new PresetColors(new TrailColor(0.92, 0.27, 0.1), new TrailColor(0.98, 0.75, 0.14), new TrailColor(0.98, 0.75, 0.14)),
        Preset.Violet => new PresetColors(new TrailColor(0.43, 0.16, 0.85), new TrailColor(0.65, 0.55, 0.98), new TrailColor(0.65, 0.55, 0.98)),
        Preset.Prism => new PresetColors(new TrailColor(0.22, 0.12, 0.65), new TrailColor(0.36, 0.2, 0.9), new TrailColor(0.04, 0.55, 0.85)),
        Preset.Dracula => new PresetColors(new TrailColor(0x65 / 255.0, 0x07 / 255.0, 0x13 / 255.0), new TrailColor(0xB9 / 255.0, 0x12 / 255.0, 0x22 / 255.0), new TrailColor(0xC8 / 255.0, 0x14 / 255.0, 0x28 / 255.0)),
        Preset.ViceCity => new PresetColors(new TrailColor(0xFF / 255.0, 0x16 / 255.0, 0x8D / 255.0), new TrailColor(0xFF / 255.0, 0x41 / 255.0, 0xB3 / 255.0), new TrailColor(0x00 / 255.0, 0xAE / 255.0, 0xFF / 255.0)),
        _ => throw new ArgumentOutOfRangeException(nameof(preset)),
    };
}
