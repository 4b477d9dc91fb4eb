/*
 * Implements view rotation, the document information overlay, book mode and the page layout that
 * all of them rely on. RotateView and BookView_Click change state and then call RecalculateLayout,
 * which sizes every PageView by fit mode and fills _tops with each page's top. Book mode shows
 * pages as spreads: page 0 alone, then pairs, one spread at a time. It also hides the toolbar and
 * section rail until the pointer reaches the top or bottom edge. Layout and navigation share
 * _currentPage, _tops and a fixed 96 px top offset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
namespace PDFX;

public partial class MainWindow
{
    /// <summary>
    /// Swaps width and height when the page's rotation is odd, so a quarter turn of a 612x792 page
    /// gives 792x612.
    /// </summary>
    private Size DisplayPageSize(int page)
    {
        Size size = _document!.Sizes[page];
        return _pages[page].Rotation % 2 == 0 ? size : new Size(size.Height, size.Width);
    }

    /// <summary>
    /// Captures the page and the scroll fraction within it before anything changes, so the same
    /// spot can be restored after the new layout.
    /// </summary>
    private void RotateView(int direction, bool reset = false)
    {
        if (_document is null || _busy)
        {
            return;
        }

        CancelZoomReset();
        ZoomPopup.IsOpen = false;
        int page = _currentPage;
        double fraction = CurrentFraction();
        // Double modulo keeps the value in 0..3 for negative steps: rotation 0 with direction -1
        // gives -1 % 4 = -1, then (-1 + 4) % 4 = 3.
        _viewRotation = reset ? 0 : ((_viewRotation + direction) % 4 + 4) % 4;
        // ResetRotationAfterNavigation measures distance from this page.
        _rotationOriginPage = page;
        foreach (PageView view in _pages)
        {
            view.SetRotation(_viewRotation);
        }
        foreach (ThumbnailItem thumbnail in _thumbnails)
        {
            // Cleared thumbnails are drawn again later in the new orientation.
            thumbnail.Image = null;
        }
        _overviewVersion++;
        // Passes false so the layout does not navigate by itself; the next line restores the
        // position captured before rotation.
        RecalculateLayout(false);
        Navigate(page, fraction);
    }

    /// <summary>
    /// Once the reader is at least RotationResetPageDistance pages from where rotation began,
    /// queues a reset to upright. The queued flag stops repeated calls from queueing it more than
    /// once.
    /// </summary>
    private void ResetRotationAfterNavigation()
    {
        if (_viewRotation == 0 || _rotationResetQueued || _busy || _layingOut ||
            Math.Abs(_currentPage - _rotationOriginPage) < RotationResetPageDistance)
        {
            return;
        }

        // Captured so the deferred callback can tell whether the window closed or another document
        // was opened in the meantime.
        PdfDocument document = _document!;
        _rotationResetQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _rotationResetQueued = false;
            if (!_closed && _document == document && _viewRotation != 0 &&
                Math.Abs(_currentPage - _rotationOriginPage) >= RotationResetPageDistance)
            {
                // If a timed smooth scroll is under way, finds the page whose top is nearest the
                // scroll target (target + 96 matches how tops are stored). The scroll can then
                // continue to that page's new top after the relayout.
                int page = _smoothScroll.IsTimed && _tops.Count > 0
                    ? Enumerable.Range(0, _tops.Count).MinBy(i => Math.Abs(_tops[i] - (_smoothScroll.TargetY + 96)))
                    : -1;
                RotateView(0, true);
                if (page >= 0)
                {
                    _smoothScroll.To(Math.Max(0, _tops[page] - 96), 0.28);
                }
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Shift reverses the turn direction.
    /// </summary>
    private void Rotate_Click(object sender, RoutedEventArgs e)
        => RotateView((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
    private void RotateLeft_Click(object sender, RoutedEventArgs e) => RotateView(-1);
    private void ResetRotation_Click(object sender, RoutedEventArgs e) => RotateView(0, true);

    /// <summary>
    /// Toggles the overlay: a second click closes it.
    /// </summary>
    private void Information_Click(object sender, RoutedEventArgs e)
    {
        if (_document is null || _busy)
        {
            return;
        }

        if (InformationOverlay.Visibility == Visibility.Visible)
        {
            CloseInformation();
            return;
        }

        ZoomPopup.IsOpen = false;
        InformationContent.Content = new DocumentInfoWindow(this, _document, _currentPage, _pages[_currentPage].Rotation)
            .Embed(CloseInformation);
        InformationOverlay.Visibility = Visibility.Visible;
        UpdateInformationLayout();
    }

    private void InformationOverlay_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateInformationLayout();

    /// <summary>
    /// Only a Viewbox is sized. It is capped at 860 wide with 32 px free on each side, so a
    /// 1000x700 overlay gives 860x636 and a 500-wide one gives 436.
    /// </summary>
    private void UpdateInformationLayout()
    {
        if (InformationContent.Content is not Viewbox panel || InformationOverlay.ActualWidth <= 0 || InformationOverlay.ActualHeight <= 0)
        {
            return;
        }

        panel.MaxWidth = Math.Min(860, Math.Max(1, InformationOverlay.ActualWidth - 64));
        panel.MaxHeight = Math.Max(1, InformationOverlay.ActualHeight - 64);
    }

    private void CloseInformation()
    {
        InformationOverlay.Visibility = Visibility.Collapsed;
        InformationContent.Content = null;
    }

    /// <summary>
    /// Only presses outside the content's bounds close the overlay; presses inside reach the
    /// content.
    /// </summary>
    private void InformationOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Point point = e.GetPosition(InformationContent);
        if (point.X < 0 || point.Y < 0 || point.X > InformationContent.ActualWidth || point.Y > InformationContent.ActualHeight)
        {
            CloseInformation();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Spreads need book mode and a scroll area at least 980 px wide; narrower windows show single
    /// pages even in book mode.
    /// </summary>
    private bool BookPagesPaired => _bookMode && DocumentScroll.ActualWidth >= 980;
    /// <summary>
    /// Subtracts 76 px of margins and, when paired, a 16 px gap, then halves: 1200 px paired gives
    /// (1200 - 76 - 16) / 2 = 554.
    /// </summary>
    private double AvailablePageWidth() => Math.Max(48, (DocumentScroll.ActualWidth - 76 - (BookPagesPaired ? 16 : 0)) / (BookPagesPaired ? 2 : 1));
    /// <summary>
    /// Page 0 stands alone and later pages pair as (1,2), (3,4) and so on: page 4 gives 1 + (3 / 2)
    /// * 2 = 3.
    /// </summary>
    private int BookSpreadStart(int page) => page <= 0 ? 0 : 1 + ((page - 1) / 2) * 2;

    /// <summary>
    /// Paired steps move by whole spreads: backward from start 3 gives 1, from 1 gives 0, from 0
    /// stays 0; forward from 0 gives 1, from 3 gives 5.
    /// </summary>
    private int AdjacentPage(int direction)
    {
        if (!BookPagesPaired)
        {
            return _currentPage + direction;
        }

        int start = BookSpreadStart(_currentPage);
        return direction <= 0 ? (start > 1 ? start - 2 : 0) : (start == 0 ? 1 : start + 2);
    }

    private void BookView_Click(object sender, RoutedEventArgs e)
    {
        if (_document is null || _busy)
        {
            return;
        }
        _bookMode = !_bookMode;
        if (_bookMode)
        {
            // UpdateLayout after going fullscreen makes the width below reflect the fullscreen
            // size. The custom fit mode keeps this scale: 80% of one page width, e.g. 554 / 612 *
            // 0.8 ≈ 0.72.
            SetFullscreen(true);
            UpdateLayout();
            _fitMode = "custom";
            _scale = AvailablePageWidth() / DisplayPageSize(_currentPage).Width * 0.8;
        }
        SetBookRailVisible(false);
        UpdateBookRail();
        ZoomPopup.IsOpen = false;
        _autoScroll.Stop();
        CloseOverview();
        RecalculateLayout();
        _pointerAtTop = false;
        // Book mode starts with the toolbar hidden without animation; leaving it shows the
        // toolbar.
        SetToolbarVisible(!_bookMode, false);
    }

    private void ToggleToolbar_Click(object sender, RoutedEventArgs e)
    {
        if (_document is not null)
        {
            SetToolbarVisible(_toolbarHidden);
        }
    }

    /// <summary>
    /// Shows the toolbar only when the pointer enters the top 24 px. A pointer resting there does
    /// not bring it back after it hides again.
    /// </summary>
    private void TrackBookToolbar(Point point)
    {
        if (!_bookMode || _document is null || _busy)
        {
            return;
        }

        bool atTop = point.Y <= 24;
        if (atTop && !_pointerAtTop && _toolbarHidden)
        {
            SetToolbarVisible(true);
        }
        _pointerAtTop = atTop;
    }

    /// <summary>
    /// Each call takes a new generation number, so a superseded animation's Completed handler does
    /// nothing.
    /// </summary>
    private void SetToolbarVisible(bool visible, bool animate = true)
    {
        _toolbarHideTimer.Stop();
        _toolbarHidden = !visible;
        int generation = ++_toolbarAnimation;
        ZoomPopup.IsOpen = false;
        if (!visible)
        {
            CloseSearch_Click(this, new RoutedEventArgs());
        }
        if (visible)
        {
            GlassShell.Visibility = Visibility.Visible;
        }
        if (GlassShell.RenderTransform is not TranslateTransform transform)
        {
            GlassShell.RenderTransform = transform = new TranslateTransform();
        }

        // Showing slides from fully off screen (-height - 24, e.g. -80 for a 56 px bar) to 0.
        // Hiding slides from the current Y, so an interrupted slide continues smoothly.
        double shown = visible ? -GlassShell.ActualHeight - 24 : transform.Y;
        double hidden = visible ? 0 : -GlassShell.ActualHeight - 24;
        if (animate && SystemParameters.ClientAreaAnimation)
        {
            DoubleAnimation animation = new(shown, hidden, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            animation.Completed += (_, _) =>
            {
                if (generation != _toolbarAnimation)
                {
                    return;
                }
                if (!visible)
                {
                    // Hidden rather than Collapsed keeps the shell's layout size, which the next
                    // slide uses through ActualHeight.
                    GlassShell.Visibility = Visibility.Hidden;
                }
                else
                {
                    GlassBackdrop.RequestRefresh();
                }
            };
            transform.BeginAnimation(TranslateTransform.YProperty, animation);
        }
        else
        {
            // Clearing the animation first lets the local Y value take effect.
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            transform.Y = hidden;
            GlassShell.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            if (visible)
            {
                GlassBackdrop.RequestRefresh();
            }
        }
        // In book mode a shown toolbar hides again when the timer fires.
        if (visible && _bookMode)
        {
            _toolbarHideTimer.Start();
        }
    }

    private void TrackBookRail(Point point)
    {
        if (!_bookMode || PagesOverview.Visibility == Visibility.Visible || !SectionRail.ShouldShow)
        {
            return;
        }

        // The bottom 76 px of the scene reveal the rail; anywhere else starts the hide countdown.
        if (point.Y >= ReadingScene.ActualHeight - 76)
        {
            _bookRailHideTimer.Stop();
            if (!_bookRailVisible)
            {
                SetBookRailVisible(true);
            }
        }
        else
        {
            ScheduleBookRailHide();
        }
    }

    /// <summary>
    /// A running timer is not restarted, so moving the pointer does not keep postponing the hide.
    /// </summary>
    private void ScheduleBookRailHide()
    {
        if (_bookMode && _bookRailVisible && !_bookRailHideTimer.IsEnabled)
        {
            _bookRailHideTimer.Start();
        }
    }

    private void SetBookRailVisible(bool visible)
    {
        _bookRailHideTimer.Stop();
        if (_bookRailVisible == visible)
        {
            UpdateBookRail();
            return;
        }

        // Opacities are read before UpdateBookRail overwrites them, so a fade starts from wherever
        // an interrupted one stopped.
        double railOpacity = SectionRail.Opacity;
        double fadeOpacity = BookRailFade.Opacity;
        _bookRailVisible = visible;
        if (!visible)
        {
            SectionRail.ClosePreview();
        }
        UpdateBookRail();
        double target = visible ? 1 : 0;

        foreach (FrameworkElement element in new FrameworkElement[] { SectionRail, BookRailFade })
        {
            double from = element == SectionRail ? railOpacity : fadeOpacity;
            // The final value is set locally first. Without animation it applies at once; with
            // animation it is what remains when the fade ends.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = target;
            if (_bookMode && SystemParameters.ClientAreaAnimation)
            {
                element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(400))
                {
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
            }
        }
    }

    /// <summary>
    /// In book mode the rail is a horizontal bar at the bottom, as wide as the view less 100 and
    /// clamped to 180..520: 1400 px gives 520, 250 px gives 180. Otherwise it is a 28 px vertical
    /// strip at the left.
    /// </summary>
    private void UpdateBookRail()
    {
        SectionRail.Horizontal = _bookMode;
        SectionRail.Width = _bookMode ? Math.Clamp(DocumentScroll.ActualWidth - 100, 180, 520) : 28;
        SectionRail.Height = _bookMode ? 28 : Math.Clamp(DocumentScroll.ActualHeight - 180, 180, 520);
        SectionRail.HorizontalAlignment = _bookMode ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        SectionRail.VerticalAlignment = _bookMode ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        SectionRail.Margin = _bookMode ? new Thickness(0, 0, 0, 12) : new Thickness(4, 0, 0, 0);
        BookRailFade.Visibility = _bookMode ? Visibility.Visible : Visibility.Collapsed;
        if (!_bookMode)
        {
            SectionRail.BeginAnimation(UIElement.OpacityProperty, null);
            BookRailFade.BeginAnimation(UIElement.OpacityProperty, null);
        }
        SectionRail.Opacity = _bookMode && !_bookRailVisible ? 0 : 1;
        BookRailFade.Opacity = _bookRailVisible ? 1 : 0;
        // A hidden book-mode rail must not catch clicks meant for the page.
        SectionRail.IsHitTestVisible = !_bookMode || _bookRailVisible;
        SectionRail.InvalidateVisual();
    }

    /// <summary>
    /// Rebuilds PageStack from rows: a paired 6-page document gives [0], [1,2], [3,4], [5], each
    /// wrapped in a BookSpread; unpaired gives one row per page.
    /// </summary>
    private void RebuildPageRows(bool paired)
    {
        foreach (PageView view in _pages)
        {
            // Each PageView is detached from its old Border first, because a WPF element can have
            // only one parent.
            if (view.Parent is Border old)
            {
                old.Child = null;
            }
        }

        PageStack.Children.Clear();
        for (int index = 0; index < _pages.Count;)
        {
            int start = index;
            StackPanel row = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            int count = paired && index > 0 ? Math.Min(2, _pages.Count - index) : 1;
            for (int col = 0; col < count; col++, index++)
            {
                row.Children.Add(new Border
                {
                    Child = _pages[index],
                    VerticalAlignment = paired ? VerticalAlignment.Stretch : VerticalAlignment.Top,
                    Background = paired ? Brushes.White : null,
                    Margin = new Thickness(0)
                });
            }

            if (paired)
            {
                BookSpread spread = new(row, _pages.Skip(start).Take(count).ToArray(), _document!, start,
                    destination => Navigate(destination, 0))
                {
                    Margin = new Thickness(0, 0, 0, 20)
                };
                PageStack.Children.Add(spread);
            }
            else
            {
                row.Margin = new Thickness(0, 0, 0, 20);
                PageStack.Children.Add(row);
            }
        }
        // Recorded so RecalculateLayout rebuilds rows only when pairing changes.
        _pageRowsPaired = paired;
    }

    /// <summary>
    /// Shows only the spread holding the current page and centres it vertically. In single-page
    /// mode there are no spreads, so the loop does nothing.
    /// </summary>
    private void ShowCurrentBookSpread()
    {
        foreach (BookSpread spread in PageStack.Children.OfType<BookSpread>())
        {
            spread.Visibility = spread.ContainsPage(_currentPage) ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_pageRowsPaired)
        {
            int start = BookSpreadStart(_currentPage);
            double tallest = _pages.Skip(start).Take(start == 0 ? 1 : 2).Max(p => p.Height);
            // With a 900 px view and a 700 px tallest page, pad is 100: top margin 100, bottom 80,
            // since the spread adds its own 20 px below.
            double pad = Math.Max(24, (DocumentScroll.ActualHeight - tallest) / 2);
            PageStack.Margin = new Thickness(32, pad, 32, Math.Max(24, pad - 20));
        }
        else
        {
            // The 96 px top margin matches the first top in _tops and the +96 used when converting
            // scroll offsets.
            PageStack.Margin = new Thickness(32, 96, 32, 32);
        }
    }

    /// <summary>
    /// The _layingOut flag blocks re-entry from the Navigate and UpdateLayout calls below.
    /// </summary>
    private void RecalculateLayout(bool preserve = true)
    {
        if (_layingOut || _document is null || DocumentScroll.ViewportWidth <= 0 || _pages.Count == 0)
        {
            return;
        }

        _layingOut = true;
        FitWidthButton.Tag = _fitMode == "width" ? "Active" : null;
        FitPageButton.Tag = _fitMode == "page" ? "Active" : null;
        int page = _currentPage;
        double fraction = CurrentFraction();
        double width = AvailablePageWidth();
        double height = Math.Max(48, DocumentScroll.ActualHeight - 132);
        // The global scale is fitted to the current page, clamped into range, and never drops
        // below 0.08.
        Size bounds = DisplayPageSize(Math.Clamp(page, 0, _document.PageCount - 1));
        if (_fitMode == "width")
        {
            _scale = Math.Max(0.08, width / bounds.Width);
        }
        else if (_fitMode == "page")
        {
            _scale = Math.Max(0.08, Math.Min(width / bounds.Width, height / bounds.Height));
        }

        bool paired = BookPagesPaired;
        BookViewButton.Tag = _bookMode ? "Active" : null;
        if (paired != _pageRowsPaired)
        {
            RebuildPageRows(paired);
        }
        foreach (BookSpread spread in PageStack.Children.OfType<BookSpread>())
        {
            // Row sizes are about to change, so any page turn in progress is cancelled.
            spread.CancelTurn();
        }
        _smoothScroll?.Stop();
        _layoutVersion++;
        double y = 96;
        _tops.Clear();
        for (int index = 0; index < _pages.Count;)
        {
            int count = paired && index > 0 ? Math.Min(2, _pages.Count - index) : 1;
            Size[] sizes = Enumerable.Range(index, count).Select(DisplayPageSize).ToArray();
            double totalWidth = sizes.Sum(size => size.Width);
            double naturalHeight = sizes.Max(size => size.Height);
            double rowWidth = count == 2 ? width * 2 : width;
            // Each row is fitted separately: two 612-wide pages with width 554 get rowWidth 1108,
            // so the scale is 1108 / 1224 ≈ 0.905. Page fit also limits by height; custom uses
            // _scale.
            double rowScale = _fitMode == "width" ? rowWidth / totalWidth
                : _fitMode == "page" ? Math.Min(rowWidth / totalWidth, height / naturalHeight) : _scale;
            for (int col = 0; col < count; col++, index++)
            {
                _tops.Add(y);
                _pages[index].VerticalAlignment = VerticalAlignment.Top;
                _pages[index].Width = sizes[col].Width * rowScale;
                _pages[index].Height = sizes[col].Height * rowScale;
                // Images are dropped so ScheduleRender draws them again at the new size.
                _pages[index].SetImage(null);
            }

            // In paired mode y never advances, so every page's top is 96; only one spread is
            // visible at a time.
            if (!paired)
            {
                y += naturalHeight * rowScale + 20;
            }
        }

        ShowCurrentBookSpread();
        UpdateZoomLabel();
        // Updates layout so scroll extents match the new sizes before Navigate scrolls.
        UpdateLayout();
        if (preserve)
        {
            Navigate(page, fraction);
        }

        _layingOut = false;
        ScheduleRender();
    }

    /// <summary>
    /// Gives how far the viewport top (offset + 96) lies through the current page, from 0 to 1.
    /// With top 1000, height 800 and offset 1304: (1304 + 96 - 1000) / 800 = 0.5.
    /// </summary>
    private double CurrentFraction()
    {
        if (_document is null || _tops.Count == 0)
        {
            return 0;
        }
        int page = Math.Clamp(_currentPage, 0, _tops.Count - 1);
        return Math.Clamp((DocumentScroll.VerticalOffset + 96 - _tops[page]) / Math.Max(1, _pages[page].Height), 0, 1);
    }
}
