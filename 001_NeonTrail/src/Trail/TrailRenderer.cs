namespace NeonTrail.Trail;

/// <summary>Resolved drawing parameters — built from settings by the app and from the same settings by the preview.</summary>
public sealed record TrailStyle
{
    /// <summary>
    /// These are required, so no style can be created without the full palette, widths and contrast
    /// flag. The preview's `with` copy keeps them all.
    /// </summary>
    public required TrailColor Core { get; init; }
    public required TrailColor Inner { get; init; }
    public required TrailColor Mid { get; init; }
    public required TrailColor Outer { get; init; }
    public required double BaseWidth { get; init; }
    public required double GlowSize { get; init; }
    public required double Taper { get; init; }
    public required bool HighContrast { get; init; }
    public required double CoreWidthFraction { get; init; }

    /// <summary>Blends the palette along the stroke's length (Vice City).</summary>
    public bool BlendsAlongLength { get; init; }

    /// <summary>The trail's maximum reach, when set.</summary>
    public double? MaxDistance { get; init; }

    /// <summary>
    /// With no current preset, the core width falls back to 0.25, the same as every preset except
    /// Dracula. Only Vice City blends along the length. The reach always comes from the trail
    /// length here; the preview clears it afterwards.
    /// </summary>
    public static TrailStyle From(TrailSettings settings) => new()
    {
        Core = settings.CoreColor,
        Inner = settings.InnerColor,
        Mid = settings.MidColor,
        Outer = settings.OuterColor,
        BaseWidth = settings.BaseWidth,
        GlowSize = settings.GlowSize,
        Taper = settings.Taper,
        HighContrast = settings.HighContrast,
        CoreWidthFraction = settings.CurrentPreset is { } p ? Presets.CoreWidthFraction(p) : 0.25,
        BlendsAlongLength = settings.CurrentPreset == Preset.ViceCity,
        MaxDistance = TrailRenderer.MaxTrailDistance(settings.TrailLength),
    };
}

/// <summary>A dense ribbon: per-sample centers, opacities, normals and width profile.</summary>
public sealed record RibbonGeometry(Point2[] Centers, double[] Opacities, Point2[] Normals, double[] Profile);
