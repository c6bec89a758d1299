namespace NeonTrail.Trail;

/// <summary>A built-in trail colour set.</summary>
public enum Preset
{
    /// <summary>
    /// Neon is member zero, so it is the default Preset value.
    /// </summary>
    Neon,
    Lime,
    Blue,
    Pink,
    Electric,
    Emerald,
    Orange,
    Violet,
    Prism,
    Dracula,
    ViceCity,
}
