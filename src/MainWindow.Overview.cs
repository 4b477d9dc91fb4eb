/*
 * Shows a grid of all pages in place of the reading view and manages the bookmark sidebar.
 * ShowOverview hides the document scroll, selects and scrolls to the current page's thumbnail, and
 * creates a smooth scroller for the list once. Choosing a thumbnail by click or Enter closes the
 * grid and navigates to the top of that page. VerifyIconMetrics walks a visual tree and throws if
 * any icon has an unexpected size or stroke.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
namespace PDFX;

public partial class MainWindow
{
    private void ShowOverview()
    {
        // Auto-scroll stops even when no document is open.
        _autoScroll.Stop();
        if (_document is null || _busy)
        {
            return;
        }

        _overviewVersion++;
        _smoothScroll.Stop();
        SetSidebar(false);
        CloseSearch_Click(this, new RoutedEventArgs());
        AllPagesButton.Tag = "Active";
        PagesOverview.Visibility = Visibility.Visible;
        DocumentScroll.Visibility = Visibility.Hidden;
        UpdateGoToTop();
        SectionRail.Visibility = Visibility.Collapsed;
        OverviewCount.Text = $"{_document.PageCount} {(_document.PageCount == 1 ? "page" : "pages")}";
        // The flag stops Thumbnail_Selected from replacing the status text during this
        // programmatic selection.
        _syncingThumbnail = true;
        ThumbnailList.SelectedIndex = _currentPage;
        ThumbnailList.ScrollIntoView(_thumbnails[_currentPage]);
        _syncingThumbnail = false;
        // Layout must run before the list's ScrollViewer exists in the visual tree; the scroller
        // is created once and reused.
        UpdateLayout();
        if (FindVisual<ScrollViewer>(ThumbnailList) is { } host && _overviewSmooth is null)
        {
            _overviewSmooth = new SmoothScroller(host);
        }
        ThumbnailList.Focus();
        Reveal(PagesOverview);
        ScheduleRender();
        GlassBackdrop.RequestRefresh();
        _state.Status = "All pages · Click a page to read · Ctrl+wheel up or Esc to return";
    }

    /// <summary>
    /// Icons are 18 px by default and 24 px for BookOpen01 and everything below it, since size
    /// passes to children. Stroke is 1.25, or 1.75 for plus and minus signs. Actual size may differ
    /// by half a device pixel plus 0.01: at 150% scaling, 0.5 / 1.5 + 0.01 ≈ 0.34.
    /// </summary>
    private static void VerifyIconMetrics(DependencyObject root, double size = 18, double stroke = 1.25)
    {
        if (root is HugeIcon icon)
        {
            if (icon.Icon is "BookOpen01")
            {
                size = 24;
            }

            const double pixel = 0.5;
            DpiScale dpi = VisualTreeHelper.GetDpi(icon);
            double tolerance = pixel / dpi.DpiScaleX + 0.01;
            if (Math.Abs(icon.Width - size) > 0.01 || Math.Abs(icon.Height - size) > 0.01 ||
                Math.Abs(icon.ActualWidth - size) > tolerance || Math.Abs(icon.ActualHeight - size) > tolerance ||
                Math.Abs(icon.StrokeThickness - (icon.Icon is "PlusSign" or "MinusSign" ? 1.75 : stroke)) > 0.001)
            {
                throw new Exception($"Icon metrics incorrect for {icon.Icon}: {icon.ActualWidth}x{icon.ActualHeight}, stroke {icon.StrokeThickness}.");
            }
        }

        for (int child = 0; child < VisualTreeHelper.GetChildrenCount(root); child++)
        {
            VerifyIconMetrics(VisualTreeHelper.GetChild(root, child), size, stroke);
        }
    }

    /// <summary>
    /// Lines the header up with the thumbnail columns, assuming 150 px columns and 124 px items
    /// centred in each cell. A 620 px viewport gives 4 columns of 155, so the left margin is the
    /// grid's offset + 15.5.
    /// </summary>
    private void AlignOverviewHeader()
    {
        if (PagesOverview.Visibility != Visibility.Visible ||
            OverviewHeader.Parent is not FrameworkElement host ||
            FindVisual<VirtualizingPageGrid>(ThumbnailList) is not { ViewportWidth: > 0 } grid ||
            host.ActualWidth <= 0)
        {
            return;
        }

        int columns = Math.Max(1, (int)(grid.ViewportWidth / 150));
        double cell = grid.ViewportWidth / columns;
        Thickness margin = new(
            Math.Max(0, grid.TranslatePoint(new Point(), host).X + (cell - 124) / 2),
            0,
            Math.Max(0, host.ActualWidth - (grid.TranslatePoint(new Point(), host).X + columns * cell - (cell - 124) / 2)),
            0);
        // Margins change only past 0.1 px, which avoids extra layout passes.
        if (Math.Abs(OverviewHeader.Margin.Left - margin.Left) > 0.1 || Math.Abs(OverviewHeader.Margin.Right - margin.Right) > 0.1)
        {
            OverviewHeader.Margin = margin;
        }
    }

    /// <summary>
    /// Can run when the overview is not open, e.g. from BookView_Click; the rail comes back only if
    /// it has something to show.
    /// </summary>
    private void CloseOverview()
    {
        _overviewVersion++;
        _overviewSmooth?.Stop();
        AllPagesButton.Tag = null;
        PagesOverview.Visibility = Visibility.Collapsed;
        if (_document is not null)
        {
            DocumentScroll.Visibility = Visibility.Visible;
            SectionRail.Visibility = SectionRail.ShouldShow ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdateGoToTop();
        ScheduleRender();
    }

    private void CloseOverview_Click(object sender, RoutedEventArgs e) { CloseOverview(); UpdateGoToTop(); }
    private void CloseBookmarks_Click(object sender, RoutedEventArgs e) => SetSidebar(false);
    private void Thumbnails_Click(object sender, RoutedEventArgs e) => ShowOverview();

    private void Bookmarks_Click(object sender, RoutedEventArgs e)
    {
        if (_document is null)
        {
            return;
        }

        CloseOverview();
        SetSidebar(Sidebar.Visibility != Visibility.Visible);
        BookmarkList.Visibility = Visibility.Visible;
        NoBookmarks.Visibility = _document.Bookmarks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Thumbnail_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (!_syncingThumbnail && ThumbnailList.SelectedItem is ThumbnailItem item && PagesOverview.Visibility == Visibility.Visible)
        {
            _state.Status = $"Page {item.Index + 1} selected · Enter to read";
        }
    }

    private void Overview_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Maps the pressed element to its list item; clicks on empty space choose nothing.
        if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(ThumbnailList, source) is ListBoxItem { DataContext: ThumbnailItem item })
        {
            ChooseOverviewPage(item.Index);
        }
    }

    private void ChooseOverviewPage(int index)
    {
        CloseOverview();
        Navigate(index, 0);
    }

    private void Overview_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ThumbnailList.SelectedItem is ThumbnailItem item)
        {
            ChooseOverviewPage(item.Index);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Ctrl+wheel up closes the overview and Ctrl+wheel down does nothing. The plain wheel goes
    /// through the smooth scroller, and the event is always handled so the list does not scroll as
    /// well.
    /// </summary>
    private void Overview_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            if (e.Delta > 0)
            {
                CloseOverview();
            }
        }
        else
        {
            _overviewSmooth?.Wheel(e.Delta, false);
        }
        e.Handled = true;
    }

    private void Bookmark_Selected(object sender, SelectionChangedEventArgs e)
    {
        // Bookmarks with a negative page are ignored.
        if (BookmarkList.SelectedItem is PdfBookmark { Page: >= 0 } bookmark)
        {
            SetSidebar(false);
            Navigate(bookmark.Page, 0);
        }
    }
}
