/*
 * Recognizes single-stroke letters by turning a point list into a normalized Shape and scoring it
 * against stored letter templates. The constructor builds those templates from the built-in
 * strokes and then from any user strokes, storing each stroke both forward and reversed. ToShape
 * resamples to 32 evenly spaced points, then centers and scales them into a unit position vector
 * and computes unit step directions. Similarity blends a rotation-limited position correlation
 * with direction agreement. BestMatch returns the top-scoring allowed letter, and Recognize
 * accepts it only at 0.86 or above.
 */
namespace NeonTrail.Gestures;

public sealed class GestureRecognizer
{
    public static readonly IReadOnlyDictionary<string, List<List<Point2>>> BuiltInStrokes = CreateBuiltInStrokes();
    private readonly List<Template> _templates = [];

    /// <summary>
    /// User strokes are appended after the built-ins, so they add extra templates for a letter
    /// rather than replacing it; strokes too short or degenerate to shape are skipped without
    /// error.
    /// </summary>
    public GestureRecognizer(IReadOnlyDictionary<string, List<List<Point2>>>? userStrokes = null)
    {
        foreach (var (letter, strokes) in BuiltInStrokes)
        {
            foreach (var stroke in strokes)
            {
                Add(letter, stroke);
            }
        }

        if (userStrokes is null)
        {
            return;
        }

        foreach (var (letter, strokes) in userStrokes)
        {
            foreach (var stroke in strokes)
            {
                Add(letter, stroke);
            }
        }
    }

    public IReadOnlyList<Template> Templates => _templates;
    /// <summary>
    /// Templates and input strokes are both resampled to this count, which is what lets Similarity
    /// compare them index by index.
    /// </summary>
    public const int SampleCount = 32;
    public const double AcceptanceScore = 0.86;
    /// <summary>
    /// This is 15 degrees, the most PositionSimilarity will rotate one shape to fit the other.
    /// </summary>
    private const double MaxRotation = Math.PI / 12;

    private void Add(string letter, IReadOnlyList<Point2> stroke)
    {
        var shape = ToShape(stroke);
        if (shape is null)
        {
            return;
        }

        _templates.Add(new(letter, shape));
        // Storing the reversed stroke as a second template makes a letter match whichever end it
        // is drawn from, because positions and directions are both compared in point order.
        var reversed = ToShape([.. stroke.Reverse()]);
        if (reversed is not null)
        {
            _templates.Add(new(letter, reversed));
        }
    }

    public Match? Recognize(IReadOnlyList<Point2> stroke, IReadOnlySet<string> allowed)
    {
        var best = BestMatch(stroke, allowed);
        // A best match below the threshold yields null, so callers cannot tell a weak match from
        // no candidates; BestMatch exposes the raw score.
        return best is { } match && match.Score >= AcceptanceScore ? match : null;
    }

    public Match? BestMatch(IReadOnlyList<Point2> stroke, IReadOnlySet<string> allowed)
    {
        var shape = ToShape(stroke);
        if (shape is null)
        {
            return null;
        }

        // An empty allowed set, or one naming no template letter, leaves this null.
        Match? result = null;
        foreach (var template in _templates)
        {
            if (!allowed.Contains(template.Letter))
            {
                continue;
            }

            var score = Similarity(shape, template.Shape);
            // Starting from negative infinity means the first allowed template is always taken;
            // the strict comparison keeps the earlier template on ties, and built-ins come before
            // user strokes.
            if (score > (result?.Score ?? double.NegativeInfinity))
            {
                result = new(template.Letter, score);
            }
        }
        return result;
    }

    public static Shape? ToShape(IReadOnlyList<Point2> points)
    {
        // Resample returns an empty list for fewer than two points or zero path length, and
        // Vectorize then returns null, so such strokes produce no shape.
        var sampled = Resample(points, SampleCount);
        var positions = Vectorize(sampled);
        if (positions is null)
        {
            return null;
        }

        // Thirty-two samples give 31 steps; a step between repeated samples, as from end padding
        // in Resample, becomes a zero vector and adds nothing to the direction score.
        var directions = new Point2[sampled.Count - 1];
        for (var i = 1; i < sampled.Count; i++)
        {
            var dx = sampled[i].X - sampled[i - 1].X;
            var dy = sampled[i].Y - sampled[i - 1].Y;
            var length = Point2.Hypot(dx, dy);
            directions[i - 1] = length > 0 ? new Point2(dx / length, dy / length) : Point2.Zero;
        }
        return new(positions, directions);
    }

    /// <summary>
    /// Both shapes must come from ToShape so their arrays have equal lengths; b's directions are
    /// indexed by a's length. Identical shapes with no repeated samples score 1, since both halves
    /// reach 1, and the result always lies between -1 and 1.
    /// </summary>
    public static double Similarity(Shape a, Shape b)
    {
        var (positionScore, angle) = PositionSimilarity(a.Positions, b.Positions);
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        double directionScore = 0;
        for (var i = 0; i < a.Directions.Length; i++)
        {
            // a's directions are rotated by the same angle chosen for the positions, so both
            // halves compare the shapes in one orientation.
            var x = a.Directions[i].X * cos - a.Directions[i].Y * sin;
            var y = a.Directions[i].X * sin + a.Directions[i].Y * cos;
            var t = b.Directions[i];
            directionScore += x * t.X + y * t.Y;
        }
        directionScore /= Math.Max(a.Directions.Length, 1);
        return 0.5 * positionScore + 0.5 * directionScore;
    }

    private static double[]? Vectorize(List<Point2> resampled)
    {
        if (resampled.Count != SampleCount)
        {
            return null;
        }

        // Subtracting the centroid removes position on screen, and dividing by the vector length
        // below removes overall size, so only the shape's form remains.
        var meanX = resampled.Sum(p => p.X) / SampleCount;
        var meanY = resampled.Sum(p => p.Y) / SampleCount;
        var vector = new double[SampleCount * 2];
        for (var i = 0; i < SampleCount; i++)
        {
            vector[i * 2] = resampled[i].X - meanX;
            vector[i * 2 + 1] = resampled[i].Y - meanY;
        }
        var magnitude = Math.Sqrt(vector.Sum(v => v * v));
        // Magnitude is zero only when every sample coincides with the centroid.
        if (magnitude <= 0)
        {
            return null;
        }
        for (var i = 0; i < vector.Length; i++)
        {
            vector[i] /= magnitude;
        }
        return vector;
    }

    private static (double Score, double Angle) PositionSimilarity(double[] a, double[] b)
    {
        // Rotating a by angle t gives a correlation with b of dot·cos t + cross·sin t, which peaks
        // at t = atan2(cross, dot).
        double dot = 0, cross = 0;
        for (var i = 0; i < a.Length; i += 2)
        {
            dot += a[i] * b[i] + a[i + 1] * b[i + 1];
            cross += a[i] * b[i + 1] - a[i + 1] * b[i];
        }

        // With the clamp, a stroke whose best fit needs 40 degrees is scored at 15 degrees, so it
        // loses score rather than matching at full strength.
        var angle = Math.Clamp(Math.Atan2(cross, dot), -MaxRotation, MaxRotation);
        // Both vectors have unit length, so this score is at most 1.
        return (dot * Math.Cos(angle) + cross * Math.Sin(angle), angle);
    }

    public static List<Point2> Resample(IReadOnlyList<Point2> points, int count)
    {
        if (points.Count <= 1)
        {
            return [];
        }

        double length = 0;
        for (var i = 1; i < points.Count; i++)
        {
            length += Point2.Distance(points[i - 1], points[i]);
        }
        if (length <= 0)
        {
            return [];
        }

        // Samples are spaced evenly along the path; a straight stroke of length 31 resampled to 32
        // points gives an interval of 1 and a sample at each unit.
        var interval = length / (count - 1);
        var result = new List<Point2>(count) { points[0] };
        double accumulated = 0;
        var previous = points[0];
        var index = 1;

        while (index < points.Count)
        {
            var current = points[index];
            var segment = Point2.Distance(previous, current);
            // The segment > 0 check avoids dividing by zero when consecutive input points repeat.
            if (accumulated + segment >= interval && segment > 0)
            {
                var amount = (interval - accumulated) / segment;
                var next = new Point2(previous.X + amount * (current.X - previous.X),
                    previous.Y + amount * (current.Y - previous.Y));
                result.Add(next);
                // The index is not advanced here, so one long segment can yield several samples,
                // each measured from the point just inserted.
                previous = next;
                accumulated = 0;
            }
            else
            {
                accumulated += segment;
                previous = current;
                index++;
            }
        }

        // Floating-point rounding can leave the walk one or more samples short, so the end point
        // fills the gap, and Take trims any excess.
        while (result.Count < count)
        {
            result.Add(points[^1]);
        }
        return result.Take(count).ToList();
    }

    private static Dictionary<string, List<List<Point2>>> CreateBuiltInStrokes()
    {
        (double X, double Y)[] bowl = [(0, 0), (.55, 0), (.82, .1), (.85, .27), (.75, .42), (.5, .5), (0, .5)];

        // Letters with two entries accept two drawing orders, each of which the constructor also
        // reverses.
        return new()
        {
            ["A"] =
            [
                Points((0, 1), (.5, 0), (1, 1))
            ],
            ["B"] =
            [
                Points((0, 0), (0, 1), (.6, 1), (.85, .85), (.8, .6), (.15, .5), (.7, .4), (.78, .18),
                    (.55, 0), (0, 0))
            ],
            ["C"] =
            [
                Points(Ellipse(.5, .5, .5, .5, 45, 315))
            ],
            ["D"] =
            [
                Points((0, 0), (0, 1), (.45, 1), (.85, .8), (1, .5), (.85, .2), (.45, 0), (0, 0)),
                Points((0, 1), (0, 0), (.45, 0), (.85, .2), (1, .5), (.85, .8), (.45, 1), (0, 1))
            ],
            ["E"] =
            [
                Points((.9, .1), (.5, 0), (.15, .15), (.45, .48), (.1, .7), (.4, 1), (.9, .9))
            ],
            ["F"] =
            [
                Points((1, 0), (0, 0), (0, 1))
            ],
            ["G"] =
            [
                Points([.. Ellipse(.5, .5, .5, .5, 45, 360), (.55, .5)])
            ],
            ["H"] =
            [
                Points((0, 0), (0, 1), (.05, .6), (.5, .45), (.95, .6), (1, 1))
            ],
            ["I"] =
            [
                Points((.5, 0), (.5, 1))
            ],
            ["J"] =
            [
                Points((.8, 0), (.8, .75), (.6, 1), (.3, 1), (.1, .8))
            ],
            ["K"] =
            [
                Points((.9, 0), (.05, .5), (.9, 1)),
                Points((0, 0), (0, 1), (0, .55), (.85, 0), (.15, .5), (.9, 1))
            ],
            ["L"] =
            [
                Points((0, 0), (0, 1), (.8, 1))
            ],
            ["M"] =
            [
                Points((0, 1), (0, 0), (.5, .6), (1, 0), (1, 1))
            ],
            ["N"] =
            [
                Points((0, 1), (0, 0), (1, 1), (1, 0))
            ],
            ["O"] =
            [
                Points(Ellipse(.5, .5, .45, .5, 90, 450))
            ],
            ["P"] =
            [
                Points([(0, 1), .. bowl]),
                Points([(0, 0), (0, 1), (0, 0), .. bowl.Skip(1)])
            ],
            ["Q"] =
            [
                Points([.. Ellipse(.5, .45, .45, .45, 90, 450), (1, 1)])
            ],
            ["R"] =
            [
                Points([(0, 1), .. bowl, (.9, 1)])
            ],
            ["S"] =
            [
                Points((.9, .1), (.5, 0), (.1, .18), (.2, .42), (.8, .58), (.9, .82), (.5, 1), (.1, .9))
            ],
            ["T"] =
            [
                Points((0, 0), (1, 0), (.5, 0), (.5, 1)),
                Points((0, 0), (1, 0), (1, 1))
            ],
            ["U"] =
            [
                Points((0, 0), (0, .7), (.15, .95), (.5, 1), (.85, .95), (1, .7), (1, 0))
            ],
            ["V"] =
            [
                Points((0, 0), (.5, 1), (1, 0))
            ],
            ["W"] =
            [
                Points((0, 0), (.25, 1), (.5, .35), (.75, 1), (1, 0))
            ],
            ["X"] =
            [
                Points((0, 0), (1, 1), (1, 0), (0, 1))
            ],
            ["Y"] =
            [
                Points((0, 0), (.5, .5), (1, 0), (.5, .5), (.5, 1))
            ],
            ["Z"] =
            [
                Points((0, 0), (1, 0), (0, 1), (1, 1))
            ]
        };
    }

    /// <summary>
    /// Converts coordinate tuples into the Point2 list form used for template strokes.
    /// </summary>
    internal static List<Point2> Points(params (double X, double Y)[] pairs) =>
        [.. pairs.Select(p => new Point2(p.X, p.Y))];

    internal static (double X, double Y)[] Ellipse(
        double cx,
        double cy,
        double rx,
        double ry,
        double start,
        double end) => [.. Enumerable.Range(0, 25).Select(step =>
    {
        // Twenty-five points span start to end degrees in 24 equal steps, both ends included; for
        // C, step 12 is 45 + 270·12/24 = 180 degrees, giving the leftmost point (0, .5).
        var a = (start + (end - start) * step / 24) * Math.PI / 180;
        // Subtracting the sine term puts 90 degrees at the smallest y, the top of the ellipse.
        return (cx + rx * Math.Cos(a), cy - ry * Math.Sin(a));
    })];

    public sealed record Template(string Letter, Shape Shape);

    /// <summary>
    /// Positions holds 64 values as interleaved x, y pairs of unit total length; Directions holds
    /// 31 unit or zero step vectors.
    /// </summary>
    public sealed record Shape(double[] Positions, Point2[] Directions);

    public readonly record struct Match(string Letter, double Score);
}
