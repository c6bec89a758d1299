using NeonTrail.Trail;
using SkiaSharp;

namespace NeonTrail.Tests;

public class OverlayTests
{
    [Fact]
    public void OlderThanLingerIsFullyFaded()
    {
        Assert.Equal(0, TrailTiming.FadeOpacity(0.41, 0.4));
        Assert.True(TrailTiming.FadeOpacity(0.39, 0.4) > 0);
    }

    [Fact]
    public void SmoothnessSlowsTheHead()
    {
        Assert.Equal(0.55, TrailTiming.SmoothingBlend(0.45, 1 / 120.0), 9);
        Assert.True(TrailTiming.SmoothingBlend(0.9, 1 / 60.0) < TrailTiming.SmoothingBlend(0.1, 1 / 60.0));
        // A longer frame closes more of the gap, so the head keeps pace at any frame rate.
        Assert.Equal(1 - 0.45 * 0.45, TrailTiming.SmoothingBlend(0.45, 1 / 60.0), 9);
        Assert.Equal(0, TrailTiming.SmoothingBlend(0.45, 0));
    }

    [Fact]
    public void SharpTurnsThrowSparksOutward()
    {
        Point2 a = new(0, 0), b = new(10, 0);

        Assert.Equal(0, TrailTiming.TurnAngle(a, b, new Point2(20, 0)), 9);
        Assert.Equal(Math.PI / 2, TrailTiming.TurnAngle(a, b, new Point2(10, -10)), 9);
        Assert.Equal(Math.PI, TrailTiming.TurnAngle(a, b, new Point2(0, 0)), 9);
        // Right then up: the inside of the turn is up and left, so sparks fly down and right.
        var away = TrailTiming.Outward(a, b, new Point2(10, -10));
        Assert.Equal(Math.Sqrt(0.5), away.X, 9);
        Assert.Equal(Math.Sqrt(0.5), away.Y, 9);
    }

    [Fact]
    public void SparksSlowDownAndStop()
    {
        var origin = new Point2(100, 100);
        var velocity = new Point2(300, 0);

        Assert.Equal(origin, TrailTiming.SparkPosition(origin, velocity, 0));
        var early = TrailTiming.SparkPosition(origin, velocity, 0.1).X - 100;
        var late = TrailTiming.SparkPosition(origin, velocity, 0.2).X - 100 - early;
        Assert.True(late < early);
        Assert.True(TrailTiming.SparkPosition(origin, velocity, 10).X <= 150 + 1e-9);
    }

    /// <summary>A cursor path recorded at 60 Hz, replayed through the steps of an overlay frame.</summary>
    [Fact]
    public void RecordedPathDrawsTheRibbonAtTheCursor()
    {
        var trail = new TrailSettings();
        var style = TrailStyle.From(trail);
        var path = new List<(Point2 Point, double Time)>();
        Point2? head = null;
        for (var frame = 0; frame <= 40; frame++)
        {
            var cursor = new Point2(20 + frame * 7, 100);
            var blend = TrailTiming.SmoothingBlend(trail.Smoothness, 1 / 60.0);
            head = head is { } last ? new Point2(last.X + (cursor.X - last.X) * blend, last.Y + (cursor.Y - last.Y) * blend) : cursor;
            path.Insert(0, (head.Value, frame / 60.0));
        }
        var now = 40 / 60.0;

        var ribbon = TrailRenderer.Ribbon(path.Count, i => path[i].Point,
            at => TrailTiming.FadeOpacity(now - path[(int)at].Time, trail.Linger), style);
        using var bitmap = new SKBitmap(400, 200, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            TrailRenderer.Draw(canvas, ribbon, path[0].Point, 1, [], style);
        }

        var newest = path[0].Point;
        Assert.True(bitmap.GetPixel((int)newest.X, (int)newest.Y).Alpha > 200);
        // A quarter of a second old, the path still shows; older than the linger time, it has gone.
        Assert.True(bitmap.GetPixel(20 + 25 * 7, 100).Alpha > 0);
        Assert.Equal(0, bitmap.GetPixel(20 + 8 * 7, 100).Alpha);
    }
}
