using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;
using Microsoft.Win32;
using NeonTrail.App.Input;
using NeonTrail.App.Native;
using NeonTrail.Trail;
using LicenseManager = NeonTrail.Licensing.LicenseManager;
using SkiaSharp;

namespace NeonTrail.App.Overlay;

/// <summary>
/// The ribbon behind the cursor: one click-through layered window over every screen, drawn a frame
/// at a time while there is something to draw, and at rest otherwise.
/// </summary>
internal sealed class TrailOverlay : IDisposable
{
    /// <summary>Seconds a spark flies before it has faded out.</summary>
    private const double SparkLife = 0.45;
    /// <summary>Sparks fly where the cursor turns by more than 60° within <see cref="SparkStep"/> px.</summary>
    private const double SparkTurn = Math.PI / 3;
    private const double SparkStep = 12;
    private static readonly double[] SparkSpread = [-0.4, 0, 0.4];

    private readonly AppState _state;
    private readonly LicenseManager _license;
    private readonly Dispatcher _dispatcher;
    private readonly FrameClock _clock;
    private readonly LowLevelHook _mouseHook;
    private readonly Stopwatch _time = Stopwatch.StartNew();
    /// <summary>The drawn head's recent positions with their times, newest first.</summary>
    private readonly List<(Point2 Point, double Time)> _path = [];
    private readonly List<(Point2 Origin, Point2 Velocity, double Born)> _sparks = [];
    private LayeredWindow _window;
    private Point2? _head;
    private Point2? _turnFrom;
    private Point2? _turnAt;
    private Win32.RECT? _drawn;
    private double _lastFrame;
    private double _lastSeat;
    private bool _disposed;

    public TrailOverlay(AppState state, LicenseManager license, Dispatcher dispatcher)
    {
        _state = state;
        _license = license;
        _dispatcher = dispatcher;
        _window = new LayeredWindow(VirtualScreen());
        _clock = new FrameClock(dispatcher, OnFrame);
        // The clock sleeps while the trail rests; the cursor moving wakes it.
        _mouseHook = new LowLevelHook(Win32.WH_MOUSE_LL, (message, _) =>
        {
            if (message == (IntPtr)Win32.WM_MOUSEMOVE && CanDraw) _clock.Start();
        });
        state.Trail.PropertyChanged += OnAllowanceChanged;
        license.PropertyChanged += OnAllowanceChanged;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
    }

    private bool CanDraw => _state.Trail.Enabled && _license.CanUseTrail;

    private void OnAllowanceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!CanDraw) Rest();
    }

    /// <summary>A screen added, removed or resized: the window is made anew over the new screens.</summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e) => _dispatcher.BeginInvoke(() =>
    {
        Rest();
        _window.Dispose();
        _window = new LayeredWindow(VirtualScreen());
    });

    private void OnFrame()
    {
        // A frame the clock queued before Quit finds the window gone.
        if (_disposed) return;
        if (!CanDraw)
        {
            Rest();
            return;
        }

        var now = _time.Elapsed.TotalSeconds;
        var elapsed = Math.Min(now - _lastFrame, 0.1);
        _lastFrame = now;
        var trail = _state.Trail;
        var style = TrailStyle.From(trail);
        Win32.GetCursorPos(out var position);
        var cursor = new Point2(position.X - _window.Bounds.Left, position.Y - _window.Bounds.Top);

        // The drawn head follows the cursor as quickly as Smoothness lets it.
        var blend = TrailTiming.SmoothingBlend(trail.Smoothness, elapsed);
        var head = _head is { } last
            ? new Point2(last.X + (cursor.X - last.X) * blend, last.Y + (cursor.Y - last.Y) * blend)
            : cursor;
        _head = head;
        if (_path.Count == 0 || Point2.Distance(_path[0].Point, head) >= 0.5) _path.Insert(0, (head, now));

        // The path keeps one point past the linger time and one past the reach, so both fade to 0.
        var distances = TrailTiming.CumulativeDistances(_path.ConvertAll(p => p.Point));
        var keep = 1;
        while (keep < _path.Count && now - _path[keep - 1].Time < trail.Linger && distances[keep - 1] < style.MaxDistance) keep++;
        _path.RemoveRange(keep, _path.Count - keep);

        if (trail.Sparks) ThrowSparks(cursor, now);
        _sparks.RemoveAll(spark => now - spark.Born >= SparkLife);
        var sparks = _sparks.ConvertAll(spark => (
            TrailTiming.SparkPosition(spark.Origin, spark.Velocity, now - spark.Born),
            TrailTiming.FadeOpacity(now - spark.Born, SparkLife)));

        var ribbon = TrailRenderer.Ribbon(_path.Count, index => _path[index].Point, at =>
        {
            // The age at a place between two points is taken between their times.
            var index = Math.Min((int)at, _path.Count - 1);
            var next = Math.Min(index + 1, _path.Count - 1);
            var time = _path[index].Time + (_path[next].Time - _path[index].Time) * (at - index);
            return TrailTiming.FadeOpacity(now - time, trail.Linger);
        }, style);
        var headOpacity = TrailTiming.FadeOpacity(now - _path[0].Time, trail.Linger);
        if (ribbon is null && headOpacity <= 0 && sparks.Count == 0)
        {
            Rest();
            return;
        }

        var margin = style.BaseWidth * 2.2 + style.GlowSize * 2.1 + 8;
        var drawn = Box((ribbon?.Centers ?? []).Append(_path[0].Point).Concat(sparks.Select(spark => spark.Item1)), margin);
        Erase();
        TrailRenderer.Draw(_window.Canvas, ribbon, _path[0].Point, headOpacity, sparks, style);
        _window.Present(Union(_drawn, drawn));
        _drawn = drawn;
        _window.SetVisible(true);
        // The taskbar takes the top of the topmost band when it is used; the overlay takes it back.
        if (now - _lastSeat > 1)
        {
            _window.KeepOnTop();
            _lastSeat = now;
        }
    }

    /// <summary>Throws sparks outward where the cursor's path turns sharply.</summary>
    private void ThrowSparks(Point2 cursor, double now)
    {
        if (_turnAt is not { } at)
        {
            _turnAt = cursor;
            return;
        }
        if (Point2.Distance(at, cursor) < SparkStep) return;

        if (_turnFrom is { } from && TrailTiming.TurnAngle(from, at, cursor) > SparkTurn)
        {
            var away = TrailTiming.Outward(from, at, cursor);
            foreach (var spread in SparkSpread)
            {
                var (cos, sin) = (Math.Cos(spread), Math.Sin(spread));
                var speed = 240 + Random.Shared.NextDouble() * 240;
                _sparks.Add((at, new Point2((away.X * cos - away.Y * sin) * speed, (away.X * sin + away.Y * cos) * speed), now));
            }
        }
        (_turnFrom, _turnAt) = (at, cursor);
    }

    /// <summary>Clears what was drawn, hides the window and stops the clock until the cursor moves.</summary>
    private void Rest()
    {
        _clock.Stop();
        if (_drawn is { } drawn)
        {
            Erase();
            _window.Present(drawn);
        }
        _window.SetVisible(false);
        _drawn = null;
        _path.Clear();
        _sparks.Clear();
        _head = _turnFrom = _turnAt = null;
    }

    /// <summary>Clears only the region drawn last frame.</summary>
    private void Erase()
    {
        if (_drawn is not { } rect) return;
        var canvas = _window.Canvas;
        canvas.Save();
        canvas.ClipRect(new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom));
        canvas.Clear(SKColors.Transparent);
        canvas.Restore();
    }

    private Win32.RECT Box(IEnumerable<Point2> points, double margin)
    {
        var list = points.ToList();
        return new Win32.RECT
        {
            Left = (int)Math.Clamp(list.Min(p => p.X) - margin, 0, _window.Bounds.Width),
            Top = (int)Math.Clamp(list.Min(p => p.Y) - margin, 0, _window.Bounds.Height),
            Right = (int)Math.Clamp(Math.Ceiling(list.Max(p => p.X) + margin), 0, _window.Bounds.Width),
            Bottom = (int)Math.Clamp(Math.Ceiling(list.Max(p => p.Y) + margin), 0, _window.Bounds.Height),
        };
    }

    private static Win32.RECT Union(Win32.RECT? a, Win32.RECT b) => a is not { } r ? b : new Win32.RECT
    {
        Left = Math.Min(r.Left, b.Left),
        Top = Math.Min(r.Top, b.Top),
        Right = Math.Max(r.Right, b.Right),
        Bottom = Math.Max(r.Bottom, b.Bottom),
    };

    /// <summary>All screens together, in physical pixels.</summary>
    private static Win32.RECT VirtualScreen()
    {
        var left = Win32.GetSystemMetrics(Win32.SM_XVIRTUALSCREEN);
        var top = Win32.GetSystemMetrics(Win32.SM_YVIRTUALSCREEN);
        return new Win32.RECT
        {
            Left = left,
            Top = top,
            Right = left + Win32.GetSystemMetrics(Win32.SM_CXVIRTUALSCREEN),
            Bottom = top + Win32.GetSystemMetrics(Win32.SM_CYVIRTUALSCREEN),
        };
    }

    public void Dispose()
    {
        _disposed = true;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _state.Trail.PropertyChanged -= OnAllowanceChanged;
        _license.PropertyChanged -= OnAllowanceChanged;
        _mouseHook.Dispose();
        _clock.Dispose();
        _window.Dispose();
    }
}
