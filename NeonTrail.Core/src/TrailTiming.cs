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
    /// The share of the way from the drawn head to the cursor covered after <paramref name="elapsed"/>
    /// seconds: each 1/120 s keeps <paramref name="smoothness"/> of the gap, so 0.45 closes 55% of
    /// it per 120 Hz step and 0.9 only 10%.
    /// </summary>
    public static double SmoothingBlend(double smoothness, double elapsed) =>
        1 - Math.Pow(Math.Clamp(smoothness, 0, 1), Math.Max(0, elapsed) * 120);

    /// <summary>How far the path turns at <paramref name="b"/>: 0 straight on, π straight back.</summary>
    public static double TurnAngle(Point2 a, Point2 b, Point2 c)
    {
        var (inward, outward) = (b - a, c - b);
        return Math.Abs(Math.Atan2(inward.X * outward.Y - inward.Y * outward.X, inward.X * outward.X + inward.Y * outward.Y));
    }

    /// <summary>The unit direction pointing away from the inside of the turn at <paramref name="b"/>.</summary>
    public static Point2 Outward(Point2 a, Point2 b, Point2 c)
    {
        var (inward, outward) = (Unit(b - a), Unit(c - b));
        var away = Unit(inward - outward);
        // A straight path has no inside; the sparks fly on ahead.
        return away == Point2.Zero ? inward : away;
    }

    /// <summary>
    /// Where a spark thrown from <paramref name="origin"/> at <paramref name="velocity"/> px/s is after
    /// <paramref name="age"/> seconds; drag slows it, so it never flies further than velocity / 6.
    /// </summary>
    public static Point2 SparkPosition(Point2 origin, Point2 velocity, double age)
    {
        const double drag = 6;
        var travel = (1 - Math.Exp(-drag * age)) / drag;
        return new Point2(origin.X + velocity.X * travel, origin.Y + velocity.Y * travel);
    }

    private static Point2 Unit(Point2 v)
    {
        var length = Point2.Hypot(v.X, v.Y);
        return length > 0 ? new Point2(v.X / length, v.Y / length) : Point2.Zero;
    }

    /// <summary>
    /// Display refreshes per frame: 1 up to 60 Hz and below 120 Hz, 2 at 120 Hz, 4 at 240 Hz.
    /// </summary>
    public static int RefreshStride(double refreshPeriod) =>
        refreshPeriod <= 0 ? 1 : Math.Max(1, (int)Math.Floor(MinFramePeriod / refreshPeriod + 1e-6));
}
