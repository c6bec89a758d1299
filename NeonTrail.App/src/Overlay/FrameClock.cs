using System.Diagnostics;
using System.Windows.Threading;
using NeonTrail.App.Native;

namespace NeonTrail.App.Overlay;

/// <summary>
/// Drives the overlay's frames in step with the display's refresh.
/// <para>
/// A background thread turns once per compositor pass (DwmFlush blocks until the next one) and
/// keeps a smoothed estimate of the refresh period, ignoring samples outside a plausible range.
/// Every <see cref="TrailTiming.RefreshStride"/>-th refresh it posts one frame to the dispatcher
/// at render priority; at most one frame is pending at a time.
/// </para>
/// <para>
/// When the flush fails or returns early (occlusion, sleep/wake), the loop sleeps out the rest
/// of the last known period instead of spinning.
/// </para>
/// </summary>
internal sealed class FrameClock : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly Action _onFrame;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _running = new(false);
    private volatile bool _disposed;
    private int _framePending;
    private int _refreshesUntilNextFrame;
    /// <summary>
    /// Assumes 60 Hz until real flush samples pull the estimate toward the display's rate.
    /// </summary>
    private double _period = 1.0 / 60.0;

    public FrameClock(Dispatcher dispatcher, Action onFrame)
    {
        _dispatcher = dispatcher;
        _onFrame = onFrame;
        // The thread starts now but blocks on _running until Start. As a background thread it
        // never keeps the process alive.
        _thread = new Thread(Run) { IsBackground = true, Name = "NeonTrail frame clock", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public bool IsRunning => _running.IsSet;

    public void Start()
    {
        if (!_running.IsSet)
        {
            // Zero makes the first refresh after Start post a frame at once.
            _refreshesUntilNextFrame = 0;
            _running.Set();
        }
    }

    public void Stop()
    {
        _running.Reset();
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();

        while (!_disposed)
        {
            _running.Wait();
            if (_disposed)
            {
                return;
            }

            var flushStarted = clock.Elapsed.TotalSeconds;
            // A flush shorter than 2 ms, half the shortest period counted below (250 Hz), counts as
            // early. The bound doesn't follow the estimate, so a faster display's real flushes
            // still count and pull the estimate down from 60 Hz.
            if (Win32.DwmFlush() != 0 ||
                clock.Elapsed.TotalSeconds - flushStarted < 0.002)
            {
                // No composition right now (occlusion, sleep/wake): fall back to a paced spin
                // at the last known rate rather than busy-looping.
                Thread.Sleep(Math.Max(1, (int)((_period - (clock.Elapsed.TotalSeconds - flushStarted)) * 1000)));
            }

            var sample = clock.Elapsed.TotalSeconds - flushStarted;
            // Only samples from 4 to 50 ms (about 250 Hz down to 20 Hz) count. Each moves the
            // estimate 10% of the way: from 16.7 ms, an 8.3 ms sample gives about 15.9 ms.
            if (sample is > 0.004 and < 0.05)
            {
                _period += (sample - _period) * 0.1;
            }

            // Only every stride-th refresh posts a frame, and never while one is still pending.
            if (_refreshesUntilNextFrame > 0)
            {
                _refreshesUntilNextFrame--;
            }
            else
            {
                // Minus one because this refresh is the one that posts.
                _refreshesUntilNextFrame = TrailTiming.RefreshStride(_period) - 1;

                // An old value of 1 means the last frame hasn't run yet, so this one is skipped
                // rather than queued behind it.
                if (Interlocked.Exchange(ref _framePending, 1) != 1)
                {
                    _ = _dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                    {
                        // Cleared before drawing, so the clock may queue the next frame while this
                        // one runs.
                        Interlocked.Exchange(ref _framePending, 0);
                        // A frame queued before Stop is dropped.
                        if (_running.IsSet)
                        {
                            _onFrame();
                        }
                    });
                }
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        // Setting the event wakes a thread blocked in Wait so it can see _disposed and exit. The
        // thread is not joined.
        _running.Set();
    }
}
