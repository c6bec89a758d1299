namespace NeonTrail.Trail;

/// <summary>A trail color with all components in the 0...1 range.</summary>
public readonly record struct TrailColor(double R, double G, double B)
{
    public static TrailColor FromBytes(byte r, byte g, byte b) => new(r / 255.0, g / 255.0, b / 255.0);

    public static readonly TrailColor White = new(1, 1, 1);

    /// <summary>
    /// Each channel may differ by less than 0.01, which is about 2.5 steps out of 255.
    /// </summary>
    public bool IsClose(TrailColor other) =>
        Math.Abs(R - other.R) < 0.01 && Math.Abs(G - other.G) < 0.01 && Math.Abs(B - other.B) < 0.01;

    public string Hex => $"#{ToByte(R):X2}{ToByte(G):X2}{ToByte(B):X2}";

    /// <summary>
    /// Clamps before scaling so out-of-range components saturate instead of overflowing the byte
    /// cast; for example, 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255.0);
}

public readonly record struct PresetColors(TrailColor Outer, TrailColor Mid, TrailColor Inner);
