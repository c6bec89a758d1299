namespace NeonTrail;

/// <summary>The trail's timing and distance math, kept free of any drawing or Windows call.</summary>
public static class TrailTiming
{
    /// <summary>The shortest time between two frames; faster displays skip refreshes.</summary>
    private const double MinFramePeriod = 1.0 / 60.0;

    /// <summary>Opacity at a position along a span: 1 at its start, falling evenly to 0 at its end.</summary>
    public static double FadeOpacity(double position, double span) =>
        span <= 0 ? 0 : 1 - Math.Clamp(position / span, 0, 1);

    /// <summary>Path length from the first point (the head) to each point; the first is 0.</summary>
    public static double[] CumulativeDistances(IReadOnlyList<Point2> points)
    {
        var distances = new double[points.Count];
        for (var i = 1; i < points.Count; i++)
            distances[i] = distances[i - 1] + Point2.Distance(points[i - 1], points[i]);
        return distances;
    }

    /// <summary>
    /// 1 up to the last <paramref name="share"/> of the reach, then falling evenly to 0 at the reach
    /// and beyond; e.g. share 0.35 of 300 starts the fade at 195.
    /// </summary>
    public static double TailFeather(double distance, double reach, double share) =>
        Math.Clamp((reach - distance) / (reach * share), 0, 1);

    /// <summary>
    /// Display refreshes per frame: 1 up to 60 Hz and below 120 Hz, 2 at 120 Hz, 4 at 240 Hz.
    /// </summary>
    public static int RefreshStride(double refreshPeriod) =>
        refreshPeriod <= 0 ? 1 : Math.Max(1, (int)Math.Floor(MinFramePeriod / refreshPeriod + 1e-6));
}
