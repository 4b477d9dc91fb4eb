/*
 * Draws a page rail as tick marks along one axis of the element, with longer ticks for chapters
 * taken from bookmarks and an accent bar that eases toward the current page. Configure must run
 * first: it sets the page count and chooses one bookmark depth as the chapter list, and SetPage
 * then moves the indicator. Hovering opens a popup with the nearest chapter's title and page
 * range. Clicking, dragging, the popup itself and the arrow, Home, End and Enter keys raise
 * PageRequested with a chapter's first page. The handlers share _hovered, _dragging and
 * _lastRequested, and ClosePreview resets the hover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace PDFX;

public sealed class PageRail : FrameworkElement
{
    /// <summary>
    /// Brush for the hovered chapter's tick; AffectsRender redraws the rail when it changes.
    /// </summary>
    public static readonly DependencyProperty ActiveBrushProperty =
        DependencyProperty.Register(nameof(ActiveBrush), typeof(Brush), typeof(PageRail), new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty MutedBrushProperty =
        DependencyProperty.Register(nameof(MutedBrush), typeof(Brush), typeof(PageRail), new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty IndicatorProperty =
        DependencyProperty.Register(nameof(Indicator), typeof(double), typeof(PageRail), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Animated bloom from 0 to 1 for the hover effect; the elastic easing can overshoot past 1.
    /// </summary>
    private static readonly DependencyProperty HoverStrengthProperty =
        DependencyProperty.Register(nameof(HoverStrength), typeof(double), typeof(PageRail), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Animated pointer coordinate along the rail, used as the centre of the magnifying lens in
    /// OnRender.
    /// </summary>
    private static readonly DependencyProperty HoverPositionProperty =
        DependencyProperty.Register(nameof(HoverPosition), typeof(double), typeof(PageRail), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool Horizontal { get; set; }
    private double RailLength => Horizontal ? ActualWidth : ActualHeight;
    private double PointerPosition(Point point) => Horizontal ? point.X : point.Y;
    public Brush ActiveBrush { get => (Brush)GetValue(ActiveBrushProperty); set => SetValue(ActiveBrushProperty, value); }
    public Brush MutedBrush { get => (Brush)GetValue(MutedBrushProperty); set => SetValue(MutedBrushProperty, value); }
    /// <summary>Smoothed 0..1 position driven by the app's document scroll.</summary>
    public double Indicator { get => (double)GetValue(IndicatorProperty); set => SetValue(IndicatorProperty, value); }
    internal FrameworkElement PreviewSurface => _previewSurface;
    internal bool PreviewIsOpen => _preview.IsOpen;
    internal bool PreviewHasBackdrop => _previewBackdrop.HasSnapshot;
    public bool HasChapters => _sections.Count > 0;
    /// <summary>
    /// The rail needs at least MinimumPageCount pages and two chapters; input, hover and drawing
    /// all check this first.
    /// </summary>
    public bool ShouldShow => _count >= MinimumPageCount && _sections.Count >= 2;
    private double HoverStrength => (double)GetValue(HoverStrengthProperty);
    private double HoverPosition => (double)GetValue(HoverPositionProperty);
    public event Action<int>? PageRequested;
    /// <summary>
    /// _hovered is an index into _sections, or -1 when no preview is open. _lastRequested
    /// suppresses repeat requests for the same chapter during a drag.
    /// </summary>
    private int _count, _current, _hovered = -1, _lastRequested = -1;
    private bool _dragging;
    private List<PdfBookmark> _sections = [];
    private readonly Popup _preview;
    private readonly Grid _previewSurface;
    private readonly TextBlock _previewTitle;
    private readonly TextBlock _previewDetails;
    private readonly FrostedBackdrop _previewBackdrop;
    /// <summary>
    /// The short delay lets the pointer cross from the rail onto the popup, whose MouseEnter stops
    /// the timer before the popup closes.
    /// </summary>
    private readonly DispatcherTimer _hidePreview = new()
    {
        Interval = TimeSpan.FromMilliseconds(120)
    };

    /// <summary>Minimum page count for the rail to appear.</summary>
    public const int MinimumPageCount = 40;

    public PageRail()
    {
        Cursor = Cursors.Hand;
        Focusable = true;
        _previewTitle = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxHeight = 44, TextTrimming = TextTrimming.CharacterEllipsis };
        _previewTitle.SetResourceReference(TextBlock.FontFamilyProperty, "UiFont");
        _previewDetails = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(185, 185, 185)), Margin = new Thickness(0, 6, 0, 0) };
        _previewDetails.SetResourceReference(TextBlock.FontFamilyProperty, "UiFont");
        var content = new StackPanel();
        content.Children.Add(_previewTitle);
        content.Children.Add(_previewDetails);
        _previewBackdrop = new FrostedBackdrop
        {
            Margin = new Thickness(-48),
            IsHitTestVisible = false,
            Effect = new BlurEffect { Radius = 36, RenderingBias = RenderingBias.Performance }
        };
        _previewSurface = new Grid { Width = 252, Cursor = Cursors.Hand };
        _previewSurface.Children.Add(_previewBackdrop);
        _previewSurface.Children.Add(new Border { CornerRadius = new CornerRadius(13), Background = new SolidColorBrush(Color.FromArgb(224, 32, 32, 32)) });
        _previewSurface.Children.Add(new Border { Padding = new Thickness(14, 12, 14, 12), Child = content });
        _preview = new Popup { PlacementTarget = this, Placement = PlacementMode.Custom, AllowsTransparency = true, StaysOpen = true, Child = _previewSurface };
        // Centres the popup on the hovered chapter's tick, or on the current page if nothing is
        // hovered, and clamps it within the rail's extent. A horizontal rail puts it 12px above, a
        // vertical rail 12px to the right.
        _preview.CustomPopupPlacementCallback = (size, _, _) => Horizontal
            ? [ new CustomPopupPlacement(new Point(Math.Clamp(YForPage(_hovered < 0 ? _current : _sections[_hovered].Page) - size.Width / 2d, 0, Math.Max(0, ActualWidth - size.Width)), -size.Height - 12d), PopupPrimaryAxis.Horizontal) ]
            : [ new CustomPopupPlacement(new Point(ActualWidth + 12, Math.Clamp(YForPage(_hovered < 0 ? _current : _sections[_hovered].Page) - size.Height / 2d, 0, Math.Max(0, ActualHeight - size.Height))), PopupPrimaryAxis.Vertical) ];
        // Clips the surface to the same 13px rounding as the card, so the backdrop's -48 margin
        // and blur do not spill out.
        _previewSurface.SizeChanged += (_, _) => _previewSurface.Clip = new RectangleGeometry(new Rect(0, 0, _previewSurface.ActualWidth, _previewSurface.ActualHeight), 13, 13);
        _previewSurface.MouseEnter += (_, _) => _hidePreview.Stop();
        _previewSurface.MouseLeave += (_, _) => _hidePreview.Start();
        // Clears _lastRequested so clicking a chapter already reached by dragging still raises
        // PageRequested.
        _previewSurface.MouseLeftButtonDown += (_, e) => { _lastRequested = -1; RequestChapter(_hovered); ClosePreview(); e.Handled = true; };
        _hidePreview.Tick += (_, _) => { _hidePreview.Stop(); ClosePreview(); };
        // While dragging, each move requests the chapter under the pointer; RequestChapter drops
        // repeats.
        MouseMove += (_, e) => { HoverAt(PointerPosition(e.GetPosition(this))); if (_dragging) RequestChapter(_hovered); };
        MouseLeave += (_, _) => { if (!_dragging) _hidePreview.Start(); };
        // Capturing the mouse keeps MouseMove arriving while the drag leaves the rail.
        MouseLeftButtonDown += (_, e) => { if (!ShouldShow) return; Focus(); _dragging = true; _lastRequested = -1; CaptureMouse(); HoverAt(PointerPosition(e.GetPosition(this))); RequestChapter(_hovered); e.Handled = true; };
        MouseLeftButtonUp += (_, e) => { _dragging = false; ReleaseMouseCapture(); _lastRequested = -1; e.Handled = true; if (!IsMouseOver) _hidePreview.Start(); };
        LostMouseCapture += (_, _) => { _dragging = false; _lastRequested = -1; };
        IsVisibleChanged += (_, _) => { if (!IsVisible) ClosePreview(); };
        Unloaded += (_, _) => { ClosePreview(); ReleaseMouseCapture(); };
        SizeChanged += (_, _) => { InvalidateVisual(); if (_preview.IsOpen) RepositionPreview(); };
        PreviewKeyDown += KeyDownOnRail;
    }

    /// <summary>
    /// Resets the rail for a new document and closes any preview.
    /// </summary>
    public void Configure(int count, IEnumerable<PdfBookmark> bookmarks)
    {
        ClosePreview();
        _count = Math.Max(0, count);
        _current = 0;
        // Keeps bookmarks whose page is in range and whose title is not blank.
        var valid = bookmarks.Where(b => b.Page >= 0 && b.Page < count && !string.IsNullOrWhiteSpace(b.Title)).ToList();
        // Picks the shallowest depth that has at least two distinct pages. Example: depth 0 holds
        // only page 0, and depth 1 holds pages 3, 10 and 10, so depth 1 gives pages 3 and 10. If
        // no depth qualifies, the shallowest depth is used anyway, and ShouldShow then stays
        // false.
        _sections = valid
            .GroupBy(b => b.Depth).OrderBy(g => g.Key)
            .Select(g => g.OrderBy(b => b.Page).DistinctBy(b => b.Page).ToList())
            .FirstOrDefault(g => g.Count >= 2)
            ?? valid.Where(b => b.Depth == (valid.Count == 0 ? 0 : valid.Min(v => v.Depth)))
                .OrderBy(b => b.Page).DistinctBy(b => b.Page).ToList();
        // A disabled element receives no mouse input, so a rail that should not show ignores
        // clicks.
        IsEnabled = ShouldShow;
        // Removes any running animation so that the local value 0 takes effect.
        BeginAnimation(IndicatorProperty, null);
        Indicator = 0;
        InvalidateVisual();
    }

    /// <summary>
    /// Returns early for an unchanged page. Example: page 50 of 101 animates the indicator to
    /// 50/100 = 0.5.
    /// </summary>
    public void SetPage(int page)
    {
        page = Math.Clamp(page, 0, Math.Max(0, _count - 1));
        if (_current == page) return;
        _current = page;
        // Document page changes (from scroll or from this rail) slide the big indicator.
        Animate(IndicatorProperty, _count <= 1 ? 0 : (double)page / (_count - 1), 130);
    }

    /// <summary>
    /// Honours the system animation setting. Without animation, the running animation must be
    /// removed first, or it would keep overriding the value that SetValue writes.
    /// </summary>
    private void Animate(DependencyProperty property, double target, int milliseconds, bool spring = false)
    {
        if (SystemParameters.ClientAreaAnimation)
            BeginAnimation(property, new DoubleAnimation(target, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = spring
                    ? new ElasticEase { Oscillations = 1, Springiness = 8, EasingMode = EasingMode.EaseOut }
                    : new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        else
        {
            BeginAnimation(property, null);
            SetValue(property, target);
        }
    }

    /// <summary>
    /// Returns the chapter whose tick is nearest to y, or -1 with no chapters. On a tie the lower
    /// index wins because the comparison is strict.
    /// </summary>
    internal int ChapterAt(double y)
    {
        if (!HasChapters) return -1;
        int best = 0;
        for (int i = 1; i < _sections.Count; i++)
        {
            if (Math.Abs(YForPage(_sections[i].Page) - y) < Math.Abs(YForPage(_sections[best].Page) - y)) best = i;
        }
        return best;
    }

    /// <summary>
    /// Leaves 8px at each end. Example: RailLength 416 and 101 pages put page 50 at 8 + 0.5 × 400 =
    /// 208.
    /// </summary>
    private double YForPage(int page) =>
        8 + (_count <= 1 ? 0 : (double)page / (_count - 1) * Math.Max(1, RailLength - 16));

    /// <summary>
    /// The first hover after ClosePreview jumps HoverPosition and springs the bloom. Later hovers
    /// animate the position only when it moves more than half a pixel.
    /// </summary>
    internal void HoverAt(double y)
    {
        if (!ShouldShow) return;
        _hidePreview.Stop();
        var boundedY = Math.Clamp(y, 8, Math.Max(8, RailLength - 8));
        if (_hovered < 0)
        {
            BeginAnimation(HoverPositionProperty, null);
            SetValue(HoverPositionProperty, boundedY);
            Animate(HoverStrengthProperty, 1, 260, spring: true); // spring bloom
        }
        else if (Math.Abs(HoverPosition - boundedY) > .5) Animate(HoverPositionProperty, boundedY, 180, spring: true);
        var index = ChapterAt(y);
        // The popup text, backdrop and position change only when the nearest chapter changes.
        if (_hovered == index) return;
        _hovered = index;
        _previewTitle.Text = _sections[index].Title.Trim();
        var first = _sections[index].Page + 1;
        // The range runs from this chapter's first page to the next chapter's start page, which is
        // this chapter's last page in 1-based numbering. The last chapter ends at the page count.
        // Example: chapters at pages 0 and 12 show "Pages 1–12" for the first chapter.
        var next = index + 1 < _sections.Count ? _sections[index + 1].Page : _count;
        _previewDetails.Text = $"Chapter {index + 1} of {_sections.Count} · Pages {first}–{Math.Max(first, next)}";
        // The backdrop takes the window content as its source and is refreshed after the popup
        // moves.
        _previewBackdrop.Source = Window.GetWindow(this)?.Content as FrameworkElement;
        var opened = !_preview.IsOpen;
        _preview.IsOpen = true;
        RepositionPreview();
        _previewBackdrop.RequestRefresh();
        if (opened && SystemParameters.ClientAreaAnimation)
            _previewSurface.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100)));
        InvalidateVisual();
    }

    /// <summary>
    /// Changing HorizontalOffset makes the popup run its placement callback again. Alternating
    /// between 0 and 0.01 keeps the shift invisible.
    /// </summary>
    private void RepositionPreview() =>
        _preview.HorizontalOffset = _preview.HorizontalOffset == 0 ? 0.01 : 0;

    /// <summary>
    /// Setting _hovered to -1 makes the next HoverAt behave as a fresh hover.
    /// </summary>
    internal void ClosePreview()
    {
        _hidePreview.Stop();
        _preview.IsOpen = false;
        _hovered = -1;
        Animate(HoverStrengthProperty, 0, 170);
        InvalidateVisual();
    }

    private void RequestChapter(int chapter)
    {
        // Ignores out-of-range chapters and repeats of the last request.
        if (!ShouldShow || chapter < 0 || chapter >= _sections.Count || _lastRequested == chapter) return;
        _lastRequested = chapter;
        PageRequested?.Invoke(_sections[chapter].Page);
    }

    /// <summary>
    /// Example: chapters at pages 0, 12 and 30 with current page 20 give current chapter 1, so Down
    /// requests page 30. Math.Max maps a page before the first chapter to chapter 0.
    /// </summary>
    private void KeyDownOnRail(object sender, KeyEventArgs e)
    {
        if (!ShouldShow) return;
        // Chapter step follows the chapter CONTAINING the current page.
        var current = Math.Max(0, _sections.FindLastIndex(b => b.Page <= _current));
        var chapter = e.Key switch
        {
            Key.Left or Key.Up => Math.Max(0, current - 1),
            Key.Right or Key.Down => Math.Min(_sections.Count - 1, current + 1),
            Key.Home => 0,
            Key.End => _sections.Count - 1,
            Key.Enter => _hovered >= 0 ? _hovered : current,
            _ => -1
        };
        // Resets _lastRequested so a repeated key always requests. HoverAt then moves the preview
        // onto the chosen chapter.
        if (chapter >= 0) { _lastRequested = -1; RequestChapter(chapter); HoverAt(YForPage(_sections[chapter].Page)); e.Handled = true; }
        else if (e.Key == Key.Escape) { ClosePreview(); e.Handled = true; }
    }

    /// <summary>
    /// Filling the whole area with a transparent rectangle makes the element hit-testable
    /// everywhere.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (!ShouldShow || RailLength < 20) return;
        // The matrix maps (x, y) to (y, ActualHeight − x), so the rail drawn along y lies along x,
        // with ticks growing up from the bottom edge.
        if (Horizontal) dc.PushTransform(new MatrixTransform(0, -1, 1, 0, 0, ActualHeight));
        var muted = new Pen(MutedBrush, 1.25) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var active = new Pen(ActiveBrush, 1.875) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var accent = new Pen((Brush)FindResource("Brand"), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        double length = RailLength - 16;
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleY;
        // Allows about one tick per 8px, between 2 and 90 ticks. Example: a length of 400 gives 51
        // ticks spaced 8px apart.
        int count = Math.Clamp((int)Math.Floor(length / 8) + 1, 2, 90);
        double spacing = length / (count - 1);
        int PageToTick(int page) => Math.Clamp((int)Math.Round((YForPage(page) - 8) / spacing), 0, count - 1);
        // Snaps lines to device pixel centres so thin strokes stay sharp at any DPI.
        double Snap(double y) => (Math.Round(y * dpi - .5) + .5) / dpi;
        var visibleSectionTicks = _sections.Select(section => PageToTick(section.Page)).ToHashSet();
        // The magnification dock: the tick of the hovered chapter swells
        // with the hover strength, and its neighbours swell toward the pointer
        // with a smooth lens falloff.
        var hovered = _hovered < 0 ? -1 : PageToTick(_sections[_hovered].Page);
        double indicatorY = Snap(8 + Indicator * length);
        for (int i = 0; i < count; i++)
        {
            double y = Snap(8 + i * spacing);
            // Skips ticks within 4.1px of the accent bar so the bar is drawn alone.
            if (Math.Abs(y - indicatorY) < 4.1) continue; // the active tick is the accent indicator itself
            if (i == hovered)
            {
                // The hovered tick grows from 14 to 22px. The clamp bounds the elastic overshoot
                // of HoverStrength.
                double hoverLength = 14 + 8 * Math.Clamp(HoverStrength, 0, 1.15);
                dc.PushOpacity(.9);
                dc.DrawLine(active, new(4, y), new(4 + hoverLength, y));
                dc.Pop();
                continue;
            }
            // Gaussian lens: full strength at the pointer, and about 0.37 × strength 25px away.
            double lens = Math.Exp(-Math.Pow((y - HoverPosition) / 25, 2)) * HoverStrength;
            // Chapter ticks stay at 14px. Every fifth tick is 8px and the others are 4px, each
            // lengthened by up to 6px under the lens.
            double tickLength = visibleSectionTicks.Contains(i)
                ? 14
                : (i % 5 == 0 ? 8 : 4) + lens * 6;
            dc.PushOpacity(visibleSectionTicks.Contains(i) ? .65 : .4 + lens * .25);
            dc.DrawLine(muted, new(4, y), new(4 + tickLength, y));
            dc.Pop();
        }
        // The accent current-page bar, eased toward the scroll position.
        dc.DrawLine(accent, new(4, indicatorY), new(16, indicatorY));
        // Pops the rotation pushed for horizontal rails.
        if (Horizontal) dc.Pop();
    }
}
