using SkiaSharp;

namespace NeonTrail.Trail;

/// <summary>
/// Paints a miniature trail onto the preview card, drawn with the same geometry and
/// renderer as the real cursor ribbon, so that colors, glow, width, length, taper,
/// sparks and high contrast are immediately visible.
/// </summary>
public static class TrailPreviewPainter
{
    private const int PointCount = 40;

    public static void Paint(SKCanvas canvas, double width, double height, TrailSettings settings)
    {
        // The preview trail is not capped by the live trail's reach.
        TrailStyle style = TrailStyle.From(settings) with { MaxDistance = null };

        // The share of the preview curve the trail covers grows with the trail length setting.
        var lengthFraction = 0.5 + 0.5 * Math.Clamp((settings.TrailLength - 5) / 55.0, 0, 1);
        // High contrast flips the card to a light background.
        canvas.Clear(style.HighContrast
            ? new SKColor(245, 245, 247) : new SKColor(13, 13, 18));

        // The covered share runs from 0.5 at a trail length of 5 up to 1.0 at 60 and above. For
        // example, 32.5 gives 0.75 of the curve.
        Point2[] points = CurvePoints(width, height, lengthFraction);
        var ribbon = TrailRenderer.Ribbon(
            points.Length,
            index => points[index],
            position => TrailTiming.FadeOpacity(position, (points.Length - 1) * 1.2),
            style);
        var head = points[0];  // The stroke travels from the live head toward the tail.
        var sparks = settings.Sparks
            ? new (double Dx, double Dy, double Opacity)[] { (-14, 7, 0.8), (-27, -5, 0.55), (-40, 11, 0.35), (-9, -10, 0.6) }
                .Select(s => (new Point2(head.X + s.Dx, head.Y + s.Dy), s.Opacity)).ToList()
            : [];

        TrailRenderer.Draw(canvas, ribbon, head, 1, sparks, style);
        DrawCursor(canvas, head);
    }

    /// <summary>
    /// A cubic Bezier whose head sits toward the top right. The points are traced
    /// head-first, so the fade and the colors read in the right direction.
    /// </summary>
    private static Point2[] CurvePoints(double w, double h, double lengthFraction)
    {
        var p0 = new Point2(w * 0.30, h * 0.34);
        var p1 = new Point2(w * 0.40, h * 1.12);
        var p2 = new Point2(w * 0.66, h * 0.96);
        // The end point stays 30 units from the right edge, so the cursor drawn at the head (about
        // 11 wide) stays on the card.
        var p3 = new Point2(w - 30, h * 0.24);

        // `lengthFraction` is the share of the curve the trail covers, so longer trails read as such.
        return Enumerable.Range(0, PointCount).Select(index =>
        {
            // Index 0 gives t = 1, which is the head at p3. The last index gives t = 1 -
            // lengthFraction, so a fraction of 0.5 stops the tail at the curve's midpoint.
            var t = 1 - lengthFraction * index / (PointCount - 1.0);
            var u = 1 - t;
            var (c0, c1, c2, c3) = (u * u * u, 3 * u * u * t, 3 * u * t * t, t * t * t);

            return new Point2(
                c0 * p0.X + c1 * p1.X + c2 * p2.X + c3 * p3.X,
                c0 * p0.Y + c1 * p1.Y + c2 * p2.Y + c3 * p3.Y);
        }).ToArray();
    }

    /// <summary>A plain system arrow, like the cursor the trail follows.</summary>
    private static void DrawCursor(SKCanvas canvas, Point2 tip)
    {
        using var path = new SKPath();
        path.MoveTo(0, 0);
        path.LineTo(0, 16);
        path.LineTo(3.8f, 12.4f);
        path.LineTo(6.6f, 18.6f);
        path.LineTo(9, 17.6f);
        path.LineTo(6.3f, 11.6f);
        path.LineTo(11.4f, 11.6f);
        path.Close();
        // The arrow is built with its tip at the origin, so offsetting by the head puts the tip
        // exactly on the trail's head.
        path.Offset((float)tip.X, (float)tip.Y);

        using var fill = new SKPaint { IsAntialias = true, Color = SKColors.White };
        using var outline = new SKPaint { IsAntialias = true, Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, StrokeJoin = SKStrokeJoin.Round };
        // The fill is drawn first so the black outline stays visible on top of it.
        canvas.DrawPath(path, fill);
        canvas.DrawPath(path, outline);
    }
}
