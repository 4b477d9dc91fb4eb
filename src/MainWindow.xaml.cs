/*
 * Handles page navigation, zoom, scrolling, search and toolbar placement for the reader window, as
 * parts of one partial class that share its fields. Navigation and scroll events keep
 * _currentPage, the page box, the section rail and the thumbnail selection in step. Zoom paths set
 * _fitMode and _scale and then call RecalculateLayout, and the zoom slider expresses scale as a
 * percentage of the available page width. Search runs on a worker task and then steps through
 * matches, highlighting one page at a time. Most visible updates end in ScheduleRender, which
 * batches rendering behind a timer.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PDFX;

public partial class MainWindow
{
    /// <summary>
    /// Scrolls so that the point `fraction` of the way down the target page sits 96 units below the
    /// viewport top. For example, a page with top 2000, height 1000 and fraction .5 gives offset
    /// 2000 + 500 - 96 = 2404. Out-of-range pages are clamped rather than rejected.
    /// </summary>
    private void Navigate(int page, double fraction = 0)
    {
        _autoScroll.Stop();
        if (_document == null || _tops.Count == 0) return;
        // A page turn still in progress is cancelled before the current page changes.
        foreach (var spread in PageStack.Children.OfType<BookSpread>()) spread.CancelTurn();
        _currentPage = Math.Clamp(page, 0, _pages.Count - 1);
        // In paired layout the spread for the new page is shown first, and UpdateLayout forces
        // layout so the offset below is taken from the new spread.
        if (_pageRowsPaired) { ShowCurrentBookSpread(); UpdateLayout(); }
        // The smooth scroller is stopped so it cannot overwrite the direct offset set next.
        _smoothScroll.Stop();
        DocumentScroll.ScrollToVerticalOffset(Math.Max(0, _tops[_currentPage] + Math.Clamp(fraction, 0, 1) * _pages[_currentPage].Height - 96));
        PageBox.Text = (_currentPage + 1).ToString();
        SectionRail.SetPage(_currentPage);
        // _syncingThumbnail is true only while the thumbnail list is moved to match, which marks
        // these selection changes as coming from navigation.
        _syncingThumbnail = true;
        ThumbnailList.SelectedIndex = _currentPage;
        ThumbnailList.ScrollIntoView(_thumbnails[_currentPage]);
        _syncingThumbnail = false;
        ScheduleRender();
    }
    private void Previous_Click(object sender, RoutedEventArgs e) => Navigate(AdjacentPage(-1));
    private void Next_Click(object sender, RoutedEventArgs e) => Navigate(AdjacentPage(1));
    private void PageBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var box = (TextBox)sender;
        // The width grows by 8 per digit, caps at 6 digits and never drops below 36. For example,
        // 1 or 2 digits give 36, 3 digits give 44, and 6 or more give 68.
        var digits = box.Text.Count(char.IsDigit);
        box.Width = Math.Max(36, Math.Min(6, digits) * 8 + 20);
        var inset = digits >= 3 ? 3 : 0; box.Padding = new(inset, 0, inset, 0);
    }
    private void PageBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { CommitPage(); Keyboard.ClearFocus(); e.Handled = true; } }
    private void PageBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e) => CommitPage();
    private void CommitPage()
    {
        // Only a number from 1 to the page count navigates. Text such as letters, 0 or a number
        // past the end is replaced with the current page.
        if (int.TryParse(PageBox.Text, out var page) && _document != null && page >= 1 && page <= _document.PageCount) Navigate(page - 1);
        else PageBox.Text = (_currentPage + 1).ToString();
        SectionRail.SetPage(_currentPage);
    }
    private void UpdateZoomLabel()
    {
        if (_document == null || _pages.Count == 0) { ZoomLabel.Text = "100%"; return; }
        // The percentage is the current page's displayed width over the available width, so 900
        // over 1200 shows 75%.
        var available = AvailablePageWidth(); ZoomLabel.Text = $"{_pages[Math.Clamp(_currentPage, 0, _pages.Count - 1)].Width / available * 100:0}%";
        SyncZoomSlider();
    }
    private void SyncZoomSlider()
    {
        // _syncingZoomSlider tells ZoomSlider_ValueChanged to ignore the slider writes made here,
        // and the finally block always lowers it.
        if (_document == null || _pages.Count == 0) return; _syncingZoomSlider = true;
        try
        {
            var available = AvailablePageWidth();
            var currentNaturalWidth = DisplayPageSize(Math.Clamp(_currentPage, 0, _document.PageCount - 1)).Width;
            var actual = _pages[_currentPage].Width / available * 100;
            // The slider range mirrors the 1/3 to 16/3 scale clamp used by Zoom, in 5% steps. With
            // a natural width of 600 and an available width of 1200, the maximum is floor(266.67 /
            // 5) * 5 = 265 and the minimum is ceil(16.67 / 5) * 5 = 20. The maximum is at least
            // 100, and the minimum is kept between 5 and 50.
            ZoomSlider.Maximum = Math.Max(100, Math.Floor(16.0 / 3 * currentNaturalWidth / available * 100 / 5) * 5);
            ZoomSlider.Minimum = Math.Min(50, Math.Max(5, Math.Ceiling(1.0 / 3 * currentNaturalWidth / available * 100 / 5) * 5));
            // While a reset animates, the range is widened to include its target so the animated
            // value is not clamped.
            if (_resettingZoom)
            {
                ZoomSlider.Minimum = Math.Min(ZoomSlider.Minimum, _zoomResetTarget);
                ZoomSlider.Maximum = Math.Max(ZoomSlider.Maximum, _zoomResetTarget);
            }
            // The value snaps to the nearest 5%, but it is left alone during a reset so the
            // running animation keeps control.
            if (!_resettingZoom) ZoomSlider.Value = Math.Clamp(Math.Round(actual / 5, MidpointRounding.AwayFromZero) * 5, ZoomSlider.Minimum, ZoomSlider.Maximum);
            ZoomSliderLabel.Text = $"{actual:0}%"; UpdateZoomSliderFill();
        }
        finally { _syncingZoomSlider = false; }
    }
    /// <summary>
    /// The fill covers 77 units, plus the filled share of the track (slider width minus 18), plus
    /// 10. With a slider width of 218 at the midpoint, that is 77 + 100 + 10 = 187.
    /// </summary>
    private void UpdateZoomSliderFill()
    {
        if (ZoomSliderFill == null || ZoomSlider == null) return;
        var range = ZoomSlider.Maximum - ZoomSlider.Minimum;
        // A zero-width range yields an empty fill instead of dividing by zero.
        var ratio = range > 0 ? (ZoomSlider.Value - ZoomSlider.Minimum) / range : 0;
        ZoomSliderFill.Width = 77 + Math.Max(0, ZoomSlider.ActualWidth - 18) * Math.Clamp(ratio, 0, 1) + 10;
    }
    private void ZoomSlider_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateZoomSliderFill();
    private void ZoomPopup_Opened(object sender, EventArgs e)
    {
        ZoomSlider.UpdateLayout(); UpdateZoomSliderFill();
        ZoomSliderSurface.Clip = new RectangleGeometry(new Rect(0, 0, 336, 42), 12, 12);
        ZoomBackdrop.RequestRefresh();
        RestartZoomIdleTimer();
    }
    private void ZoomButton_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null || _busy) return; SyncZoomSlider();
        // 168 is half the 336-unit surface clipped in ZoomPopup_Opened, so the popup centres on
        // the button.
        ZoomPopup.HorizontalOffset = ZoomButton.TranslatePoint(new Point(ZoomButton.ActualWidth / 2, 0), GlassShell).X - 168;
        ZoomPopup.IsOpen = !ZoomPopup.IsOpen;
        if (ZoomPopup.IsOpen) ZoomSlider.Focus();
    }
    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only changes made while the popup is open apply zoom, and only when a document is loaded
        // and not busy.
        if (_syncingZoomSlider || _document == null || _busy || !ZoomPopup.IsOpen) return;
        RestartZoomIdleTimer();
        // Animated reset owns its exact target; ordinary manual values snap to 5%.
        var percent = _resettingZoom ? e.NewValue
            : Math.Round(e.NewValue / 5, MidpointRounding.AwayFromZero) * 5;
        var currentNaturalWidth = DisplayPageSize(Math.Clamp(_currentPage, 0, _document.PageCount - 1)).Width;
        var available = AvailablePageWidth();
        // The scale makes the page width equal to percent of the available width. With an
        // available width of 1200, a natural width of 600 and 150%, the scale is 1200 / 600 * 1.5
        // = 3.
        _fitMode = "custom"; _scale = available / currentNaturalWidth * percent / 100;
        RecalculateLayout(true);
    }
    /// <summary>
    /// The idle timer runs only while the popup is open, and each call pushes its timeout back.
    /// </summary>
    private void RestartZoomIdleTimer() { _zoomIdleTimer.Stop(); if (ZoomPopup.IsOpen) _zoomIdleTimer.Start(); }
    private void ZoomSlider_Interaction(object sender, RoutedEventArgs e) => RestartZoomIdleTimer();
    private void ZoomHandle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        CancelZoomReset();
        // The press state is reset on every press, and MouseUp and ZoomHoldToFitPage read it.
        _zoomHandleMoved = false; _zoomHandleHeld = false; _zoomHandleDoubleClick = e.ClickCount == 2;
        _zoomHandleThumb = sender as System.Windows.Controls.Primitives.Thumb;
        _zoomHandlePressPoint = e.GetPosition(ZoomSliderSurface);
        // A double-click resets to 100% at once, while a single press starts the hold timer.
        if (e.ClickCount == 2) { e.Handled = true; ZoomSlider.Focus(); ResetZoomTo100(); }
        else _zoomHoldTimer.Start();
    }
    private void ZoomHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var drag = e.GetPosition(ZoomSliderSurface) - _zoomHandlePressPoint;
        // Once the pointer moves past the system drag threshold, the press counts as a drag and
        // the hold timer stops.
        if (Math.Abs(drag.X) >= SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(drag.Y) >= SystemParameters.MinimumVerticalDragDistance) { _zoomHandleMoved = true; _zoomHoldTimer.Stop(); }
    }
    private void ZoomHandle_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _zoomHoldTimer.Stop();
        var drag = e.GetPosition(ZoomSliderSurface) - _zoomHandlePressPoint;
        // Only a plain click restarts the click timer: one with no hold, no double-click and no
        // movement. If a second press arrives as a double-click, it stops this timer in
        // CancelZoomReset before the timer fires.
        if (!_zoomHandleHeld && !_zoomHandleDoubleClick && !_zoomHandleMoved &&
            Math.Abs(drag.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(drag.Y) < SystemParameters.MinimumVerticalDragDistance)
        { _zoomClickTimer.Stop(); _zoomClickTimer.Start(); RestartZoomIdleTimer(); }
    }
    private void ZoomHandle_LostMouseCapture(object sender, MouseEventArgs e) => _zoomHoldTimer.Stop();
    /// <summary>
    /// The fit-page zoom takes the smaller of the width and height ratios, at least .08, and
    /// converts it to a percentage of the available width. Take a 600×800 page, an available width
    /// of 1200 and a viewport height of 800. The ratios are min(2, 668 / 800 = .835), which gives
    /// .835 * 600 / 1200 * 100 ≈ 41.75%.
    /// </summary>
    private void ZoomHoldToFitPage()
    {
        if (_document == null || _busy || !ZoomPopup.IsOpen || _zoomHandleMoved) return;
        // Marking the press as held stops MouseUp from treating the release as a click.
        _zoomHandleHeld = true;
        // The thumb's drag is cancelled so the slider does not also move with the pointer.
        _zoomHandleThumb?.CancelDrag();
        var size = DisplayPageSize(_currentPage);
        var available = AvailablePageWidth();
        var availableHeight = Math.Max(48, DocumentScroll.ActualHeight - 132);
        var fit = Math.Max(0.08, Math.Min(available / size.Width, availableHeight / size.Height)) * size.Width / available * 100;
        ZoomSlider.Focus(); RestartZoomIdleTimer(); ResetZoomTo(fit, fitPage: true);
    }
    /// <summary>
    /// Stops the pending click and hold timers. If a reset animation is running, it also freezes
    /// the slider at its animated value.
    /// </summary>
    private void CancelZoomReset()
    {
        _zoomClickTimer.Stop(); _zoomHoldTimer.Stop();
        if (!_resettingZoom) return;
        _syncingZoomSlider = true;
        var current = ZoomSlider.Value;
        // Removing the animation would drop the slider back to its base value. Reading the value
        // first and writing it back keeps the position, and the flag stops that write from
        // applying zoom.
        ZoomSlider.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
        ZoomSlider.Value = current;
        _syncingZoomSlider = false;
        _resettingZoom = false;
    }
    private void ZoomPopup_Closed(object sender, EventArgs e) { _zoomIdleTimer.Stop(); CancelZoomReset(); }
    private void ResetZoomTo100() => ResetZoomTo(100);
    /// <summary>
    /// With client-area animations off, or the slider already within .01 of the target, the reset
    /// finishes at once. Otherwise the slider animates for 240 ms with an ease-out, and each frame
    /// passes through ZoomSlider_ValueChanged at its exact, unsnapped value.
    /// </summary>
    private void ResetZoomTo(double target, bool fitPage = false)
    {
        // Any running reset is cancelled first, so a new target replaces it.
        if (_document == null || _busy) return; CancelZoomReset();
        if (!SystemParameters.ClientAreaAnimation || Math.Abs(ZoomSlider.Value - target) < .01) { FinishReset(target, fitPage); return; }
        _zoomResetTarget = target;
        ZoomSlider.Minimum = Math.Min(ZoomSlider.Minimum, target);
        ZoomSlider.Maximum = Math.Max(ZoomSlider.Maximum, target);
        _resettingZoom = true;
        var animation = new DoubleAnimation(ZoomSlider.Value, target, TimeSpan.FromMilliseconds(240)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        animation.Completed += (_, _) => FinishReset(target, fitPage);
        ZoomSlider.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, animation);
    }
    private void ZoomPopup_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { ZoomPopup.IsOpen = false; ZoomButton.Focus(); e.Handled = true; } }
    /// <summary>
    /// Multiplies the scale and clamps it to the range 1/3 to 16/3. For example, 5 * 1.2 = 6 is
    /// clamped to about 5.33.
    /// </summary>
    private void Zoom(double factor) { _fitMode = "custom"; _scale = Math.Clamp(_scale * factor, 1.0 / 3, 16.0 / 3); RecalculateLayout(true); }
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Zoom(1.2);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Zoom(1 / 1.2);
    private void FitWidth_Click(object sender, RoutedEventArgs e) { _fitMode = "width"; RecalculateLayout(true); }
    private void FitPage_Click(object sender, RoutedEventArgs e) { _fitMode = "page"; RecalculateLayout(true); }
    /// <summary>
    /// Running in the preview phase, a click while autoscroll is active only ends autoscroll and
    /// never reaches the control under the pointer.
    /// </summary>
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Standard autoscroll UI also closes when the user clicks something else.
        if (!_autoScroll.IsActive) return;
        _autoScroll.Stop();
        e.Handled = true;
    }
    private void Document_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle || _document == null || _busy || DocumentScroll.Visibility != Visibility.Visible) return;
        _smoothScroll.Stop();
        // The press is consumed only when autoscroll actually starts.
        if (_autoScroll.Start(e.GetPosition(ReadingScene))) e.Handled = true;
    }
    private void Document_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        _autoScroll.Stop();
        // Ctrl with the wheel turned down opens the overview instead of zooming out, and turned up
        // zooms in by 10%.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (e.Delta < 0) ShowOverview(); else Zoom(1.1);
        }
        else _smoothScroll.Wheel(e.Delta, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        e.Handled = true;
    }
    /// <summary>
    /// The toolbar scale is 1 at a viewport width of 1180 or more and falls linearly to a floor of
    /// .85 at 880, so a width of 980 gives .9. It shrinks further if its content would not fit the
    /// preferred width, which is at most 888.
    /// </summary>
    private void AlignToolbarToViewport()
    {
        if (DocumentScroll.Visibility != Visibility.Visible) return;
        if (DocumentScroll.Template.FindName("PART_ScrollContentPresenter", DocumentScroll) is not ScrollContentPresenter presenter || presenter.ActualWidth <= 0 || ReadingScene.ActualWidth <= 0) return;
        var preferred = Math.Min(888, Math.Max(1, presenter.ActualWidth - 24));
        var contentWidth = ToolbarContent.ActualWidth;
        var preferredScale = Math.Clamp(1 + (presenter.ActualWidth - 1180) / 2000, .85, 1);
        if (contentWidth > 0) preferredScale = Math.Min(preferredScale, Math.Max(.1, (preferred - ToolbarContent.Margin.Left - ToolbarContent.Margin.Right) / contentWidth));
        // The small tolerance keeps repeated layout passes from rewriting identical values.
        if (Math.Abs(ToolbarScale.ScaleX - preferredScale) > .0001)
        {
            ToolbarScale.ScaleX = ToolbarScale.ScaleY = preferredScale;
            // The shell is 64 units tall before scaling, and the search bar sits 8 units below it.
            GlassShell.Height = 64 * preferredScale;
            SearchBar.Margin = new(12, 22 + GlassShell.Height + 8, 12, 0);
        }
        var offset = presenter.TranslatePoint(new(), ReadingScene);
        // The margins line the toolbar up with the scroll presenter inside ReadingScene, and the
        // right margin is the space left of the scene beyond the presenter.
        var margin = new Thickness(12 + offset.X, 22, 12 + Math.Max(0, ReadingScene.ActualWidth - offset.X - presenter.ActualWidth), 0);
        if (Math.Abs(GlassShell.Margin.Top - margin.Top) > .1 || Math.Abs(GlassShell.Margin.Left - margin.Left) > .1 || Math.Abs(GlassShell.Margin.Right - margin.Right) > .1) GlassShell.Margin = margin;
        // An open zoom popup is re-centred on its button whenever the toolbar moves.
        if (ZoomPopup.IsOpen)
        {
            var zoomCenter = ZoomButton.TranslatePoint(new(ZoomButton.ActualWidth / 2, 0), GlassShell).X;
            var desiredZoomOffset = zoomCenter - 168;
            if (Math.Abs(ZoomPopup.HorizontalOffset - desiredZoomOffset) > .1) ZoomPopup.HorizontalOffset = desiredZoomOffset;
        }
    }
    private void Document_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateBookRail();
        // Fit modes re-fit on any resize. A custom zoom keeps its scale unless the page pairing
        // changes.
        if (_fitMode != "custom" || BookPagesPaired != _pageRowsPaired) RecalculateLayout(true); else ScheduleRender();
    }
    private void Creator_Click(object sender, RoutedEventArgs e)
    {
        // The page opens through the shell in the default browser, and either listed failure shows
        // a message instead.
        try { Process.Start(new ProcessStartInfo("https://www.linkedin.com/in/app-creator-example/") { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { MessageBox.Show(this, "Unable to open LinkedIn in your browser.", "PDFX", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    private void GoToTop_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null || _busy) return;
        _autoScroll.Stop(); _smoothScroll.To(0, .28, false); ScheduleRender();
    }
    private void UpdateGoToTop()
    {
        // The button appears once the view has scrolled past a quarter of the scrollable height.
        GoToTopButton.Visibility = _document != null && DocumentScroll.Visibility == Visibility.Visible && DocumentScroll.ScrollableHeight > 0 && DocumentScroll.VerticalOffset > DocumentScroll.ScrollableHeight * .25
            ? Visibility.Visible : Visibility.Collapsed;
    }
    private void Document_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_document == null || _tops.Count == 0) return;
        if (e.ViewportWidthChange != 0 && _fitMode != "custom") RecalculateLayout(true);
        UpdateGoToTop();
        // The 96-unit lead matches Navigate, so a page reached by Navigate is read back as current
        // here.
        var offset = DocumentScroll.VerticalOffset + 96;
        GlassBackdrop.RequestRefresh(); SearchBackdrop.RequestRefresh();
        var exact = _tops.BinarySearch(offset);
        // _tops is searched in ascending order. When no top matches exactly, ~exact - 1 is the
        // last page starting above the offset. For example, with tops [0, 1000, 2000] and offset
        // 1500, the search returns ~2, which gives page 1.
        var page = Math.Clamp(exact >= 0 ? exact : ~exact - 1, 0, _pages.Count - 1);
        // Pages in a paired row share a top, so the search steps back to the row's first page. The
        // current page is kept if it is in the same row, so the right-hand page of a spread stays
        // selected.
        if (_pageRowsPaired) { while (page > 0 && _tops[page - 1] == _tops[page]) page--; if (_currentPage < _tops.Count && _tops[_currentPage] == _tops[page]) page = _currentPage; }
        // The end of a short final row must not be mistaken for the previous row.
        if (!_pageRowsPaired && DocumentScroll.VerticalOffset >= DocumentScroll.ScrollableHeight - 1 &&
            page < _currentPage && _tops[_currentPage] < DocumentScroll.VerticalOffset + DocumentScroll.ViewportHeight) page = _currentPage;
        _currentPage = page;
        // The page box is not overwritten while the user is typing in it.
        if (!PageBox.IsKeyboardFocused) PageBox.Text = (_currentPage + 1).ToString();
        SectionRail.SetPage(_currentPage);
        UpdateZoomLabel(); ResetRotationAfterNavigation(); _syncingThumbnail = true;
        ThumbnailList.SelectedIndex = _currentPage; _syncingThumbnail = false;
        ScheduleRender(); if (ZoomPopup.IsOpen) ZoomBackdrop.RequestRefresh();
        // Restarting the save timer on each scroll delays saving until scrolling pauses.
        _saveTimer.Stop(); _saveTimer.Start();
    }
    private void Thumbnails_ScrollChanged(object sender, ScrollChangedEventArgs e) { if (e.VerticalChange != 0 || e.ViewportHeightChange != 0) _overviewVersion++; ScheduleRender(); }
    private void ScheduleRender()
    {
        if (_closed) return;
        _renderPending = true;
        // The interval is set only when the timer is idle, so repeated calls do not postpone a
        // pending render. The interval is 20 ms over the overview and 90 ms otherwise.
        if (!_renderTimer.IsEnabled) { _renderTimer.Interval = TimeSpan.FromMilliseconds(PagesOverview.Visibility == Visibility.Visible ? 20 : 90); _renderTimer.Start(); }
        GlassBackdrop.RequestRefresh();
    }

    private void Find_Click(object sender, RoutedEventArgs e)
    {
        CloseOverview(); SetSidebar(false); SearchBar.Visibility = Visibility.Visible; SearchBackdrop.RequestRefresh();
        Reveal(SearchBar); SearchBox.Focus(); SearchBox.SelectAll();
    }
    private void CloseSearch_Click(object sender, RoutedEventArgs e)
    {
        _searchCancel?.Cancel(); _matches.Clear(); _matchIndex = -1; ClearSearchMarks(); SearchBar.Visibility = Visibility.Collapsed; SearchBox.Text = "";
    }
    private void ClearSearchMarks() { foreach (var page in _pages) page.SetSearch(System.Array.Empty<Rect>()); }
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any edit drops the previous results and highlights, and the next search waits for Enter.
        _searchCancel?.Cancel(); _matches.Clear(); _matchIndex = -1; ClearSearchMarks();
        if (SearchResultLabel != null) SearchResultLabel.Text = "Press Enter to search";
    }
    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();
    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // With results present, Enter steps to the next match and Shift+Enter to the previous one.
        if (_matches.Count > 0) await MoveMatchAsync(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
        else await SearchAsync();
    }
    private async Task SearchAsync()
    {
        if (_document == null || string.IsNullOrWhiteSpace(SearchBox.Text)) return;
        // A running search is cancelled, and the new token belongs only to this call.
        _searchCancel?.Cancel(); _searchCancel = new(); var cancellation = _searchCancel.Token;
        var doc = _document; var query = SearchBox.Text; SearchResultLabel.Text = "Searching…";
        try
        {
            var matches = await Task.Run(() => doc.Search(query, cancellation), cancellation);
            // Results are dropped if this search was cancelled, the document changed or the window
            // closed during the wait.
            if (cancellation.IsCancellationRequested || !ReferenceEquals(doc, _document) || _closed) return;
            _matches = matches; _matchIndex = -1;
            if (matches.Count == 0) { SearchResultLabel.Text = "No matches · Scans require a text layer"; return; }
            await MoveMatchAsync(1);
        }
        catch (OperationCanceledException) { } catch (ObjectDisposedException) { } catch (IOException ex) { SearchResultLabel.Text = ex.Message; }
    }
    private async void SearchPrevious_Click(object sender, RoutedEventArgs e) => await MoveMatchAsync(-1);
    private async void SearchNext_Click(object sender, RoutedEventArgs e) => await MoveMatchAsync(1);
    private async Task MoveMatchAsync(int direction)
    {
        if (_matches.Count == 0 || _document == null) return;
        // The index wraps in both directions. From -1, a step of 1 gives 0, and with 5 matches, a
        // step of -1 from 0 gives 4.
        _matchIndex = (_matchIndex + direction + _matches.Count) % _matches.Count;
        var match = _matches[_matchIndex]; var doc = _document;
        try
        {
            var range = await Task.Run(() => doc.GetRange(match.Page, match.Start, match.Count));
            // After the wait, the move is abandoned if the window closed, the document changed, or
            // a newer search replaced the match list.
            if (_closed || !ReferenceEquals(doc, _document) || !_matches.Contains(match)) return;
            ClearSearchMarks();
            _pages[match.Page].SetSearch(range.Rectangles);
            Navigate(match.Page);
            // The first highlight is placed a third of the way down the viewport. Its Y is a
            // fraction of the page height, so it is scaled by Height.
            if (range.Rectangles.Count > 0) DocumentScroll.ScrollToVerticalOffset(Math.Max(0, _tops[match.Page] + _pages[match.Page].DisplayRect(range.Rectangles[0]).Y * _pages[match.Page].Height - DocumentScroll.ViewportHeight / 3));
            // A count of exactly 10000 is shown with a trailing "+".
            SearchResultLabel.Text = $"{_matchIndex + 1} of {_matches.Count}{(_matches.Count == 10000 ? "+" : "")}";
        }
        catch (ObjectDisposedException) { }
    }
}
