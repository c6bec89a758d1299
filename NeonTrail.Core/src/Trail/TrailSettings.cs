/*
 * Holds the trail's tunable values, clamping each numeric one into its range on every assignment
 * and raising change notifications through the inherited Set helper. The four colors go through
 * SetColor, which also announces CurrentPreset, because that property is recomputed by comparing
 * the inner, mid and outer colors against each preset. ApplyPreset, NextPreset and Reset change
 * state only through the public setters, so they notify just like a user edit. ToData and Load
 * convert to and from a TrailSettingsData record.
 */
using System.Runtime.CompilerServices;

namespace NeonTrail.Trail;

/// <summary>The user's trail configuration.</summary>
public sealed class TrailSettings : Observable
{
    /// <summary>
    /// These starting values are the same ones Reset restores for the numeric and flag settings,
    /// and each numeric one lies inside its setter's clamp range.
    /// </summary>
    private bool _enabled = true;
    private double _trailLength = 25;
    private double _linger = 0.4;
    private double _baseWidth = 6;
    private double _glowSize = 28;
    private double _taper = 0.85;
    private double _smoothness = 0.45;
    private bool _sparks = true;

    private TrailColor _core = TrailColor.White;
    private TrailColor _inner = Presets.Colors(Preset.Neon).Inner;
    private TrailColor _mid = Presets.Colors(Preset.Neon).Mid;
    private TrailColor _outer = Presets.Colors(Preset.Neon).Outer;
    private bool _highContrast;

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

    /// <summary>Trail length (5..60).</summary>
    public double TrailLength { get => _trailLength; set => Set(ref _trailLength, Math.Clamp(value, 5, 60)); }

    /// <summary>How long the trail lingers (0.1..2.0).</summary>
    public double Linger { get => _linger; set => Set(ref _linger, Math.Clamp(value, 0.1, 2.0)); }

    /// <summary>Base width of the ribbon (4..16).</summary>
    public double BaseWidth { get => _baseWidth; set => Set(ref _baseWidth, Math.Clamp(value, 4, 16)); }

    /// <summary>Glow size (5..60).</summary>
    public double GlowSize { get => _glowSize; set => Set(ref _glowSize, Math.Clamp(value, 5, 60)); }

    /// <summary>How much the ribbon slims towards its tail (0.1..1.0).</summary>
    public double Taper { get => _taper; set => Set(ref _taper, Math.Clamp(value, 0.1, 1.0)); }

    /// <summary>How smooth the trail's path is (0.1..0.9).</summary>
    public double Smoothness { get => _smoothness; set => Set(ref _smoothness, Math.Clamp(value, 0.1, 0.9)); }

    public bool Sparks { get => _sparks; set => Set(ref _sparks, value); }

    /// <summary>High-contrast mode: a dark ink trail drawn without additive blending.</summary>
    public bool HighContrast { get => _highContrast; set => Set(ref _highContrast, value); }

    public TrailColor CoreColor { get => _core; set => SetColor(ref _core, value); }

    public TrailColor InnerColor { get => _inner; set => SetColor(ref _inner, value); }

    public TrailColor MidColor { get => _mid; set => SetColor(ref _mid, value); }

    public TrailColor OuterColor { get => _outer; set => SetColor(ref _outer, value); }

    /// <summary>The preset matching the current colors, or null once any color is customized.</summary>
    public Preset? CurrentPreset =>
        Presets.All.Cast<Preset?>().FirstOrDefault(preset =>
        {
            // The Preset? cast makes FirstOrDefault return null when no preset matches, rather
            // than the enum's default value.
            var colors = Presets.Colors(preset!.Value);
            // The core color is not compared, so changing only the core still reports the matching
            // preset.
            return colors.Inner.IsClose(InnerColor) && colors.Mid.IsClose(MidColor)
                && colors.Outer.IsClose(OuterColor);
        });

    public void ApplyPreset(Preset preset)
    {
        // Each assignment goes through SetColor, so listeners see a CurrentPreset notification
        // after every color that actually changes.
        var colors = Presets.Colors(preset);
        InnerColor = colors.Inner;
        MidColor = colors.Mid;
        OuterColor = colors.Outer;
        CoreColor = Presets.CoreColor(preset);
    }

    public void NextPreset()
    {
        // A customized palette gives index -1, so (-1 + 1) % Count selects the first preset. From
        // the last preset, Count % Count also wraps back to 0.
        var index = CurrentPreset is { } current ? Presets.All.ToList().IndexOf(current) : -1;
        ApplyPreset(Presets.All[(index + 1) % Presets.All.Count]);
    }

    public void Reset()
    {
        Enabled = true;
        TrailLength = 25;
        Linger = 0.4;
        BaseWidth = 6;
        GlowSize = 28;
        Taper = 0.85;
        Smoothness = 0.45;
        Sparks = true;
        HighContrast = false;
        ApplyPreset(Preset.Neon);
    }

    private void SetColor(ref TrailColor field, TrailColor value, [CallerMemberName] string? name = null)
    {
        // A false result from Set means the value was unchanged, so no CurrentPreset notification
        // is raised in that case.
        if (!Set(ref field, value, name)) return;
        OnPropertyChanged(nameof(CurrentPreset));
    }

    /// <summary>
    /// The values are read from the already clamped properties, so they pass back through Load
    /// unchanged.
    /// </summary>
    public TrailSettingsData ToData() => new(
        Enabled, TrailLength, Linger, BaseWidth, GlowSize, Taper, Smoothness, Sparks, HighContrast,
        CoreColor, InnerColor, MidColor, OuterColor);

    public void Load(TrailSettingsData data)
    {
        // Assigning through the setters clamps the incoming data, so a stored TrailLength of 100
        // loads as 60. Each property that changes raises its own notification.
        Enabled = data.Enabled;
        TrailLength = data.TrailLength;
        Linger = data.Linger;
        BaseWidth = data.BaseWidth;
        GlowSize = data.GlowSize;
        Taper = data.Taper;
        Smoothness = data.Smoothness;
        Sparks = data.Sparks;
        HighContrast = data.HighContrast;
        CoreColor = data.CoreColor;
        InnerColor = data.InnerColor;
        MidColor = data.MidColor;
        OuterColor = data.OuterColor;
    }
}
