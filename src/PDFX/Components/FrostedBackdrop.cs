/*
 * Captures the part of a source element that this element covers on screen into a frozen bitmap,
 * and draws that bitmap over its own bounds. Refreshes are coalesced: loading, resizing and
 * becoming visible each ask for one refresh, queued as a Background-priority dispatcher call that
 * runs RefreshNow. RefreshNow maps its own corners through screen coordinates into the source and
 * paints that rectangle of the source, through a VisualBrush, into a bitmap sized for the current
 * DPI. While the bitmap renders, it briefly hides itself or its parent if it sits inside the
 * source, so the capture does not include itself.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PDFX;

/// <summary>Shows a snapshot of the part of <see cref="Source"/> that lies behind it on screen; blur it through <see cref="UIElement.Effect"/>.</summary>
public sealed class FrostedBackdrop : FrameworkElement
{
    private BitmapSource? _snapshot;
    /// <summary>
    /// Set while a refresh is queued, so further requests made before it runs add no more
    /// dispatcher calls.
    /// </summary>
    private bool _refreshPending;

    public FrostedBackdrop()
    {
        Loaded += (_, _) => RequestRefresh();
        SizeChanged += (_, _) => RequestRefresh();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) RequestRefresh();
        };
    }

    public FrameworkElement? Source { get; set; }
    public bool HasSnapshot => _snapshot != null;

    public void RequestRefresh()
    {
        if (_refreshPending) return;
        _refreshPending = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Cleared before the refresh runs, so any later request queues a new call.
            _refreshPending = false;
            RefreshNow();
        }), DispatcherPriority.Background);
    }

    public void RefreshNow()
    {
        // With no Source set, the main window's content is used.
        var source = Source ?? (Application.Current?.MainWindow?.Content as FrameworkElement);
        var size = RenderSize;
        // Capturing itself or anything not visible is skipped, and the previous snapshot stays.
        if (source == null || source == this || !IsVisible || !source.IsVisible) return;
        if (size.Width <= 0 || size.Height <= 0 || source.RenderSize.Width <= 0 || source.RenderSize.Height <= 0) return;
        // PointToScreen and PointFromScreen need both elements to be connected to a presentation
        // source, so unconnected cases return here.
        if (PresentationSource.FromVisual(this) == null || PresentationSource.FromVisual(source) == null) return;
        var area = Rect.Empty;
        // Mapping all four corners and taking their union gives a bounding box in source
        // coordinates, even when a transform between the two rotates or flips.
        foreach (var corner in new[] { new Point(0, 0), new Point(size.Width, 0), new Point(0, size.Height), new Point(size.Width, size.Height) })
        {
            area.Union(source.PointFromScreen(PointToScreen(corner)));
        }
        if (area.IsEmpty || area.Width <= 0 || area.Height <= 0) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var brush = new VisualBrush(source) { Viewbox = area, ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
            context.DrawRectangle(brush, null, new Rect(size));
        }
        // Pixel size is the layout size times the DPI scale, rounded up: 300 x 200 at 150% gives
        // 450 x 300 pixels.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * dpi.DpiScaleX), (int)Math.Ceiling(size.Height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        UIElement? hidden = null;
        // Inside the source this element would show up in its own capture, so its parent is
        // hidden, unless that parent is the source itself, in which case this element is hidden.
        if (IsDescendantOf(source))
            hidden = VisualTreeHelper.GetParent(this) is UIElement parent && parent != source ? parent : this;
        // An animation holding Opacity would override a new value, so such a parent is masked out instead.
        var masked = hidden != null && DependencyPropertyHelper.GetValueSource(hidden, OpacityProperty).IsAnimated;
        var opacity = hidden?.Opacity ?? 1;
        var mask = hidden?.OpacityMask;
        if (hidden != null)
        {
            if (masked) hidden.SetCurrentValue(OpacityMaskProperty, Brushes.Transparent);
            else hidden.SetCurrentValue(OpacityProperty, 0d);
        }
        try
        {
            bitmap.Render(visual);
        }
        finally
        {
            // Restores the saved opacity or mask even if rendering throws.
            if (hidden != null)
            {
                if (masked) hidden.SetCurrentValue(OpacityMaskProperty, mask);
                else hidden.SetCurrentValue(OpacityProperty, opacity);
            }
        }
        bitmap.Freeze();
        _snapshot = bitmap;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_snapshot != null) drawingContext.DrawImage(_snapshot, new Rect(RenderSize));
    }
}
