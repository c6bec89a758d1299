namespace NeonTrail.Trail
{
    /// <param name="Enabled">Whether your custom dust trail or the standard Windows 11 dust trail is shown when moving the mouse.</param>
    /// <param name="TrailLength">Relative time span, used to compute how many segments to use for the trail.</param>
    /// <param name="Linger">Relative life time of the segments that make up the trail.</param>
    /// <param name="BaseWidth">How wide the core of the trail is drawn.</param>
    /// <param name="GlowSize">How wide the outer glow is drawn.</param>
    /// <param name="Taper">How smoothly the trail shrinks to a point behind the cursor.</param>
    /// <param name="Smoothness">How quickly the renderer reacts to cursor direction changes.</param>
    /// <param name="Sparks">Draw outward sparks on direction changes.</param>
    /// <param name="HighContrast">Use pure white and pure black instead of the palette colours.</param>
    /// <param name="CoreColor">Trail core colour, also used as the spark colour (best colour is near-white).</param>
    /// <param name="InnerColor">Colour of the trail just behind the cursor.</param>
    /// <param name="MidColor">Colour of the middle of the trail.</param>
    /// <param name="OuterColor">Colour of the faded tail end of the trail.</param>
    public sealed record TrailSettingsData(
    bool Enabled,
    double TrailLength,
    double Linger,
    double BaseWidth,
    double GlowSize,
    double Taper,
    double Smoothness,
    bool Sparks,
    bool HighContrast,
    TrailColor CoreColor,
    TrailColor InnerColor,
    TrailColor MidColor,
    TrailColor OuterColor);
}
