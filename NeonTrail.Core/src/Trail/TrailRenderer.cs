using SkiaSharp;

namespace NeonTrail.Trail;

/// <summary>Resolved drawing parameters — built from settings by the app and from the same settings by the preview.</summary>
public sealed record TrailStyle
{
    /// <summary>
    /// These are required, so no style can be created without the full palette, widths and contrast
    /// flag. The preview's `with` copy keeps them all.
    /// </summary>
    public required TrailColor Core { get; init; }
    public required TrailColor Inner { get; init; }
    public required TrailColor Mid { get; init; }
    public required TrailColor Outer { get; init; }
    public required double BaseWidth { get; init; }
    public required double GlowSize { get; init; }
    public required double Taper { get; init; }
    public required bool HighContrast { get; init; }
    public required double CoreWidthFraction { get; init; }

    /// <summary>Blends the palette along the stroke's length (Vice City).</summary>
    public bool BlendsAlongLength { get; init; }

    /// <summary>The trail's maximum reach, when set.</summary>
    public double? MaxDistance { get; init; }

    /// <summary>
    /// With no current preset, the core width falls back to 0.25, the same as every preset except
    /// Dracula. Only Vice City blends along the length. The reach always comes from the trail
    /// length here; the preview clears it afterwards.
    /// </summary>
    public static TrailStyle From(TrailSettings settings) => new()
    {
        Core = settings.CoreColor,
        Inner = settings.InnerColor,
        Mid = settings.MidColor,
        Outer = settings.OuterColor,
        BaseWidth = settings.BaseWidth,
        GlowSize = settings.GlowSize,
        Taper = settings.Taper,
        HighContrast = settings.HighContrast,
        CoreWidthFraction = settings.CurrentPreset is { } p ? Presets.CoreWidthFraction(p) : 0.25,
        BlendsAlongLength = settings.CurrentPreset == Preset.ViceCity,
        MaxDistance = TrailRenderer.MaxTrailDistance(settings.TrailLength),
    };
}

/// <summary>A dense ribbon: per-sample centers, opacities, normals and width profile.</summary>
public sealed record RibbonGeometry(Point2[] Centers, double[] Opacities, Point2[] Normals, double[] Profile);

/// <summary>
/// Draws a trail <see cref="RibbonGeometry"/>: builds the ribbon once per layer and fills it with a
/// <see cref="SKShader"/> gradient.
/// </summary>
public static class TrailRenderer
{
    /// <summary>
    /// Floor of 96 keeps short trails visible; e.g. length 5 gives 60, raised to 96, while length
    /// 25 gives 300.
    /// </summary>
    public static double MaxTrailDistance(double trailLength) => Math.Max(96.0, trailLength * 12.0);

    /// <summary>
    /// Blur amounts are halved into a sigma; e.g. glow 28 gives sigma 14.
    /// </summary>
    private static float Sigma(double blur) => (float)(blur * 0.5);

    /// <summary>Convert positions and opacities into ribbon geometry. Pure: no Skia surface needed.</summary>
    public static RibbonGeometry? Ribbon(
        int count,
        Func<int, Point2> point,
        Func<double, double> opacity,
        TrailStyle style)
    {
        var segments = count - 1;
        // Fewer than two points gives no segment, so no ribbon.
        if (segments <= 0) return null;

        // Fewer curve samples per segment as the point count grows: over 128 points 1, 49 to 128
        // points 2, otherwise 3.
        var subdivisions = count > 128 ? 1 : count > 48 ? 2 : 3;
        var centers = new List<Point2>(segments * (subdivisions + 1));
        var opacities = new List<double>(segments * (subdivisions + 1));

        for (var index = 0; index < segments; index++)
        {
            var p0 = point(index);
            var p1 = point(index + 1);
            // Each segment is a quadratic curve from the previous midpoint to the next, with p0 as
            // control. The first starts on p0 so the head stays on the first point, and the curve
            // ends at the midpoint of the last pair.
            var prev = point(Math.Max(0, index - 1));
            var start = index == 0
                ? p0
                : new Point2((prev.X + p0.X) * 0.5, (prev.Y + p0.Y) * 0.5);
            var end = new Point2((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5);

            for (var step = 0; step <= subdivisions; step++)
            {
                var t = (double)step / subdivisions;
                var omt = 1 - t;
                var sample = new Point2(
                    omt * omt * start.X + 2 * omt * t * p0.X + t * t * end.X,
                    omt * omt * start.Y + 2 * omt * t * p0.Y + t * t * end.Y);
                // A segment's first sample equals the previous segment's last, so near-duplicates
                // under 0.01 px are dropped; this also keeps later tangents from being
                // zero-length.
                if (centers.Count > 0 && Point2.Distance(sample, centers[^1]) < 1e-2) continue;
                centers.Add(sample);
                // Samples sit at index - 0.5 + t in input-index units, clamped at 0 for the first
                // segment; e.g. index 3, t 0.5 gives 3.0.
                opacities.Add(opacity(Math.Max(0, index - 0.5 + t)));
            }
        }

        if (centers.Count <= 1) return null;

        var spaced = EvenlySpaced(centers, opacities);
        centers = spaced.Centers;
        opacities = spaced.Opacities;
        if (centers.Count <= 1) return null;

        var distances = TrailTiming.CumulativeDistances(centers);
        var total = distances[^1];
        if (total <= 0) return null;

        // Opacity is scaled by distance from the head, which is index 0.
        if (style.MaxDistance is { } maxDistance)
        {
            for (var i = 0; i < opacities.Count; i++)
                opacities[i] *= TrailTiming.TailFeather(distances[i], maxDistance, 0.35);
        }

        var centerArr = centers.ToArray();
        var opacityArr = opacities.ToArray();
        var normals = new Point2[centerArr.Length];
        var profile = new double[centerArr.Length];
        for (var index = 0; index < centerArr.Length; index++)
        {
            // Central difference for the normal, one-sided at both ends; the 0.001 floor avoids
            // dividing by zero on repeated points.
            var behind = centerArr[Math.Max(0, index - 1)];
            var ahead = centerArr[Math.Min(centerArr.Length - 1, index + 1)];
            var dx = ahead.X - behind.X;
            var dy = ahead.Y - behind.Y;
            var length = Math.Max(Point2.Hypot(dx, dy), 0.001);
            normals[index] = new Point2(-dy / length, dx / length);
            var normalized = distances[index] / total;
            // Half-width factor is 1 at the head and always 0 at the tail. E.g. taper 0.85 at
            // mid-length: 0.575 * 0.5^0.6 ≈ 0.38.
            profile[index] = Math.Max(0, 1 - normalized * style.Taper) * Math.Pow(1 - normalized, 0.6);
        }

        return new RibbonGeometry(centerArr, opacityArr, normals, profile);
    }

    /// <summary>
    /// Resample to a near-constant arc-length step, interpolating opacity. Interior points use a
    /// 1-4-6-4-1 blur, the points next to the ends a 1-2-1 blur; the endpoints stay put.
    /// </summary>
    private static (List<Point2> Centers, List<double> Opacities) EvenlySpaced(
        List<Point2> centers, List<double> opacities)
    {
        var distance = TrailTiming.CumulativeDistances(centers);
        var total = distance[^1];
        if (total <= 0) return (centers, opacities);

        // Step is at least 2.5 px and caps the count near 400; e.g. 2000 px of path gives step 5.
        var step = Math.Max(2.5, total / 400.0);
        var spaced = new List<Point2>((int)(total / step) + 2);
        var values = new List<double>((int)(total / step) + 2);
        var sought = 0;
        for (var target = 0.0; target < total; target += step)
        {
            while (sought < centers.Count - 2 && distance[sought + 1] < target) sought++;
            var span = distance[sought + 1] - distance[sought];
            // A zero-length span takes its start point instead of dividing by zero.
            var t = span > 0 ? (target - distance[sought]) / span : 0.0;
            var a = centers[sought];
            var b = centers[sought + 1];
            spaced.Add(new Point2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
            values.Add(opacities[sought] + (opacities[sought + 1] - opacities[sought]) * t);
        }
        // The loop stops short of total, so the tail point is appended exactly.
        spaced.Add(centers[^1]);
        values.Add(opacities[^1]);
        // Four points or fewer are returned unsmoothed.
        if (spaced.Count <= 4) return (spaced, values);
        // Blurring reads from the unsmoothed list, so earlier results never feed later ones;
        // endpoints 0 and last are never written. Opacities are not blurred.
        var smoothed = new List<Point2>(spaced);
        var last = spaced.Count - 1;
        for (var index = 1; index < last; index++)
        {
            var a = spaced[index - 1];
            var b = spaced[index];
            var c = spaced[index + 1];
            var d = spaced[Math.Min(last, index + 2)];
            var e = spaced[Math.Max(0, index - 2)];
            var nearStart = index == 1;
            var nearEnd = index == last - 1;
            smoothed[index] = nearStart || nearEnd
                    ? new Point2((a.X + 2 * b.X + c.X) / 4, (a.Y + 2 * b.Y + c.Y) / 4)
                    : new Point2(
                        (e.X + 4 * a.X + 6 * b.X + 4 * c.X + d.X) / 16,
                        (e.Y + 4 * a.Y + 6 * b.Y + 4 * c.Y + d.Y) / 16)
                ;
        }
        return (smoothed, values);
    }

    public static void Draw(
        SKCanvas canvas, RibbonGeometry? ribbon, Point2? head, double headOpacity,
        IReadOnlyList<(Point2 Point, double Alpha)> sparks, TrailStyle style)
    {
        if (ribbon is not null)
        {
            // Two-tone takes precedence over high contrast and handles high contrast itself.
            if (style.BlendsAlongLength)
            {
                DrawTwoToneTrail(canvas, ribbon, style);
            }
            else if (style.HighContrast)
            {
                DrawInkTrail(canvas, ribbon, style);
            }
            else
            {
                // Four additive layers from widest and most blurred to the core, whose width never
                // drops below 2 px.
                DrawTrail(canvas, ribbon, style.Outer, 1.0, style.BaseWidth * 1.8, style.GlowSize * 1.4, SKBlendMode.Plus);
                DrawTrail(canvas, ribbon, style.Mid, 1.0, style.BaseWidth * 1.3, style.GlowSize, SKBlendMode.Plus);
                DrawTrail(canvas, ribbon, style.Inner, 1.0, style.BaseWidth, style.GlowSize * 0.7, SKBlendMode.Plus);
                DrawTrail(canvas, ribbon, style.Core, 1.0, Math.Max(2, style.BaseWidth * style.CoreWidthFraction),
                    6, SKBlendMode.Plus);
            }
        }

        if (head is { } at) DrawTipBloom(canvas, at, headOpacity, style);

        // High-contrast sparks use the inner color at 28% so they read as ink.
        var sparkColor = style.HighContrast
            ? new TrailColor(style.Inner.R * 0.28, style.Inner.G * 0.28, style.Inner.B * 0.28)
            : style.Inner;
        var sparkBlur = style.HighContrast ? 2 : 8;
        // One glow filter serves every spark; only the paint color changes per spark.
        using var sparkGlow = SKImageFilter.CreateDropShadow(
            0, 0, Sigma(sparkBlur), Sigma(sparkBlur), ToSk(sparkColor, 1.0));
        using var sparkPaint = new SKPaint
        {
            IsAntialias = true,
            BlendMode = style.HighContrast ? SKBlendMode.SrcOver : SKBlendMode.Plus,
            ImageFilter = sparkGlow,
        };
        foreach (var (point, alpha) in sparks)
        {
            sparkPaint.Color = ToSk(sparkColor, Math.Max(0, alpha));
            canvas.DrawCircle((float)point.X, (float)point.Y, 1.5f, sparkPaint);
        }
    }

    /// <summary>Two-tone trail: the inner color hands off to the outer color along the length.</summary>
    private static void DrawTwoToneTrail(SKCanvas canvas, RibbonGeometry ribbon, TrailStyle style)
    {
        var distance = TrailTiming.CumulativeDistances(ribbon.Centers);
        var total = distance[^1];
        if (total <= 0) return;
        // Crossover is measured against MaxDistance capped at the trail length, or the full length
        // when unset.
        var max = Math.Min(total, style.MaxDistance ?? total);

        var warmOpacity = (double[])ribbon.Opacities.Clone();
        var coolOpacity = (double[])ribbon.Opacities.Clone();
        for (var i = 0; i < distance.Length; i++)
        {
            // Smoothstep over 27% to 59% of max; e.g. at 43% t is 0.5 and each tone gets half. The
            // two weights always sum to the original opacity.
            var t = Math.Clamp((distance[i] / max - 0.27) / 0.32, 0, 1);
            var smooth = t * t * (3 - 2 * t);
            warmOpacity[i] *= 1 - smooth;
            coolOpacity[i] *= smooth;
        }

        var mode = style.HighContrast ? SKBlendMode.SrcOver : SKBlendMode.Plus;

        foreach (var (opacity, color) in new[] { (warmOpacity, style.Inner), (coolOpacity, style.Outer) })
        {
            // Only Opacities differs; the other arrays are the same instances.
            var segment = ribbon with { Opacities = opacity };
            var ink = style.HighContrast ? InkColor(color, 0.30) : color;
            DrawTrail(canvas, segment, ink, 0.52, style.BaseWidth * 1.55, style.HighContrast ? 5 : style.GlowSize, mode);
            DrawTrail(canvas, segment, color, 0.87, style.BaseWidth, style.HighContrast ? 0 : style.GlowSize * 0.32, mode);
            // Core is pushed 20% toward white.
            var core = new TrailColor(
                color.R + (1 - color.R) * 0.20,
                color.G + (1 - color.G) * 0.20,
                color.B + (1 - color.B) * 0.20);
            DrawTrail(canvas, segment, core, 0.48, Math.Max(1.5, style.BaseWidth * 0.34), 0, mode);
        }
    }

    /// <summary>A radial glow at the head of the trail.</summary>
    private static void DrawTipBloom(SKCanvas canvas, Point2 point, double opacity, TrailStyle style)
    {
        if (opacity <= 0) return;
        // E.g. base width 6 gives a 13.2 px bloom.
        var radius = (float)(style.BaseWidth * 2.2);
        var hue = style.HighContrast ? style.Mid : style.Inner;
        var peakAlpha = style.HighContrast ? 0.35 : 0.55;
        var center = new SKPoint((float)point.X, (float)point.Y);
        using var gradient = SKShader.CreateRadialGradient(
            center, radius, new[] { ToSk(hue, peakAlpha * opacity), ToSk(hue, 0.0) }, null,
            SKShaderTileMode.Clamp);
        using var paint = new SKPaint { IsAntialias = true, Shader = gradient };
        paint.BlendMode = style.HighContrast ? SKBlendMode.SrcOver : SKBlendMode.Plus;
        canvas.DrawCircle(center, radius, paint);
    }

    private static void DrawInkTrail(SKCanvas canvas, RibbonGeometry ribbon, TrailStyle style)
    {
        DrawTrail(canvas, ribbon, InkColor(style.Outer, 0.3), 0.55, style.BaseWidth * 1.55, 5, SKBlendMode.SrcOver);
        DrawTrail(canvas, ribbon, style.Mid, 1.0, style.BaseWidth * 1.25, 0, SKBlendMode.SrcOver);
        DrawTrail(canvas, ribbon, style.Inner, 0.6, style.BaseWidth * 0.45, 2, SKBlendMode.SrcOver);
    }

    /// <summary>
    /// Keep hue and saturation; darken only enough that <paramref name="maxLuminance"/> holds.
    /// </summary>
    internal static TrailColor InkColor(TrailColor color, double maxLuminance)
    {
        // sRGB transfer functions; luminance is computed on linear values with Rec. 709 weights.
        static double Lin(double v) => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        static double Enc(double v) => v <= 0.0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
        var r = Lin(color.R);
        var g = Lin(color.G);
        var b = Lin(color.B);
        var luminance = 0.2126 * r + 0.7152 * g + 0.0722 * b;
        if (luminance <= maxLuminance) return color;
        // Scaling linear channels equally keeps their ratios, and scale < 1 keeps them in range;
        // e.g. white at 0.30 encodes to about 0.58 per channel.
        var scale = maxLuminance / luminance;
        return new TrailColor(Enc(r * scale), Enc(g * scale), Enc(b * scale));
    }

    private static void DrawTrail(
        SKCanvas canvas, RibbonGeometry ribbon, TrailColor color, double baseAlpha,
        double width, double blur, SKBlendMode blend)
    {
        var centers = ribbon.Centers;
        var opacities = ribbon.Opacities;
        var count = centers.Length;

        var right = new SKPoint[count];
        var left = new SKPoint[count];
        for (var index = 0; index < count; index++)
        {
            var c = centers[index];
            var n = ribbon.Normals[index];
            // Edges follow the taper profile, so the ribbon narrows to zero at the tail.
            var halfWidth = width * 0.5 * ribbon.Profile[index];
            right[index] = new SKPoint((float)(c.X + n.X * halfWidth), (float)(c.Y + n.Y * halfWidth));
            left[index] = new SKPoint((float)(c.X - n.X * halfWidth), (float)(c.Y - n.Y * halfWidth));
        }

        // Close the tip with an arc around the round cap, turning away from the path's heading.
        var head = new SKPoint((float)centers[0].X, (float)centers[0].Y);
        // Profile is 1 at the head, so the full half-width matches the ribbon's first edge points.
        var halfHead = (float)(width * 0.5);
        var (headStart, headSweep) = CapArc(centers, left[0], head);
        var headOval = new SKRect(head.X - halfHead, head.Y - halfHead, head.X + halfHead, head.Y + halfHead);
        using var ribbonPath = new SKPath();
        ribbonPath.MoveTo(right[0]);
        for (var index = 1; index < count; index++) ribbonPath.LineTo(right[index]);
        for (var index = count - 1; index >= 0; index--) ribbonPath.LineTo(left[index]);
        // The arc starts at left[0], the current point, and its 180° sweep ends at right[0],
        // closing the outline.
        ribbonPath.ArcTo(headOval, headStart, headSweep, forceMoveTo: false);
        ribbonPath.Close();

        using var layerPaint = new SKPaint { BlendMode = blend };
        using var shadow = blur > 0
            ? SKImageFilter.CreateDropShadow(0, 0, Sigma(blur), Sigma(blur), ToSk(color, baseAlpha))
            : null;
        layerPaint.ImageFilter = shadow;

        // Glow the whole layer, clip to the ribbon, then fill it strip by strip with linear gradients.
        var inflate = Sigma(blur) * 3f + 2f;
        var layerBounds = ribbonPath.Bounds;
        layerBounds.Inflate(inflate, inflate);
        // The glow filter and blend mode apply when the layer is restored, so the glow surrounds
        // the whole ribbon at once.
        canvas.SaveLayer(layerBounds, layerPaint);
        canvas.Save();
        // The antialiased clip gives the smooth outline; strips are drawn without antialiasing so
        // shared strip edges leave no seams.
        canvas.ClipPath(ribbonPath, SKClipOperation.Intersect, antialias: true);
        using var stripPaint = new SKPaint { IsAntialias = false };
        using var stripPath = new SKPath();
        var index0 = 0;
        while (index0 < count - 1)
        {
            // Strips span up to 6 segments and share end points; opacity is interpolated only
            // between each strip's two ends.
            var index1 = Math.Min(index0 + 6, count - 1);
            var anyVisible = false;
            // A strip is skipped only when every point in it is fully transparent.
            for (var j = index0; j <= index1 && !anyVisible; j++) anyVisible |= opacities[j] > 0;
            if (anyVisible)
            {
                stripPath.Reset();
                stripPath.MoveTo(right[index0]);
                for (var j = index0 + 1; j <= index1; j++) stripPath.LineTo(right[j]);
                for (var j = index1; j >= index0; j--) stripPath.LineTo(left[j]);
                stripPath.Close();
                var p0 = new SKPoint((float)centers[index0].X, (float)centers[index0].Y);
                var p1 = new SKPoint((float)centers[index1].X, (float)centers[index1].Y);
                // A gradient needs distinct endpoints.
                if (p0 == p1) p1.X += 0.01f;
                using var shader = SKShader.CreateLinearGradient(p0, p1,
                    new[] { ToSk(color, baseAlpha * opacities[index0]), ToSk(color, baseAlpha * opacities[index1]) },
                    null, SKShaderTileMode.Clamp);
                stripPaint.Shader = shader;
                canvas.DrawPath(stripPath, stripPaint);
                stripPaint.Shader = null;
            }
            index0 = index1;
        }

        // The cap is filled flat at the head opacity, inside the clip that already includes the
        // arc.
        if (opacities[0] > 0)
        {
            using var capPath = new SKPath();
            capPath.MoveTo(left[0]);
            capPath.ArcTo(headOval, headStart, headSweep, forceMoveTo: false);
            capPath.Close();
            using var capPaint = new SKPaint { IsAntialias = true, Color = ToSk(color, baseAlpha * opacities[0]) };
            canvas.DrawPath(capPath, capPaint);
        }
        // First Restore pops the clip, second composites the layer with its glow.
        canvas.Restore();
        canvas.Restore();
    }

    /// <summary>
    /// Start angle and sweep of the head cap arc, turning away from the path's heading.
    /// </summary>
    private static (float Start, float Sweep) CapArc(Point2[] centers, SKPoint leftEdge, SKPoint head)
    {
        var start = Math.Atan2(leftEdge.Y - head.Y, leftEdge.X - head.X);
        var heading = centers.Length > 1
            ? centers[0] - centers[1]
            : new Point2(1, 0);
        // Sweep sign makes the arc leave along the tangent that points with the heading, so the
        // cap bulges forward past the head rather than back over the ribbon.
        var tangent = start + Math.PI / 2;
        var cross = Math.Cos(tangent) * heading.X + Math.Sin(tangent) * heading.Y;
        // ArcTo takes degrees.
        return ((float)(start * 180 / Math.PI), cross >= 0 ? 180f : -180f);
    }

    public static SKColor ToSk(TrailColor color, double alpha)
    {
        // Channels are clamped to 0..1 and rounded; e.g. 0.5 becomes 128.
        static byte Byte(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
        return new SKColor(Byte(color.R), Byte(color.G), Byte(color.B), Byte(Math.Clamp(alpha, 0, 1)));
    }
}
