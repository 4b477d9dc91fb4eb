using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PDFX;

/// <summary>
/// Middle-click auto-scroll: an anchor is shown where the wheel was pressed, and every frame the
/// document moves toward the pointer, faster the further the pointer is from the anchor.
/// </summary>
sealed class AutoScroller : IDisposable
{
    const double DeadZone = 16, Speed = 6;
    readonly ScrollViewer _viewer;
    readonly FrameworkElement _overlay;
    readonly FrameworkElement _scene;
    Point _anchor;
    double _x, _y;
    TimeSpan? _lastFrame;

    public bool IsActive { get; private set; }

    /// <param name="scene">The element whose coordinates the anchor and the pointer are in; it holds the overlay.</param>
    public AutoScroller(ScrollViewer viewer, FrameworkElement overlay, FrameworkElement scene)
    {
        _viewer = viewer;
        _overlay = overlay;
        _scene = scene;
    }

    public bool Start(Point anchor)
    {
        Stop();
        if (_viewer.ScrollableHeight <= 0 && _viewer.ScrollableWidth <= 0) return false;
        _anchor = anchor;
        _x = _viewer.HorizontalOffset;
        _y = _viewer.VerticalOffset;
        _overlay.Margin = new Thickness(anchor.X - _overlay.Width / 2, anchor.Y - _overlay.Height / 2, 0, 0);
        _overlay.Visibility = Visibility.Visible;
        IsActive = true;
        _lastFrame = null;
        CompositionTarget.Rendering += Frame;
        return true;
    }

    public void Step(Point pointer, double seconds)
    {
        if (!IsActive) return;
        _x = Math.Clamp(_x + Velocity(pointer.X - _anchor.X) * seconds, 0, _viewer.ScrollableWidth);
        _y = Math.Clamp(_y + Velocity(pointer.Y - _anchor.Y) * seconds, 0, _viewer.ScrollableHeight);
        _viewer.ScrollToHorizontalOffset(_x);
        _viewer.ScrollToVerticalOffset(_y);
    }

    // Nothing inside the dead zone round the anchor; beyond it the speed grows with the distance.
    static double Velocity(double distance) =>
        Math.Abs(distance) <= DeadZone ? 0 : Math.Sign(distance) * (Math.Abs(distance) - DeadZone) * Speed;

    void Frame(object? sender, EventArgs args)
    {
        if (args is not RenderingEventArgs rendering) return;
        double seconds = _lastFrame is { } previous ? (rendering.RenderingTime - previous).TotalSeconds : 0;
        _lastFrame = rendering.RenderingTime;
        Step(Mouse.GetPosition(_scene), Math.Clamp(seconds, 0, .1));
    }

    public void Stop()
    {
        if (!IsActive) return;
        CompositionTarget.Rendering -= Frame;
        IsActive = false;
        _overlay.Visibility = Visibility.Collapsed;
    }

    public void Dispose() => Stop();
}
