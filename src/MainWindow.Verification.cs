/*
 * Runs an end-to-end self-check of the main window: it generates PDF fixtures, drives themes,
 * opening, zoom, rotation, search, the pages overview, the chapter rail, auto-scroll, links,
 * fullscreen and Book view by calling handlers directly, and throws at the first unmet
 * expectation. Screenshots and diagnostics go to a "verification" folder beside the executable.
 * Most steps change state, call UpdateLayout, then yield to the dispatcher or wait a fixed delay
 * so layout, rendering and animations settle before measuring. Steps build on earlier ones, such
 * as reopening a file and expecting the position remembered before, so their order matters.
 * Success writes ui-result.txt, failure writes ui-failure.txt, and either way the application
 * exits with code 0 or 1.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;

namespace PDFX;

public partial class MainWindow : Window
{
    /// <summary>
    /// Touches controls directly, so it must run on the UI thread; it shuts the application down in
    /// its finally block, so nothing after awaiting it should be expected to run.
    /// </summary>
    public async Task VerifyUiAsync()
    {
        // Becomes true only after every check has passed; the finally block turns it into the
        // process exit code.
        var passed = false;
        try
        {
            var verificationDirectory = Path.Combine(AppContext.BaseDirectory, "verification");
            // CreateDirectory does nothing if the folder exists, and later writes use WriteAllText
            // or File.Create, so each run overwrites the previous run's files.
            Directory.CreateDirectory(verificationDirectory);
            // Empties the in-memory recent list so the welcome screen is captured from a known
            // starting history.
            _settings.Value.Recent.Clear();
            RefreshRecent();
            // TryGetGlyphTypeface reports false when the window's font family cannot be mapped to
            // an actual font face; both the flag and the face's family names are used below.
            var resolvedTypeface = new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out var glyphTypeface);
            // Lists each font family packaged under Assets/Fonts in the application resources as
            // "source: names"; this feeds only the diagnostic file.
            var loadedFonts = Fonts.GetFontFamilies(new Uri("pack://application:,,,/"), "Assets/Fonts/").Select(f => f.Source + ": " + string.Join(", ", f.FamilyNames.Values)).ToArray();
            // Written before the font check so the diagnostic exists even when that check throws.
            File.WriteAllText(Path.Combine(verificationDirectory, "font-diagnostic.txt"), $"Requested: {FontFamily.Source}; Resolved: {resolvedTypeface}; Glyph: {string.Join(", ", glyphTypeface?.FamilyNames.Values ?? [])}\n" + string.Join("\n", loadedFonts));
            // Short-circuiting means glyphTypeface is dereferenced only when resolution succeeded;
            // any family name containing "Figtree" passes.
            if (!resolvedTypeface || !glyphTypeface!.FamilyNames.Values.Any(n => n.Contains("Figtree"))) throw new Exception("Embedded Figtree font could not be resolved.");
            // The packaged icon counts as present only when it is at least 256 pixels wide.
            if (new BitmapImage(new Uri("pack://application:,,,/Assets/DocumentIcon-v1.png")).PixelWidth < 256) throw new Exception("Embedded document icon is missing.");
            var fixture = Path.Combine(verificationDirectory, "sample.pdf");
            // Most later checks reuse this small fixture; the search step relies on it containing
            // "clarity" exactly twice.
            SmokeTests.CreateFixture(fixture, false, false);
            // Puts the fixture into history so the welcome screenshots show one recent entry.
            _settings.Remember(fixture, 0, 0, true);
            RefreshRecent();
            // Light runs first, so the dark palette stays active for later captures named "-dark".
            foreach (var theme in new[] { "Light", "Dark" })
            {
                _settings.Value.Theme = theme;
                ApplyTheme();
                UpdateLayout();
                // Awaiting an empty action at ApplicationIdle lets layout, binding and rendering
                // work queued at higher priority finish before brushes and sizes are read; the
                // same idiom recurs below.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                // The casts throw if the Bg resource is not a solid brush, which also ends the run
                // as a failure.
                if (((SolidColorBrush)Application.Current.Resources["Bg"]).Color != (Color)ColorConverter.ConvertFromString(theme == "Dark" ? "#161616" : "#ECECEC")) throw new Exception("Requested theme palette was not applied.");
                foreach (var button in new[] { ClearHistoryButton })
                {
                    var text = FindVisual<TextBlock>(button);
                    // Only exact colour equality fails, so a label nearly matching its background
                    // still passes.
                    if (text == null || ((SolidColorBrush)text.Foreground).Color == ((SolidColorBrush)button.Background).Color) throw new Exception("Primary button label contrast failed.");
                }
                VerifyIconMetrics(WelcomeOpenButton, 18, 5 / 4.0);
                VerifyIconMetrics(ClearHistoryButton, 18, 5 / 4.0);
                // While no document is open the toolbar container must be fully collapsed, not
                // just hidden.
                if (GlassShell.Visibility != Visibility.Collapsed) throw new Exception("Opening screen must hide the toolbar.");
                Capture(Path.Combine(verificationDirectory, "welcome-" + theme.ToLowerInvariant() + ".png"));
                // A password prompt is created per theme, captured and closed before the next
                // theme, so only one exists at a time.
                var passwordPreview = new PasswordPrompt(this, theme == "Dark");
                passwordPreview.Show();
                passwordPreview.VerifyInputToggle();
                passwordPreview.UpdateLayout();
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                passwordPreview.CapturePreview(Path.Combine(verificationDirectory, "password-" + theme.ToLowerInvariant() + ".png"));
                passwordPreview.Close();
            }
            // The busy overlay is shown by hand rather than through a real load, purely so it can
            // be captured.
            BusyOverlay.Visibility = Visibility.Visible;
            BusyLabel.Text = "Opening your document…";
            UpdateLayout();
            // Waits 1.1 seconds so the overlay's appearance has settled before the screenshot.
            await Task.Delay(1100);
            Capture(Path.Combine(verificationDirectory, "loading-dark.png"));
            BusyOverlay.Visibility = Visibility.Collapsed;
            await OpenFileAsync(fixture);
            // A freshly opened PDF is expected in "custom" fit mode with the label reading exactly
            // 50%.
            if (_fitMode != "custom" || ZoomLabel.Text != "50%") throw new Exception("PDFs must open at 50% zoom.");
            // Fit Page gives stable page geometry for the viewer screenshots that follow.
            FitPage_Click(this, new RoutedEventArgs());
            foreach (var theme in new[] { "Light", "Dark" })
            {
                _settings.Value.Theme = theme;
                ApplyTheme();
                UpdateLayout();
                // Awaited so page bitmaps exist under the toolbar before its blur snapshot is
                // forced.
                await RenderVisibleAsync();
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                // RefreshNow forces the backdrop to take its snapshot immediately instead of
                // waiting for its own schedule; HasSnapshot confirms it worked.
                GlassBackdrop.RefreshNow();
                // The tint is the same #303030 at 0.88 opacity (within 0.001) in both themes; any
                // other brush type fails the pattern match.
                if (GlassTint.Background is not SolidColorBrush glassTint || glassTint.Color != (Color)ColorConverter.ConvertFromString("#303030") || Math.Abs(glassTint.Opacity - .88) > .001) throw new Exception("Toolbar tint must retain 88% opacity.");
                if (!GlassBackdrop.HasSnapshot) throw new Exception("Toolbar background blur did not capture the document.");
                VerifyIconMetrics(GlassShell, 22.5, 25 / 16.0);
                // Both centres are mapped into ReadingScene coordinates; the viewport centre comes
                // from the scroll viewer's content presenter, not the whole scroll viewer.
                var toolbarCenter = GlassShell.TranslatePoint(new Point(GlassShell.ActualWidth / 2, 0), ReadingScene);
                var viewportContent = (ScrollContentPresenter)DocumentScroll.Template.FindName("PART_ScrollContentPresenter", DocumentScroll);
                var viewportCenter = viewportContent.TranslatePoint(new Point(viewportContent.ActualWidth / 2, 0), ReadingScene);
                if (Math.Abs(toolbarCenter.X - viewportCenter.X) > 1) throw new Exception("Floating toolbar is not centered over the PDF viewport.");
                var shortcutTooltip = (ToolTip)OpenButton.ToolTip!;
                // Setting PlacementTarget makes the tooltip position itself against the Open
                // button even though no hover opened it.
                shortcutTooltip.PlacementTarget = OpenButton;
                shortcutTooltip.IsOpen = true;
                // Gives the tooltip popup time to open and lay out before its visual tree is
                // searched.
                await Task.Delay(180);
                shortcutTooltip.UpdateLayout();
                var tooltipBackdrop = FindVisual<FrostedBackdrop>(shortcutTooltip) ?? throw new Exception("Tooltip backdrop missing.");
                tooltipBackdrop.RefreshNow();
                if (!tooltipBackdrop.HasSnapshot) throw new Exception("Tooltip blur did not capture its backdrop.");
                // Screen coordinates are physical pixels, so the gap is divided by the DPI scale:
                // at 150% scaling a 12-pixel gap is 12 / 1.5 = 8 DIPs and passes, since 6 to 10 is
                // accepted.
                var tooltipGap = shortcutTooltip.PointToScreen(new Point()).Y - GlassShell.PointToScreen(new Point(0, GlassShell.ActualHeight)).Y;
                if (Math.Abs(tooltipGap / VisualTreeHelper.GetDpi(this).DpiScaleY - 8) > 2) throw new Exception($"Tooltip toolbar gap is incorrect: {tooltipGap}.");
                // Sizes are rounded up so a fractional width such as 120.4 becomes 121 and the
                // edge is not cropped; rendering at 96 DPI keeps one pixel per DIP.
                var tooltipImage = new RenderTargetBitmap((int)Math.Ceiling(shortcutTooltip.ActualWidth), (int)Math.Ceiling(shortcutTooltip.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                tooltipImage.Render(shortcutTooltip);
                var tooltipPng = new PngBitmapEncoder();
                tooltipPng.Frames.Add(BitmapFrame.Create(tooltipImage));
                using (var stream = File.Create(Path.Combine(verificationDirectory, "tooltip-" + theme.ToLowerInvariant() + ".png"))) tooltipPng.Save(stream);
                shortcutTooltip.IsOpen = false;
                var scrollBar = DocumentScroll.Template.FindName("PART_VerticalScrollBar", DocumentScroll) as ScrollBar;
                // Accepts a width of 10 within 0.1; a missing scrollbar also fails here.
                if (scrollBar is null || scrollBar.ActualWidth is < 9.9 or > 10.1) throw new Exception($"Scrollbar hit area is too wide: {scrollBar?.ActualWidth}.");
                var scrollThumb = FindVisual<Thumb>(scrollBar);
                // The thumb must keep at least 9 of the track's 10 DIPs of width.
                if (scrollThumb == null || scrollThumb.ActualWidth < 9) throw new Exception("Vertical scrollbar thumb is clipped or undersized.");
                var thumbBounds = scrollThumb.TranslatePoint(new Point(), DocumentScroll);
                // The thumb's left edge must not be left of the viewer and its right edge may
                // exceed the viewer by at most 1 DIP.
                if (thumbBounds.X < 0 || thumbBounds.X + scrollThumb.ActualWidth > DocumentScroll.ActualWidth + 1) throw new Exception("Vertical scrollbar is outside the document viewport.");
                Capture(Path.Combine(verificationDirectory, "viewer-" + theme.ToLowerInvariant() + ".png"));
            }
            ShowOverview();
            UpdateLayout();
            // Polls up to 30 times, 100 ms apart, and stops as soon as any thumbnail has an image.
            for (var attempt = 0; attempt < 30 && _thumbnails.All(t => t.Image == null); attempt++) { await RenderVisibleAsync(); await Task.Delay(100); UpdateLayout(); }
            // The overview must be visible and the sidebar column width exactly zero.
            if (PagesOverview.Visibility != Visibility.Visible || SidebarColumn.ActualWidth != 0) throw new Exception("Overview did not replace the left sidebar.");
            if (_thumbnails.All(t => t.Image == null)) throw new Exception("Overview thumbnails were not rendered.");
            GlassBackdrop.RefreshNow();
            Capture(Path.Combine(verificationDirectory, "all-pages-dark.png"));
            ChooseOverviewPage(1); UpdateLayout();
            // Choosing a page in the overview must both select that page and close the overview.
            if (_currentPage != 1 || PagesOverview.Visibility != Visibility.Collapsed) throw new Exception("Selecting an overview page did not return to reading.");
            // The SHA-256 of the file's bytes before rotating; compared after the reset to show
            // that view rotation never writes to the PDF.
            var beforeRotationHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(_document!.FilePath)));
            // Rotation counts quarter turns: 1 is clockwise, and -1 from 0 later yields 3.
            RotateView(1);
            UpdateLayout(); await RenderVisibleAsync();
            // Page 1 must turn landscape, and page 0 rotating too shows rotation applies to the
            // whole document while the current page stays put.
            if (_pages[1].Rotation != 1 || _pages[1].Width <= _pages[1].Height || _pages[0].Rotation != 1 || _currentPage != 1) throw new Exception("Whole-document clockwise rotation or rotated fit geometry failed.");
            // Polls up to 20 times, 50 ms apart, until page 1's image has a source.
            for (var attempt = 0; attempt < 20 && FindVisual<Image>(_pages[1])?.Source == null; attempt++) { await Task.Delay(50); await RenderVisibleAsync(); UpdateLayout(); }
            if (FindVisual<Image>(_pages[1])?.Source is not BitmapSource rotatedBitmap || rotatedBitmap.PixelWidth <= rotatedBitmap.PixelHeight) throw new Exception("Rotated page image did not render in landscape orientation.");
            // Assumes four bytes per pixel, so the stride is the width times 4 and the buffer
            // holds height × stride bytes.
            var rotatedPixels = new byte[rotatedBitmap.PixelHeight * rotatedBitmap.PixelWidth * 4];
            rotatedBitmap.CopyPixels(rotatedPixels, rotatedBitmap.PixelWidth * 4, 0);
            // Counts pixels where any of the first three channels is below 240, that is, not
            // near-white; a blank rotated page would count close to zero.
            var rotatedDark = 0; for (var i = 0; i < rotatedPixels.Length; i += 4) if (rotatedPixels[i] < 240 || rotatedPixels[i+1] < 240 || rotatedPixels[i+2] < 240) rotatedDark++;
            // At least 100 non-white pixels must survive rotation, showing the page content was
            // drawn and not just a white rectangle.
            if (rotatedDark < 100) throw new Exception("Rotated page bitmap lost its document content.");
            // A Render-priority yield plus a short delay lets the rotated images reach the screen
            // before capture.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            await Task.Delay(50); UpdateLayout();
            Capture(Path.Combine(verificationDirectory, "rotation-dark.png"));
            var information = new DocumentInfoWindow(this, _document, 1);
            information.Show(); information.UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            // The int casts truncate, so a fractional window size loses its last partial pixel.
            var infoImage = new RenderTargetBitmap((int)information.ActualWidth, (int)information.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            // Renders the window's content rather than the window itself, so the captured image
            // excludes the native frame.
            infoImage.Render((FrameworkElement)information.Content);
            var infoPng = new PngBitmapEncoder(); infoPng.Frames.Add(BitmapFrame.Create(infoImage));
            using (var stream = File.Create(Path.Combine(verificationDirectory, "information-dark.png"))) infoPng.Save(stream);
            information.Close();
            // Recorded so closing the inline panel can be shown not to minimise, maximise or
            // restore the main window.
            var informationOwnerState = WindowState;
            Information_Click(this, new RoutedEventArgs()); UpdateLayout();
            if (InformationOverlay.Visibility != Visibility.Visible || InformationContent.Content is not FrameworkElement) throw new Exception("Inline information panel did not open.");
            // The inline information panel must fit without any scroll viewer inside it.
            if (FindVisual<ScrollViewer>(InformationContent) != null) throw new Exception("PDF information must not contain a scroll area.");
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            Capture(Path.Combine(verificationDirectory, "information-inline-dark.png"));
            CloseInformation(); UpdateLayout();
            // Closing must collapse the overlay, clear its content and leave the window state as
            // it was.
            if (InformationOverlay.Visibility != Visibility.Collapsed || WindowState != informationOwnerState || InformationContent.Content != null) throw new Exception("Closing PDF information changed the main window state.");
            RotateView(-1); UpdateLayout();
            // One counterclockwise step undoes the earlier clockwise step, so page 1 must be
            // portrait again.
            if (_pages[1].Rotation != 0 || _pages[1].Width >= _pages[1].Height) throw new Exception("Counterclockwise page rotation failed.");
            // From 0 this steps to 3; the following RotateView(0, true) is then expected to return
            // rotation to 0.
            RotateView(-1);
            RotateView(0, true); UpdateLayout();
            // The file hash must match the one taken before any rotation.
            if (_pages[1].Rotation != 0 || Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(_document!.FilePath))) != beforeRotationHash) throw new Exception("Rotation reset or original file preservation failed.");
            NavigateFromRail(0); UpdateLayout();
            // The fixture is short, so its rail is hidden and navigating from it must leave the
            // current page unchanged.
            if (_currentPage != 1) throw new Exception("Hidden short-document rail must not navigate.");
            SectionRail.Configure(_document.PageCount, []);
            if (SectionRail.HasChapters || SectionRail.IsEnabled) throw new Exception("Chapter rail must be disabled without bookmarks.");
            SectionRail.Configure(_document.PageCount, _document.Bookmarks);
            // With bookmarks the rail reports chapters but stays disabled and unshown, because the
            // document is too short.
            if (!SectionRail.HasChapters || SectionRail.IsEnabled || SectionRail.ShouldShow) throw new Exception("Chapter rail must stay hidden for short PDFs.");
            Navigate(0, 0); UpdateLayout();
            // Starts an eased scroll of 240 DIPs from the top of the document.
            _smoothScroll.By(0, 240);
            // The easing checks run only when the system enables client-area animation; otherwise
            // the scroll is not timed.
            if (SystemParameters.ClientAreaAnimation)
            {
                await Task.Delay(140); UpdateLayout();
                var easedOffset = DocumentScroll.VerticalOffset;
                // After 140 ms the offset must lie strictly between start and target, showing
                // interpolation rather than a jump.
                if (easedOffset <= 0 || easedOffset >= 240) throw new Exception($"Scroll easing did not interpolate: {easedOffset}.");
                await Task.Delay(850); UpdateLayout();
                // After about a second in total the offset must be within 1 DIP of 240.
                if (Math.Abs(DocumentScroll.VerticalOffset - 240) > 1) throw new Exception($"Smooth scroll did not settle: offset {DocumentScroll.VerticalOffset}, target {_smoothScroll.TargetY}, running {_smoothScroll.IsRunning}.");
            }
            _smoothScroll.By(0, 200);
            Navigate(0, 0); UpdateLayout();
            // Navigation during an eased scroll must stop the animation and leave the offset
            // exactly at the navigation target.
            if (_smoothScroll.IsRunning || DocumentScroll.VerticalOffset != 0) throw new Exception("Navigation did not cancel scroll easing.");
            // Scrolls 180 DIPs so document content sits under the toolbar for the glass
            // screenshot.
            DocumentScroll.ScrollToVerticalOffset(180);
            UpdateLayout(); await RenderVisibleAsync();
            GlassBackdrop.RefreshNow();
            Capture(Path.Combine(verificationDirectory, "glass-over-document-dark.png"));
            Navigate(0, 0); UpdateLayout(); Navigate(1, 0); UpdateLayout();
            if (_currentPage != 1) throw new Exception("Page navigation failed.");
            FitPage_Click(this, new RoutedEventArgs()); UpdateLayout();
            Zoom(1.2); UpdateLayout();
            Find_Click(this, new RoutedEventArgs());
            SearchBox.Text = "clarity";
            // The fixture contains "clarity" twice, so exactly two matches are expected.
            await SearchAsync();
            SearchBackdrop.RefreshNow();
            if (_matches.Count != 2) throw new Exception("UI search count failed.");
            // Moves forward one match, from index 0 to index 1.
            await MoveMatchAsync(1);
            if (_matchIndex != 1) throw new Exception("Search navigation failed.");
            UpdateLayout();
            await RenderVisibleAsync();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            Capture(Path.Combine(verificationDirectory, "search-dark.png"));
            var selectionMatch = _matches[1];
            // Selects the second match's character range on its page; the selected text must equal
            // the search term ignoring case, so match offsets line up with the page's text.
            await _pages[selectionMatch.Page].SelectRangeAsync(selectionMatch.Start, selectionMatch.Count);
            if (!_selectedText.Equals("clarity", StringComparison.OrdinalIgnoreCase)) throw new Exception("UI text selection failed.");
            // Setting SelectedIndex alone is expected to navigate to the second bookmark's page.
            Bookmarks_Click(this, new RoutedEventArgs()); BookmarkList.SelectedIndex = 1; UpdateLayout();
            if (_currentPage != 1) throw new Exception("Bookmark navigation failed.");
            Thumbnails_Click(this, new RoutedEventArgs()); ChooseOverviewPage(0); UpdateLayout();
            if (_currentPage != 0) throw new Exception("Thumbnail navigation failed.");
            // Stores page 1 as the reading position; reopening the fixture later expects to return
            // there.
            CloseSearch_Click(this, new RoutedEventArgs()); Navigate(1, 0); UpdateLayout(); RememberPosition();
            BusyOverlay.Visibility = Visibility.Visible; BusyLabel.Text = "Opening your document…"; UpdateLayout();
            await Task.Delay(1100);
            Capture(Path.Combine(verificationDirectory, "loading-document-dark.png"));
            BusyOverlay.Visibility = Visibility.Collapsed;
            // The second opening of the fixture checks zoom reset and position restoration
            // together.
            await OpenFileAsync(fixture);
            if (_fitMode != "custom" || ZoomLabel.Text != "50%") throw new Exception("PDFs must open at 50% zoom.");
            FitPage_Click(this, new RoutedEventArgs()); UpdateLayout();
            if (_currentPage != 1) throw new Exception("Reading position restoration failed.");
            FitWidth_Click(this, new RoutedEventArgs()); UpdateLayout();
            // Fit Width must leave at most 1 DIP of horizontal scroll range.
            if (DocumentScroll.ScrollableWidth > 1) throw new Exception("Fit width requires horizontal scrolling.");
            Navigate(1, 0); UpdateLayout();
            // Recorded so every zoom change below can be checked for keeping the reader on the
            // same page.
            var sliderPage = _currentPage;
            ZoomButton_Click(this, new RoutedEventArgs()); UpdateLayout();
            // The slider must snap to 5% ticks and step 5% per small change, and StaysOpen false
            // lets the popup close when focus or clicks go elsewhere.
            if (!ZoomPopup.IsOpen || !ZoomSlider.IsSnapToTickEnabled || ZoomSlider.TickFrequency != 5 || ZoomSlider.SmallChange != 5 || ZoomPopup.StaysOpen) throw new Exception("Zoom slider opening or 5% configuration failed.");
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            ZoomBackdrop.RefreshNow();
            if (!ZoomBackdrop.HasSnapshot) throw new Exception("Zoom slider popup background blur was not captured.");
            // Setting the value directly must update both the toolbar label and the slider's own
            // label.
            ZoomSlider.Value = 80; UpdateLayout();
            if (ZoomLabel.Text != "80%" || ZoomSliderLabel.Text != "80%" || _currentPage != sliderPage) throw new Exception("Zoom slider increase or reading-position preservation failed.");
            ZoomSlider.Value = 75; UpdateLayout();
            if (ZoomLabel.Text != "75%") throw new Exception("Zoom slider decrease failed.");
            // With snapping on, 77 goes to the nearest 5% tick, which is 75 (2 away) rather than
            // 80 (3 away).
            ZoomSlider.Value = 77; UpdateLayout();
            if (ZoomLabel.Text != "75%" || ZoomSlider.Value != 75) throw new Exception("Zoom slider 5% snapping failed.");
            ResetZoomTo100();
            if (SystemParameters.ClientAreaAnimation)
            {
                await Task.Delay(80); UpdateLayout();
                // With animation enabled, 80 ms in the value must be strictly between 75 and 100.
                if (ZoomSlider.Value <= 75 || ZoomSlider.Value >= 100) throw new Exception("Double-click zoom reset did not animate between values.");
            }
            await Task.Delay(400); UpdateLayout();
            // After 400 ms more the reset must have finished exactly at 100, with the page kept
            // and the resetting flag cleared.
            if (ZoomLabel.Text != "100%" || ZoomSlider.Value != 100 || _currentPage != sliderPage || _resettingZoom) throw new Exception("Double-click zoom reset did not finish at 100% while preserving the page.");
            var zoomThumb = FindVisual<Thumb>(ZoomSlider) ?? throw new Exception("Zoom handle missing.");
            // A press and release raised on the thumb stand in for a single click on the zoom
            // handle.
            zoomThumb.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = Control.PreviewMouseLeftButtonDownEvent });
            zoomThumb.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = Control.PreviewMouseLeftButtonUpEvent });
            // Waits longer than the double-click interval reported by GetDoubleClickTime, plus 70
            // ms, so the click is no longer a candidate for a double click.
            await Task.Delay((int)GetDoubleClickTime() + 70); UpdateLayout();
            // Only when animating, the value must at this moment be between 50 and 100, showing
            // the single-click zoom is still easing.
            if (SystemParameters.ClientAreaAnimation && (ZoomSlider.Value <= 50 || ZoomSlider.Value >= 100)) throw new Exception("Single-click 50% zoom did not interpolate smoothly.");
            await Task.Delay(400); UpdateLayout();
            if (ZoomSlider.Value != 50 || ZoomLabel.Text != "50%" || _currentPage != sliderPage || _resettingZoom) throw new Exception($"Single-click zoom did not finish at 50% while preserving the page: value={ZoomSlider.Value}, label={ZoomLabel.Text}, page={_currentPage}/{sliderPage}, resetting={_resettingZoom}, clickTimer={_zoomClickTimer.IsEnabled}, popup={ZoomPopup.IsOpen}.");
            // Marking the handle as moved makes the following release count as a drag, which must
            // not start the click timer.
            _zoomHandleMoved = true;
            ZoomHandle_MouseUp(this, new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left));
            if (_zoomClickTimer.IsEnabled) throw new Exception("Dragging the zoom handle triggered a single click.");
            // Restores 100% and clears the drag flag before the hold test.
            ZoomSlider.Value = 100; UpdateLayout(); _zoomHandleMoved = false;
            if (_zoomHoldTimer.Interval != TimeSpan.FromMilliseconds(800)) throw new Exception("Zoom hold must require 800 milliseconds.");
            // Called directly instead of waiting the 800 ms hold interval checked just above.
            ZoomHoldToFitPage();
            if (SystemParameters.ClientAreaAnimation)
            {
                await Task.Delay(70); UpdateLayout();
                if (!_resettingZoom) throw new Exception("Hold-to-fit-page did not animate.");
            }
            await Task.Delay(400); UpdateLayout();
            // After the hold the view is in "page" fit mode while the held flag stays set until
            // release.
            if (_fitMode != "page" || !_zoomHandleHeld || _resettingZoom || _currentPage != sliderPage) throw new Exception("Hold-to-fit-page did not finish in Fit Page mode.");
            ZoomHandle_MouseUp(zoomThumb, new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left));
            // Releasing after a hold must start neither the click timer nor a new hold timer.
            if (_zoomClickTimer.IsEnabled || _zoomHoldTimer.IsEnabled) throw new Exception("Releasing a hold queued a click reset.");
            // The KeyEventArgs needs a presentation source; FromVisual(this) is non-null because
            // the window is shown.
            ZoomPopup_KeyDown(this, new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this)!, 0, Key.Escape) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            if (ZoomPopup.IsOpen) throw new Exception("Zoom slider Escape dismissal failed.");
            var previousToolbarWidth = 0.0;
            // Widths ascend so each toolbar width can be compared with the previous one.
            foreach (var windowWidth in new[] { 900.0, 1024.0, 1200.0, 1440.0 })
            {
                Width = windowWidth; Height = 820; UpdateLayout();
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                UpdateLayout();
                var viewportBounds = (ScrollContentPresenter)DocumentScroll.Template.FindName("PART_ScrollContentPresenter", DocumentScroll);
                var toolbarBounds = GlassShell.TranslatePoint(new Point(), viewportBounds);
                // The toolbar must stay at least 11 DIPs inside the viewport on both sides.
                if (toolbarBounds.X < 11 || toolbarBounds.X + GlassShell.ActualWidth > viewportBounds.ActualWidth - 11) throw new Exception("Responsive toolbar extends beyond its viewport.");
                // The scale may never exceed 1; up to 1200 the toolbar must grow by more than 1
                // DIP at each step, and at no step may it shrink by more than 1 DIP.
                if (ToolbarScale.ScaleX > 1.0001 || (windowWidth <= 1200 && GlassShell.ActualWidth <= previousToolbarWidth + 1) || GlassShell.ActualWidth < previousToolbarWidth - 1) throw new Exception("Toolbar did not resize within its original maximum size.");
                previousToolbarWidth = GlassShell.ActualWidth;
                // Height must equal 64 times the scale within 0.5 (a scale of 0.9 gives 57.6), and
                // the search bar must sit 8 DIPs below the toolbar's bottom edge.
                if (Math.Abs(GlassShell.ActualHeight - 64 * ToolbarScale.ScaleX) > .5 || Math.Abs(SearchBar.Margin.Top - (GlassShell.Margin.Top + GlassShell.ActualHeight + 8)) > .5) throw new Exception("Responsive toolbar height or search placement is incorrect.");
                if (windowWidth == 900 || windowWidth == 1440) Capture(Path.Combine(verificationDirectory, $"toolbar-{windowWidth:0}-dark.png"));
            }
            // 900 × 600 is treated as the minimum window size for the compact checks.
            Width = 900; Height = 600; UpdateLayout();
            FitWidth_Click(this, new RoutedEventArgs()); UpdateLayout();
            if (DocumentScroll.ScrollableWidth > 1) throw new Exception("Fit width at minimum window size failed.");
            await RenderVisibleAsync();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            var compactToolbarBounds = GlassShell.TranslatePoint(new Point(), ReadingScene);
            // The toolbar may overhang the reading scene by at most 1 DIP on the right and not at
            // all on the left.
            if (compactToolbarBounds.X < 0 || compactToolbarBounds.X + GlassShell.ActualWidth > ReadingScene.ActualWidth + 1) throw new Exception("Toolbar extends beyond the compact window.");
            Information_Click(this, new RoutedEventArgs()); UpdateLayout();
            // Kept to prove later that resizing keeps the same content instance instead of
            // recreating it.
            var openInformation = InformationContent.Content;
            // Sizes shrink and grow again, including a height of 560 below the compact 600.
            foreach (var windowSize in new[] { new Size(1200, 820), new Size(900, 560), new Size(1024, 700), new Size(900, 600) })
            {
                Width = windowSize.Width; Height = windowSize.Height; UpdateLayout();
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                UpdateLayout();
                if (!ReferenceEquals(openInformation, InformationContent.Content)) throw new Exception("Resizing recreated or dismissed the information modal.");
                // The panel must leave at least 63 DIPs of overlay around it in each dimension at
                // every size.
                if (InformationContent.ActualWidth > InformationOverlay.ActualWidth - 63 || InformationContent.ActualHeight > InformationOverlay.ActualHeight - 63) throw new Exception("Information modal did not resize with the open window.");
                if (windowSize.Height == 560) Capture(Path.Combine(verificationDirectory, "information-resized-dark.png"));
            }
            var informationPanel = InformationContent.TranslatePoint(new Point(), InformationOverlay);
            // Checks in overlay coordinates that the panel lies wholly inside the overlay, with 1
            // DIP of tolerance on the far edges.
            if (informationPanel.X < 0 || informationPanel.Y < 0 || informationPanel.X + InformationContent.ActualWidth > InformationOverlay.ActualWidth + 1 || informationPanel.Y + InformationContent.ActualHeight > InformationOverlay.ActualHeight + 1) throw new Exception("PDF information extends beyond the compact window.");
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            Capture(Path.Combine(verificationDirectory, "information-compact-dark.png"));
            CloseInformation(); UpdateLayout();
            Capture(Path.Combine(verificationDirectory, "compact-dark.png"));
            Width = 1200; Height = 820; UpdateLayout();
            // Checked after RememberPosition, so remembering the open document's position must not
            // put it back into the cleared history.
            ClearHistory_Click(this, new RoutedEventArgs()); RememberPosition();
            if (_settings.Value.Recent.Count != 0) throw new Exception("Clear history failed.");
            var large = Path.Combine(verificationDirectory, "large.pdf");
            // The large fixture has 300 pages and chapter bookmarks, which the rail and overview
            // checks below rely on.
            SmokeTests.CreateLargeFixture(large, chapters: true);
            await OpenFileAsync(large);
            UpdateLayout();
            // Index 299 is the last page of the 300.
            Navigate(299, 0); UpdateLayout(); await RenderVisibleAsync();
            if (_currentPage != 299 || _pages.Count != 300) throw new Exception("Large-document navigation failed.");
            var largeScrollThumb = FindVisual<Thumb>((ScrollBar)DocumentScroll.Template.FindName("PART_VerticalScrollBar", DocumentScroll));
            // The layout slot is the space the track allots the thumb; at least 72 DIPs are
            // required, with 0.1 of tolerance.
            if (largeScrollThumb == null || LayoutInformation.GetLayoutSlot(largeScrollThumb).Height < 71.9) throw new Exception("Long PDFs must allocate a scrollbar handle of at least 72 pixels.");
            // The "Handle" border inside the thumb's template must itself be at least 70 DIPs
            // tall, so the visible handle is not clipped within its slot.
            if (largeScrollThumb.Template.FindName("Handle", largeScrollThumb) is not Border scrollHandle || scrollHandle.ActualHeight < 69.9) throw new Exception("Long PDF scrollbar handle is visually clipped.");
            ShowOverview(); UpdateLayout();
            ThumbnailList.ScrollIntoView(_thumbnails[299]); UpdateLayout(); await RenderVisibleAsync();
            var grid = FindVisual<VirtualizingPageGrid>(ThumbnailList);
            // Fewer than 100 realized children for 300 pages shows the grid creates containers
            // only around the viewport.
            if (grid == null || VisualTreeHelper.GetChildrenCount(grid) >= 100) throw new Exception("Overview did not virtualize the large document.");
            if (_thumbnails[299].Image == null) throw new Exception("Last overview page thumbnail was not rendered.");
            // A wider, taller window gives several columns and rows for the placement checks.
            Width = 1800; Height = 1000; UpdateLayout();
            // Offsets jump down and then back up, so recycling in both directions is exercised.
            foreach (var scroll in new[] { 0.0, 350.0, 950.0, 200.0 })
            {
                grid.SetVerticalOffset(scroll); UpdateLayout();
                // Up to 30 rounds of rendering, 50 ms apart, until every realized container's
                // thumbnail has an image.
                for (var attempt = 0; attempt < 30; attempt++)
                {
                    await RenderVisibleAsync(); await Task.Delay(50); UpdateLayout();
                    var loaded = true;
                    for (var child = 0; child < VisualTreeHelper.GetChildrenCount(grid); child++)
                        if (VisualTreeHelper.GetChild(grid, child) is ListBoxItem item && item.DataContext is ThumbnailItem thumbnail && thumbnail.Image == null) loaded = false;
                    if (loaded) break;
                }
                // The expected layout uses 150-DIP columns and 202-DIP rows, with at least one
                // column.
                var columns = Math.Max(1, (int)(grid.ViewportWidth / 150));
                // Expected realization starts one row above the first visible row, e.g. offset 950
                // gives row 4, so row 3 and, with 11 columns, index 33.
                var first = Math.Max(0, (int)(grid.VerticalOffset / 202) - 1) * columns;
                // Expected realization ends two rows below the last visible row, clamped to the
                // last page, e.g. offset 950 and height 900 give row 9, so 11 rows of 11 ending at
                // index 120.
                var last = Math.Min(299, ((int)((grid.VerticalOffset + grid.ViewportHeight) / 202) + 2) * columns - 1);
                var realized = new HashSet<int>();
                for (var child = 0; child < VisualTreeHelper.GetChildrenCount(grid); child++)
                    if (VisualTreeHelper.GetChild(grid, child) is ListBoxItem item && item.DataContext is ThumbnailItem thumbnail)
                    {
                        realized.Add(thumbnail.Index);
                        var actualTop = item.TranslatePoint(new Point(), grid).Y;
                        // Integer division gives the item's row, so its top should be row × 202
                        // minus the scroll offset plus its top margin, within 2 DIPs.
                        var expectedTop = thumbnail.Index / columns * 202 - grid.VerticalOffset + item.Margin.Top;
                        if (Math.Abs(actualTop - expectedTop) > 2) throw new Exception($"Misplaced overview thumbnail {thumbnail.Index}: {actualTop}, expected {expectedTop}.");
                        if (thumbnail.Image == null) throw new Exception($"Missing overview thumbnail {thumbnail.Index} at offset {scroll}.");
                    }
                // Every index in the expected range must have a realized container; the message
                // lists what was realized, in order.
                if (Enumerable.Range(first, last - first + 1).Any(index => !realized.Contains(index))) throw new Exception($"Missing overview containers at offset {scroll}: {string.Join(",", realized.Order())}.");
            }
            ThumbnailList.ScrollIntoView(_thumbnails[299]); UpdateLayout(); await RenderVisibleAsync();
            GlassBackdrop.RefreshNow();
            Capture(Path.Combine(verificationDirectory, "all-pages-large-dark.png"));
            ChooseOverviewPage(299); UpdateLayout();
            if (PagesOverview.Visibility != Visibility.Collapsed || _currentPage != 299) throw new Exception("Large overview page selection failed.");
            // The large fixture carries six bookmarks, which is enough for the rail to be shown.
            if (_document.Bookmarks.Count != 6 || !SectionRail.ShouldShow || SectionRail.Visibility != Visibility.Visible) throw new Exception("Chapter minimap did not appear for a long book.");
            // A 39-page document counts as short even with two chapters, so the rail must stay
            // hidden and disabled.
            SectionRail.Configure(39, [new PdfBookmark("Start", 0, 0), new PdfBookmark("Next", 20, 0)]);
            if (SectionRail.ShouldShow || SectionRail.IsEnabled) throw new Exception("Chapter minimap appeared for a short book.");
            SectionRail.Configure(300, []);
            if (SectionRail.ShouldShow) throw new Exception("Chapter minimap appeared without chapters.");
            // The first entry has 0 and the others 1 in the third argument; chapters under a
            // single title entry must still count.
            SectionRail.Configure(300, [new PdfBookmark("Book title", 0, 0), new PdfBookmark("First", 0, 1), new PdfBookmark("Second", 150, 1)]);
            if (!SectionRail.ShouldShow) throw new Exception("Chapter minimap ignored chapters beneath a book-title root.");
            SectionRail.Configure(_document.PageCount, _document.Bookmarks);
            SectionRail.SetPage(_currentPage);
            // The top of the rail must hit the first chapter and its full height the last of the
            // six, index 5.
            if (SectionRail.ChapterAt(0) != 0 || SectionRail.ChapterAt(SectionRail.ActualHeight) != 5) throw new Exception("Chapter minimap hit testing failed.");
            // Jumps from the last page to the first chapter.
            NavigateFromRail(0);
            if (SystemParameters.ClientAreaAnimation)
            {
                await Task.Delay(60); UpdateLayout();
                // A long jump must land almost at once, already at the top 60 ms in with no eased
                // scroll running, instead of scrolling through every page between.
                if (DocumentScroll.VerticalOffset > 1 || _currentPage != 0 || _smoothScroll.IsRunning) throw new Exception("Long chapter navigation raced through intermediate pages.");
            }
            await Task.Delay(450); UpdateLayout(); await RenderVisibleAsync();
            if (Math.Abs(DocumentScroll.VerticalOffset) > 1 || _smoothScroll.IsRunning) throw new Exception("Chapter jump did not settle promptly.");
            var railCenter = SectionRail.TranslatePoint(new Point(0, SectionRail.ActualHeight / 2), ReadingScene);
            // The rail's middle must sit within 1 DIP of the reading scene's vertical centre.
            if (Math.Abs(railCenter.Y - ReadingScene.ActualHeight / 2) > 1) throw new Exception("Chapter minimap is not vertically centered.");
            // Hovering at 35% of the rail height opens a chapter preview after a short delay.
            SectionRail.HoverAt(SectionRail.ActualHeight * .35);
            await Task.Delay(180); UpdateLayout();
            if (!SectionRail.PreviewIsOpen || !SectionRail.PreviewHasBackdrop) throw new Exception("Chapter preview did not open with its frosted background.");
            Capture(Path.Combine(verificationDirectory, "chapter-minimap-dark.png"));
            var previewSurface = SectionRail.PreviewSurface;
            // The preview surface is rendered separately because the window capture is not relied
            // on to include it.
            var previewImage = new RenderTargetBitmap((int)Math.Ceiling(previewSurface.ActualWidth), (int)Math.Ceiling(previewSurface.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            previewImage.Render(previewSurface);
            var previewPng = new PngBitmapEncoder();
            previewPng.Frames.Add(BitmapFrame.Create(previewImage));
            using (var stream = File.Create(Path.Combine(verificationDirectory, "chapter-preview-dark.png"))) previewPng.Save(stream);
            SectionRail.Focus();
            // A Down key on the focused rail moves to the next chapter.
            SectionRail.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this)!, 0, Key.Down) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            await Task.Delay(450); UpdateLayout();
            // The expected offset is the top of page 50 minus 96, floored at 0, so a page top of
            // 10,000 expects 9,904 within 2 DIPs.
            if (Math.Abs(DocumentScroll.VerticalOffset - Math.Max(0, _tops![50] - 96)) > 2) throw new Exception("Keyboard chapter navigation failed.");
            ShowOverview(); UpdateLayout();
            // Opening All pages must close the preview and collapse the rail.
            if (SectionRail.PreviewIsOpen || SectionRail.Visibility != Visibility.Collapsed) throw new Exception("Chapter preview remained visible in All pages.");
            CloseOverview(); UpdateLayout();
            if (SectionRail.Visibility != Visibility.Visible) throw new Exception("Chapter minimap did not return after All pages.");
            Navigate(30, 0); UpdateLayout();
            // Hashed again because the large fixture is the file now open.
            var rotationSourceHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(_document!.FilePath)));
            RotateView(1); UpdateLayout();
            // Rotation set at page 30 must apply to every page of the 300.
            if (_viewRotation != 1 || _pages.Any(p => p.Rotation != 1)) throw new Exception("View rotation did not affect all pages.");
            Navigate(39, 0); UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            // Page 39 is nine pages from where rotation began, so it must still be in effect.
            if (_viewRotation != 1) throw new Exception("View rotation reset before moving ten pages.");
            // Page 40 is ten pages away; navigating there at a quarter of the way down the page
            // resets rotation.
            Navigate(40, .25); UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle); UpdateLayout();
            // The reset must clear rotation on every page and keep both the page and the 0.25
            // fraction within 0.01.
            if (_viewRotation != 0 || _pages.Any(p => p.Rotation != 0) || _currentPage != 40 || Math.Abs(CurrentFraction() - .25) > .01) throw new Exception("Forward ten-page rotation reset or reading-position preservation failed.");
            Navigate(30, 0); UpdateLayout();
            RotateView(-1); UpdateLayout();
            Navigate(21, 0); UpdateLayout(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            // Counterclockwise from 0 gives 3, and page 21 is only nine pages back from 30, so
            // rotation remains.
            if (_viewRotation != 3) throw new Exception("Counterclockwise view rotation reset too soon.");
            Navigate(20, 0); UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle); UpdateLayout();
            // Page 20 is ten pages back from 30, which must reset rotation too.
            if (_viewRotation != 0 || _pages.Any(p => p.Rotation != 0)) throw new Exception("Backward ten-page rotation reset failed.");
            if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(_document!.FilePath))) != rotationSourceHash) throw new Exception("Temporary view rotation modified the source PDF.");
            Navigate(0, 0); UpdateLayout();
            var scrollAnchor = new Point(ReadingScene.ActualWidth / 2, ReadingScene.ActualHeight / 2);
            // Start reports whether auto-scroll began, and the anchor overlay must become visible.
            if (!_autoScroll.Start(scrollAnchor) || AutoScrollOverlay.Visibility != Visibility.Visible) throw new Exception("Middle-click auto-scroll did not show its anchor.");
            _autoScroll.Step(scrollAnchor, .05); UpdateLayout();
            // A pointer on the anchor lies inside the dead zone, so one step must not move the
            // document.
            if (DocumentScroll.VerticalOffset != 0) throw new Exception("Auto-scroll moved inside its dead zone.");
            // Twelve steps with the pointer 100 DIPs below the anchor must scroll down.
            for (var i = 0; i < 12; i++) { _autoScroll.Step(scrollAnchor + new Vector(0, 100), .04); UpdateLayout(); }
            if (DocumentScroll.VerticalOffset <= 0) throw new Exception("Auto-scroll did not move downward.");
            var reverseProbeOffset = DocumentScroll.VerticalOffset;
            // Twenty steps with the pointer 100 DIPs above the anchor must bring the offset back
            // below where reversal began.
            for (var i = 0; i < 20; i++) { _autoScroll.Step(scrollAnchor + new Vector(0, -100), .04); UpdateLayout(); }
            if (DocumentScroll.VerticalOffset >= reverseProbeOffset) throw new Exception("Auto-scroll did not reverse upward.");
            // Escape sent through the window's key handler must stop auto-scroll and hide its
            // overlay.
            Window_KeyDown(this, new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this)!, 0, Key.Escape) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            if (_autoScroll.IsActive || AutoScrollOverlay.Visibility != Visibility.Collapsed) throw new Exception("Escape did not stop auto-scroll.");
            _autoScroll.Start(scrollAnchor);
            // A middle-button press raised on the window while auto-scroll runs must stop it.
            RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Middle) { RoutedEvent = Mouse.PreviewMouseDownEvent });
            if (_autoScroll.IsActive) throw new Exception("Second wheel click did not stop auto-scroll.");
            _autoScroll.Start(scrollAnchor);
            // Page navigation and opening the overview must each stop auto-scroll as well.
            Navigate(1, 0); UpdateLayout();
            if (_autoScroll.IsActive) throw new Exception("Page navigation did not stop auto-scroll.");
            _autoScroll.Start(scrollAnchor);
            ShowOverview(); UpdateLayout();
            if (_autoScroll.IsActive) throw new Exception("All pages did not stop auto-scroll.");
            CloseOverview(); UpdateLayout();
            Navigate(299, 0); UpdateLayout();
            // Rotating at the last page sets up a check that Go to Top clears rotation too, since
            // the top is far more than ten pages away.
            RotateView(1); UpdateLayout();
            var beforeGoTop = DocumentScroll.VerticalOffset;
            GoToTop_Click(this, new RoutedEventArgs());
            if (SystemParameters.ClientAreaAnimation)
            {
                await Task.Delay(60); UpdateLayout();
                // Only when animating, 60 ms in the offset must be between 0 and where it started.
                if (DocumentScroll.VerticalOffset <= 0 || DocumentScroll.VerticalOffset >= beforeGoTop) throw new Exception("Go to Top did not interpolate smoothly.");
            }
            await Task.Delay(700); UpdateLayout();
            // After the scroll settles the offset must be at 0, no animation running, the Go to
            // Top button collapsed and rotation cleared.
            if (Math.Abs(DocumentScroll.VerticalOffset) > 1 || _smoothScroll.IsRunning || GoToTopButton.Visibility != Visibility.Collapsed || _viewRotation != 0) throw new Exception("Smooth Go to Top did not finish, including the temporary rotation reset.");
            var linkFixture = Path.Combine(verificationDirectory, "links-ui.pdf");
            SmokeTests.CreateFixture(linkFixture, links: true);
            await OpenFileAsync(linkFixture); UpdateLayout();
            // Links are fetched and assigned to the page by hand so following one does not depend
            // on any pointer input.
            var links = _document.GetLinks(0);
            _pages[0].SetLinks(links);
            // The fixture's internal link is expected to lead to page 1.
            var internalLink = links.First(link => link.Page.HasValue);
            _pages[0].FollowLink(internalLink);
            UpdateLayout();
            if (_currentPage != 1) throw new Exception("Clicking an internal link did not navigate.");
            var previousStyle = WindowStyle;
            var previousState = WindowState;
            // Left and Top are recorded too, but only width and height are compared after leaving
            // fullscreen.
            var previousBounds = new Rect(Left, Top, Width, Height);
            SetFullscreen(true); UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            // Fullscreen means no window style, a maximised state and the fullscreen flag set.
            if (WindowStyle != WindowStyle.None || WindowState != WindowState.Maximized || !_fullscreen) throw new Exception("Fullscreen did not hide the native title bar.");
            SetFullscreen(false); UpdateLayout();
            // Leaving fullscreen must restore the previous style and state and the size within 1
            // DIP.
            if (_fullscreen || WindowStyle != previousStyle || WindowState != previousState || Math.Abs(Width - previousBounds.Width) > 1 || Math.Abs(Height - previousBounds.Height) > 1) throw new Exception("Fullscreen did not restore the previous window.");
            // Reopening the large fixture supplies enough pages for Book view spreads.
            await OpenFileAsync(large);
            Width = 1200; Height = 820; UpdateLayout();
            Navigate(2, 0); BookView_Click(this, new RoutedEventArgs()); UpdateLayout();
            // Page 0 stands alone as the cover while pages 1 and 2 share a row top, and exactly
            // one spread is visible.
            if (!_bookMode || !_pageRowsPaired || !Equals(BookViewButton.Tag, "Active") || _tops![1] != _tops[2] || PageStack.Children.OfType<BookSpread>().Count(spread => spread.Visibility == Visibility.Visible) != 1) throw new Exception("Book view cover or page pairing failed.");
            if (_currentPage != 2) throw new Exception("Book toggle lost reading position.");
            if (_bookRailVisible || SectionRail.IsHitTestVisible) throw new Exception("Book rail should start hidden.");
            // A point 20 DIPs above the scene's bottom edge lies in the region that reveals the
            // book rail after a delay.
            TrackBookRail(new Point(ReadingScene.ActualWidth / 2, ReadingScene.ActualHeight - 20));
            await Task.Delay(800);
            if (!_bookRailVisible) throw new Exception("Book rail did not reveal on entering the bottom region.");
            TrackBookRail(new Point(400, 300));
            await Task.Delay(600);
            // Leaving the bottom region keeps the rail visible while its hide timer runs.
            if (!_bookRailVisible || !_bookRailHideTimer.IsEnabled) throw new Exception("Book rail did not remain visible after leaving.");
            TrackBookRail(new Point(ReadingScene.ActualWidth / 2, ReadingScene.ActualHeight - 20));
            // Returning to the bottom region must stop the pending hide.
            if (_bookRailHideTimer.IsEnabled) throw new Exception("Re-entering the bottom region did not cancel hiding.");
            // The rail is shown explicitly so navigating from it to page 150 is allowed.
            SetBookRailVisible(true); NavigateFromRail(150);
            if (_currentPage != 150) throw new Exception("Book rail did not change spreads.");
            Navigate(2, 0); SetBookRailVisible(false);
            // Book view must run fullscreen with a horizontal rail along the bottom.
            if (!_fullscreen || !SectionRail.Horizontal || SectionRail.VerticalAlignment != VerticalAlignment.Bottom) throw new Exception("Book view did not enter fullscreen with bottom navigation.");
            if (!_toolbarHidden) throw new Exception("Book mode must start with the toolbar hidden.");
            // A point 2 DIPs from the top counts as the top edge and reveals the toolbar.
            TrackBookToolbar(new Point(ReadingScene.ActualWidth / 2, 2));
            await Task.Delay(450); UpdateLayout();
            if (_toolbarHidden || GlassShell.Visibility != Visibility.Visible || !_toolbarHideTimer.IsEnabled) throw new Exception("Top-edge toolbar reveal failed.");
            TrackBookToolbar(new Point(500, 300));
            // Moving away from the top edge must leave the hide timer running.
            if (!_toolbarHideTimer.IsEnabled) throw new Exception("Leaving top edge cancelled the eight-second toolbar timer.");
            ToggleToolbar_Click(this, new RoutedEventArgs());
            await Task.Delay(450); UpdateLayout();
            // Hiding uses Hidden rather than Collapsed, so the toolbar keeps its layout space.
            if (!_toolbarHidden || GlassShell.Visibility != Visibility.Hidden) throw new Exception("T toolbar hide failed.");
            Capture(Path.Combine(verificationDirectory, "book-toolbar-hidden.png"));
            ToggleToolbar_Click(this, new RoutedEventArgs());
            await Task.Delay(450); UpdateLayout();
            // Two facing pages plus a 16-DIP gap must fit within the viewport width less 60 DIPs.
            if (_pages[1].Width + _pages[2].Width + 16 > DocumentScroll.ViewportWidth - 60) throw new Exception("Book spread exceeds the viewport.");
            await RenderVisibleAsync(); UpdateLayout();
            Capture(Path.Combine(verificationDirectory, "book-view-dark.png"));
            var turnSpread = PageStack.Children.OfType<BookSpread>().Single(spread => spread.Visibility == Visibility.Visible);
            // Pressing 2 DIPs inside the right edge, 70% down, must start a forward turn.
            if (!turnSpread.BeginTurn(new Point(turnSpread.ActualWidth - 2, turnSpread.ActualHeight * .7))) throw new Exception("Book edge did not start a turn.");
            // Pressing alone must not move the leaf or change the facing page's opacity.
            if (_pages[2].Opacity != 1 || turnSpread.TurnProgress != 0) throw new Exception("Pressing the edge revealed the next page before dragging.");
            // Dragging the corner in by 80% of a page width must give a turn progress of at least
            // 0.3.
            turnSpread.DragTo(new Point(turnSpread.ActualWidth - _pages[2].ActualWidth * .8, turnSpread.ActualHeight * .55));
            if (turnSpread.TurnProgress < .3 || _pages[2].Opacity != 1) throw new Exception("Book leaf did not follow the drag.");
            await Task.Delay(100); UpdateLayout();
            Capture(Path.Combine(verificationDirectory, "book-drag-dark.png"));
            // FinishTurn(false) cancels; the 320 ms wait lets the leaf settle back to page 2.
            turnSpread.FinishTurn(false); await Task.Delay(320);
            if (_currentPage != 2 || turnSpread.IsTurning || _pages[2].Opacity != 1) throw new Exception("Cancelled book turn did not settle back.");
            turnSpread.BeginTurn(new Point(turnSpread.ActualWidth - 2, turnSpread.ActualHeight * .7));
            // Dragging by 1.2 page widths carries the leaf past the spine before the turn is
            // completed.
            turnSpread.DragTo(new Point(turnSpread.ActualWidth - _pages[2].ActualWidth * 1.2, turnSpread.ActualHeight * .55));
            turnSpread.FinishTurn(true); await Task.Delay(320); UpdateLayout();
            // A completed forward turn from the 1–2 spread must land on page 3.
            if (_currentPage != 3 || turnSpread.IsTurning) throw new Exception("Completed drag did not advance the spread.");
            Navigate(2, 0); Next_Click(this, new RoutedEventArgs());
            if (_currentPage != 3) throw new Exception("Book next-spread navigation failed.");
            Previous_Click(this, new RoutedEventArgs());
            // Spreads pair 1–2 and 3–4, so Previous from 3 lands on 1.
            if (_currentPage != 1) throw new Exception("Book previous-spread navigation failed.");
            Navigate(2, 0);
            var backTurnSpread = PageStack.Children.OfType<BookSpread>().Single(spread => spread.Visibility == Visibility.Visible);
            // Pressing 2 DIPs from the left edge with false for the last argument must start a
            // backward turn.
            if (!backTurnSpread.BeginTurn(new Point(2, backTurnSpread.ActualHeight * .7), false)) throw new Exception("Left book edge did not start a backward turn.");
            backTurnSpread.DragTo(new Point(_pages[1].ActualWidth * 1.2, backTurnSpread.ActualHeight * .55));
            backTurnSpread.FinishTurn(true); await Task.Delay(320); UpdateLayout();
            // A completed backward turn from the first spread returns to the cover, page 0.
            if (_currentPage != 0) throw new Exception("Backward drag did not return to the cover.");
            SetFullscreen(false); Navigate(2, 0); Width = 900; UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            UpdateLayout();
            // Leaving fullscreen at 900 DIPs wide is too narrow for spreads, so pages 1 and 2 must
            // stop sharing a row.
            if (_pageRowsPaired || _tops![1] == _tops[2]) throw new Exception("Book narrow-window fallback failed.");
            Width = 1200; UpdateLayout();
            // Widening back to 1200 must pair the pages again and keep page 2.
            if (!_pageRowsPaired || _currentPage != 2) throw new Exception("Book spread restoration failed.");
            BookView_Click(this, new RoutedEventArgs()); UpdateLayout();
            // Leaving Book view must unpair rows and keep page 2.
            if (_bookMode || _pageRowsPaired || _currentPage != 2 || _tops[1] == _tops[2]) throw new Exception("Leaving Book view lost the normal layout or reading position.");
            Navigate(2, 0);
            await GoHomeAsync(); UpdateLayout();
            // Going home must close the document, show the welcome screen, collapse the toolbar
            // and leave fullscreen.
            if (_document != null || Welcome.Visibility != Visibility.Visible || GlassShell.Visibility != Visibility.Collapsed || _fullscreen) throw new Exception("Home navigation did not reset the reader.");
            await OpenFileAsync(large); UpdateLayout();
            // Reopening must restore page 2 at the 50% opening zoom.
            if (_currentPage != 2 || ZoomLabel.Text != "50%") throw new Exception("Home navigation lost position or opening zoom.");
            RememberPosition(); _settings.Save();
            passed = true;
            File.WriteAllText(Path.Combine(verificationDirectory, "ui-result.txt"), "PASS: light/dark welcome and viewer; page navigation; fit page; zoom; search; search navigation; text selection; bookmark and thumbnail navigation; reading position; fit width; whole-PDF view rotation and ten-page reset; PDF metadata and information dialog; compact layout; history clearing; 300-page navigation; local settings; embedded Figtree; document icon; requested palettes; centered uniform matte toolbar; soft blurred edges; 10-pixel scrollbar tracks with 8-pixel rounded handles; button-label contrast; smooth scroll and cancellation; All pages overview; virtualized thumbnail grid; page selection; section rail; Hugeicons; clickable website/internal PDF links; fullscreen and window restoration; Book view, page dragging/cancellation, edge cursors, toolbar and rail visibility, 50% PDF opening zoom, 80% Book mode, home navigation and reading-position restoration.");
        }
        catch (Exception error)
        {
            // The failure report goes beside the executable, not into the verification folder, and
            // ToString includes the stack trace.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "ui-failure.txt"), error.ToString());
        }
        finally
        {
            Close();
            // Exit code 0 marks a pass and 1 a failure, for whatever launched the check.
            Application.Current.Shutdown(passed ? 0 : 1);
        }
    }
}
