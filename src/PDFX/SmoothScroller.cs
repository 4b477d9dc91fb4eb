/*
 * Animates a WPF ScrollViewer's offsets toward target positions, one step per
 * CompositionTarget.Rendering frame. Wheel and By move an open-ended target that the shown
 * position chases exponentially, while To runs a fixed-duration eased jump to a vertical offset.
 * Both paths share the target fields and tracked position, and Stop unhooks the frame handler.
 * With client-area animation off, offsets are set at once. Mouse presses, unloading and extent or
 * viewport changes not made by Frame cancel motion.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PDFX;

sealed class SmoothScroller : IDisposable
{
    readonly ScrollViewer _viewer;
    /// <summary>
    /// _writing marks offsets being set by Frame so Changed ignores them; _timed selects the
    /// fixed-duration jump over the chasing ease.
    /// </summary>
    bool _running, _writing, _timed;
    double _jumpStartX, _jumpStartY, _jumpElapsed, _jumpDuration = .28; bool _softJump;
    double _x, _y, _positionX, _positionY;
    TimeSpan? _lastFrame;
    public bool IsRunning => _running;
    internal bool IsTimed => _running && _timed;
    public double TargetY => _y;

    public SmoothScroller(ScrollViewer viewer)
    {
        _viewer = viewer;
        viewer.ScrollChanged += Changed;
        viewer.PreviewMouseDown += (_, _) => Stop();
        viewer.Unloaded += (_, _) => Stop();
    }

    /// <summary>
    /// Seconds are clamped to 0..0.1; at 1/60 s the factor is about 1 - exp(-0.196) ≈ 0.18, so each
    /// frame covers roughly 18% of the remaining gap.
    /// </summary>
    public static double Ease(double current, double target, double seconds) => current + (target - current) * (1 - Math.Exp(-Math.Clamp(seconds, 0, .1) / .085));

    public void Wheel(int delta, bool horizontal)
    {
        // One notch (delta 120) with three wheel lines gives -96 pixels; a negative line setting
        // means page scrolling, 85% of the viewport.
        double units = -delta / 120.0 * (SystemParameters.WheelScrollLines < 0 ? _viewer.ViewportHeight * .85 : Math.Max(1, SystemParameters.WheelScrollLines) * 32);
        By(horizontal ? units : 0, horizontal ? 0 : units);
    }

    internal void To(double y, double duration = .28, bool soft = false)
    {
        Stop();
        // The horizontal target is the current offset, so a jump only moves vertically.
        _positionX = _x = _jumpStartX = _viewer.HorizontalOffset;
        _positionY = _jumpStartY = _viewer.VerticalOffset;
        _y = Math.Clamp(y, 0, _viewer.ScrollableHeight);
        if (!SystemParameters.ClientAreaAnimation)
        {
            _viewer.ScrollToVerticalOffset(_y);
            return;
        }

        _jumpDuration = Math.Max(.1, duration); _softJump = soft;
        _jumpElapsed = 0; _timed = true; _running = true; _lastFrame = null;
        CompositionTarget.Rendering += Frame;
    }

    internal void By(double x, double y)
    {
        // A wheel step cancels a timed jump and restarts chasing from the live offsets.
        if (_timed)
            Stop();
        // While already running, deltas add onto the pending target, so quick wheel notches
        // accumulate.
        if (!_running)
            _positionX = _x = _viewer.HorizontalOffset;
        if (!_running)
            _positionY = _y = _viewer.VerticalOffset;
        _x = Math.Clamp(_x + x, 0, _viewer.ScrollableWidth);
        _y = Math.Clamp(_y + y, 0, _viewer.ScrollableHeight);
        if (!SystemParameters.ClientAreaAnimation)
        {
            _viewer.ScrollToHorizontalOffset(_x);
            _viewer.ScrollToVerticalOffset(_y);
            return;
        }
        if (_running)
            return;
        _running = true;
        _lastFrame = null;
        CompositionTarget.Rendering += Frame;
    }

    void Frame(object? sender, EventArgs args)
    {
        if (!_running || args is not RenderingEventArgs rendering)
            return;
        // The first frame has no previous time, so it assumes 1/60 s.
        double seconds = _lastFrame is { } previous ? (rendering.RenderingTime - previous).TotalSeconds : 1.0 / 60.0;
        _lastFrame = rendering.RenderingTime;
        _x = Math.Clamp(_x, 0, _viewer.ScrollableWidth);
        _y = Math.Clamp(_y, 0, _viewer.ScrollableHeight);
        double currentX, currentY; bool done;
        if (_timed)
        {
            _jumpElapsed += Math.Max(0, seconds);
            double progress = Math.Clamp(_jumpElapsed / _jumpDuration, 0, 1);
            // Soft jumps use smoothstep, others a cubic ease-out; at progress 0.5 these give 0.5
            // and 0.875.
            double eased = _softJump ? progress * progress * (3 - 2 * progress) : 1 - Math.Pow(1 - progress, 3);
            currentX = _positionX = _jumpStartX + (_x - _jumpStartX) * eased;
            currentY = _positionY = _jumpStartY + (_y - _jumpStartY) * eased;
            done = progress >= 1;
        }
        else
        {
            currentX = _positionX = Ease(_positionX, _x, seconds);
            currentY = _positionY = Ease(_positionY, _y, seconds);
            // The chase ends within a quarter pixel, and the final write snaps to the exact
            // target.
            done = Math.Abs(currentX - _x) < .25 && Math.Abs(currentY - _y) < .25;
        }
        _writing = true;
        _viewer.ScrollToHorizontalOffset(done ? _x : currentX);
        _viewer.ScrollToVerticalOffset(done ? _y : currentY);
        _writing = false;
        if (done)
            Stop();
    }

    void Changed(object? sender, ScrollChangedEventArgs e)
    {
        if (!_writing && (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0 || e.ViewportHeightChange != 0 || e.ViewportWidthChange != 0))
            Stop();
    }

    public void Stop()
    {
        if (_running)
            CompositionTarget.Rendering -= Frame;
        _running = false;
        _timed = false;
        _lastFrame = null;
    }

    public void Dispose()
    {
        Stop();
        _viewer.ScrollChanged -= Changed;
    }
}
