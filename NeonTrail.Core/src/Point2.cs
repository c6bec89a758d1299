/*
 * A value type compared by X and Y. Distance is the straight-line length between two points, e.g.
 * (0,0) to (3,4) is 5.
 */
namespace NeonTrail;

/// <summary>A point or vector in the plane.</summary>
public readonly record struct Point2(double X, double Y)
{
    public static readonly Point2 Zero = new(0, 0);

    public static double Hypot(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);

    public static double Distance(Point2 a, Point2 b) => Hypot(b.X - a.X, b.Y - a.Y);

    public static Point2 operator -(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);
}
