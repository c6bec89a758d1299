/*
 * Checks the settings preview on a plain SkiaSharp bitmap: the card colours, that the ribbon is
 * lit, when a ribbon can be built, and worked values of the trail timing formulas.
 */
using NeonTrail.Trail;
using SkiaSharp;

namespace NeonTrail.Tests;

public class DrawingTests
{
    /// <summary>
    /// Uses the same 360×200 size as the settings window's preview.
    /// </summary>
    private static SKBitmap Preview(TrailSettings settings)
    {
        var bitmap = new SKBitmap(360, 200);
        using var canvas = new SKCanvas(bitmap);
        TrailPreviewPainter.Paint(canvas, 360, 200, settings);
        return bitmap;
    }

    [Fact]
    public void PreviewDrawsTheTrailOnItsCard()
    {
        using var bitmap = Preview(new TrailSettings { Sparks = false });

        // Both opposite corners must show the bare card colour.
        Assert.Equal(new SKColor(13, 13, 18), bitmap.GetPixel(0, 0));
        Assert.Equal(new SKColor(13, 13, 18), bitmap.GetPixel(359, 199));
        // The head sits at (w - 30, h * 0.24); just behind it, along the curve, the ribbon glows.
        var lit = bitmap.GetPixel(320, 60);
        Assert.True(lit.Red + lit.Green + lit.Blue > 200, lit.ToString());
    }

    [Fact]
    public void HighContrastUsesTheLightCard()
    {
        using var bitmap = Preview(new TrailSettings { HighContrast = true });

        Assert.Equal(new SKColor(245, 245, 247), bitmap.GetPixel(0, 0));
    }

    [Fact]
    public void RibbonNeedsTwoPoints()
    {
        var style = TrailStyle.From(new TrailSettings());

        Assert.Null(TrailRenderer.Ribbon(1, _ => new Point2(10, 10), _ => 1, style));
        // Three points at one spot give no ribbon either, so the points need distinct positions,
        // not just a count of two.
        Assert.Null(TrailRenderer.Ribbon(3, _ => new Point2(10, 10), _ => 1, style));
        var ribbon = TrailRenderer.Ribbon(3, i => new Point2(10 + i * 40, 10), _ => 1, style)!;
        // Along a ribbon whose points are 40 px apart, the profile runs from 1 at the head to 0 at
        // the tail.
        Assert.Equal(1, ribbon.Profile[0]);
        Assert.Equal(0, ribbon.Profile[^1]);
    }

    [Fact]
    public void TimingRules()
    {
        Assert.Equal(1, TrailTiming.FadeOpacity(0, 10));
        Assert.Equal(0.5, TrailTiming.FadeOpacity(5, 10));
        Assert.Equal(0, TrailTiming.FadeOpacity(12, 10));

        // Distances are 5 from (0,0) to (3,4), 0 for the repeated point, and then 10 more, giving
        // 15.
        Assert.Equal([0, 5, 5, 15], TrailTiming.CumulativeDistances([new(0, 0), new(3, 4), new(3, 4), new(3, 14)]));

        Assert.Equal(1, TrailTiming.TailFeather(195, 300, 0.35));
        // (300 − 247.5) / (300 × 0.35) = 52.5 / 105 = 0.5, compared to nine digits.
        Assert.Equal(0.5, TrailTiming.TailFeather(247.5, 300, 0.35), 9);
        Assert.Equal(0, TrailTiming.TailFeather(400, 300, 0.35));

        Assert.Equal(1, TrailTiming.RefreshStride(1 / 60.0));
        Assert.Equal(1, TrailTiming.RefreshStride(1 / 100.0));
        // A ratio such as 100 Hz / 60 Hz ≈ 1.67 floors to 1. The small epsilon keeps exact ratios
        // such as 2 from rounding down.
        Assert.Equal(2, TrailTiming.RefreshStride(1 / 120.0));
        Assert.Equal(4, TrailTiming.RefreshStride(1 / 240.0));
    }
}
