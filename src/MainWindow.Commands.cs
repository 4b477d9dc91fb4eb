/*
 * Handles the window's commands: printing a page range, the welcome screen's recent-documents list
 * and menu, drag-and-drop opening, the drawn caption and fullscreen switching, closing the current
 * document, keyboard shortcuts and saving state on close. Printing sets the shared _busy flag, and
 * the key, drag, home and close paths check it and stand aside while it is set. Entering
 * fullscreen records the windowed state and bounds, and both leaving fullscreen and closing the
 * window read them back. Both teardown paths call RememberPosition before the document is
 * released, because the position can only be stored while _document is still set.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;

namespace PDFX;

public partial class MainWindow : Window
{
	/// <summary>
	/// The dialog uses 1-based page numbers and the paginator uses 0-based inclusive indexes, and
	/// without a user range every page is printed. For a 10-page document and a range of 3 to 20,
	/// first becomes 2 and last is clamped from 19 to 9, so 8 pages are sent.
	/// </summary>
	private void Print_Click(object sender, RoutedEventArgs e)
	{
		if (_document is null || _busy || !_document.CanPrint) return;
		PrintDialog dialog = new()
		{
			UserPageRangeEnabled = true, MinPage = 1, MaxPage = (uint)_document.PageCount,
			PageRange = new PageRange(1, _document.PageCount)
		};
		if (dialog.ShowDialog() != true) return;
		int first = dialog.PageRangeSelection == PageRangeSelection.UserPages
			? dialog.PageRange.PageFrom - 1 : 0;
		int last = dialog.PageRangeSelection == PageRangeSelection.UserPages
			? dialog.PageRange.PageTo - 1 : _document.PageCount - 1;
		// Clamping last to at least first turns a reversed range, such as 5 to 2, into the single
		// page at index 4.
		first = Math.Clamp(first, 0, _document.PageCount - 1);
		last = Math.Clamp(last, first, _document.PageCount - 1);
		// The other handlers refuse to act while _busy is set. The finally block clears it, hides
		// the overlay and schedules a render in every outcome.
		_busy = true;
		BusyOverlay.Visibility = Visibility.Visible;
		BusyLabel.Text = "Sending pages to the printer…";
		try
		{
			// The page size comes from the printer's oriented media size when it reports one, and
			// from the dialog's printable area otherwise. The imageable rectangle likewise falls
			// back to the whole printable area at the origin.
			PrintCapabilities? capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
			PageImageableArea? area = capabilities.PageImageableArea;
			double pageWidth = capabilities.OrientedPageMediaWidth ?? dialog.PrintableAreaWidth;
			double pageHeight = capabilities.OrientedPageMediaHeight ?? dialog.PrintableAreaHeight;
			Rect imageArea = area is null
				? new Rect(0, 0, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight)
				: new Rect(area.OriginWidth, area.OriginHeight, area.ExtentWidth, area.ExtentHeight);
            // The file name is passed as the print job's description.
            dialog.PrintDocument(new PdfPaginator(_document, new Size(pageWidth, pageHeight), imageArea, first, last),
 _state.FileName);
			// Both ends of the range are inclusive, hence the +1.
			_state.Status = $"Sent {last - first + 1} pages to the printer";
		}
		catch (Exception error) when (error is System.Printing.PrintSystemException or IOException or InvalidOperationException)
		{
			// Printing, I/O and invalid-operation failures are shown here as a warning. Any other
			// exception propagates, though the finally block still runs.
			MessageBox.Show(this, error.Message, "Printing failed", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
		finally { _busy = false; BusyOverlay.Visibility = Visibility.Collapsed; ScheduleRender(); }
	}

	/// <summary>
	/// Sizes are refreshed before binding so each entry shows its current file size. ToList hands
	/// the list a snapshot, so later changes to Recent appear only after another call.
	/// </summary>
	private void RefreshRecent()
	{
		foreach (RecentFile recent in _settings.Value.Recent) recent.RefreshFileSize();
		RecentList.ItemsSource = _settings.Value.Recent.ToList();
		NoRecent.Visibility = _settings.Value.Recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// The menu is rebuilt from the current Recent list on each click. Each handler captures its
	/// own entry, so every item opens its own path, and an empty list gets a single disabled
	/// placeholder.
	/// </summary>
	private void Recent_Click(object sender, RoutedEventArgs e)
	{
		ContextMenu menu = Menu();
		foreach (RecentFile recent in _settings.Value.Recent)
		{
			MenuItem item = new() { Header = recent.Name, ToolTip = recent.Path };
			item.Click += async (_, _) => await OpenFileAsync(recent.Path);
			menu.Items.Add(item);
		}
		if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "No recent documents", IsEnabled = false });
		menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
	}

    /// <summary>
    /// For a 600px scene the formula gives 80 + 100 × 0.4 = 120. At 800px it gives 200, which is
    /// clamped to 196.
    /// </summary>
    private void UpdateWelcomeListLayout()
	{
		// Nothing is sized until the scene has been laid out.
		if (ReadingScene.ActualHeight <= 0) return;
        // 80 at the minimum window, growing to 196 as it gets taller, reserving
		// enough below for the recent list to end 12px above the version footer.
		OpeningDots.Height = Math.Clamp(80 + (ReadingScene.ActualHeight - 500) * 0.4, 80, 196);
		// The bottom margin is the dots height, less the space already taken by the welcome
		// panel's bottom margin and by the footer, plus 12, and never less than 16. The fade is
		// then recomputed because the list's height has changed.
		double bottom = Math.Max(16, OpeningDots.Height - Welcome.Margin.Bottom
			- WelcomeFooter.ActualHeight - WelcomeFooter.Margin.Top + 12);
		RecentList.Margin = new Thickness(0, 20, 0, bottom);
		UpdateRecentFade();
	}

	/// <summary>
	/// Size and scroll changes both recompute the fade, since either can change whether more
	/// content lies below.
	/// </summary>
	private void RecentList_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateRecentFade();

    private void RecentList_ScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateRecentFade();

	/// <summary>
	/// The mask is dropped in four cases: no scroll viewer is found, the list has no height yet,
	/// nothing scrolls, or the view is within 0.01 of the end. The tolerance absorbs fractional
	/// offsets.
	/// </summary>
	private void UpdateRecentFade()
	{
		ScrollViewer? viewer = FindVisual<ScrollViewer>(RecentList);
		if (viewer is null || RecentList.ActualHeight <= 0 || viewer.ScrollableHeight <= 0
			|| viewer.VerticalOffset >= viewer.ScrollableHeight - 0.01)
		{
			RecentList.OpacityMask = null;
			return;
		}
		// Fade the list out over its last 48px while more content lies below.
		LinearGradientBrush brush = new()
		{
			StartPoint = new Point(0, 0), EndPoint = new Point(0, 1)
		};
		brush.GradientStops.Add(new GradientStop(Colors.Black, 0));
		// For a list 240 high, the opaque part ends at 1 - 48/240 = 0.8. A list shorter than 48
		// starts fading from the top.
		brush.GradientStops.Add(new GradientStop(Colors.Black,
			Math.Max(0, 1 - 48.0 / RecentList.ActualHeight)));
		brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
		// Freezing makes the brush unmodifiable, which suits it because a new brush is built on
		// every update.
		brush.Freeze();
		RecentList.OpacityMask = brush;
	}

	/// <summary>
	/// The press point lets the mouse-up handler tell a click from a drag.
	/// </summary>
	private void Recent_MouseDown(object sender, MouseButtonEventArgs e) => _recentPressPoint = e.GetPosition(RecentList);

	private async void Recent_MouseUp(object sender, MouseButtonEventArgs e)
	{
		// The press point is cleared at once so an unmatched mouse-up cannot reuse an old press. A
		// pointer that moved further than the system drag distance counts as a drag and opens
		// nothing.
		Point? start = _recentPressPoint;
		_recentPressPoint = null;
		if (start is null || (e.GetPosition(RecentList) - start.Value).Length > SystemParameters.MinimumHorizontalDragDistance) return;
		// ContainerFromElement walks up from the element under the pointer to its ListBoxItem, so
		// clicks on blank list space are ignored.
		if (e.OriginalSource is DependencyObject source
			&& ItemsControl.ContainerFromElement(RecentList, source) is ListBoxItem { DataContext: RecentFile recent })
		{
			e.Handled = true;
			await OpenFileAsync(recent.Path);
		}
	}

	private async void Recent_KeyDown(object sender, KeyEventArgs e)
	{
		// Enter opens the selected entry, the keyboard counterpart of a click.
		if (e.Key == Key.Enter && RecentList.SelectedItem is RecentFile recent)
		{
			e.Handled = true;
			await OpenFileAsync(recent.Path);
		}
	}

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
	{
		// Turning off _recordHistory keeps RememberPosition from adding the open document back for
		// the rest of the session. The emptied list is saved at once and the welcome list is
		// redrawn.
		_recordHistory = false;
		_settings.Value.Recent.Clear();
		_settings.Save();
		RefreshRecent();
	}

    private void RememberPosition()
	{
		// The page and the value of CurrentFraction() are stored for the file only while a
		// document is open and history is on.
		if (_document is not null && _recordHistory) _settings.Remember(_document.FilePath, _currentPage, CurrentFraction());
	}

	private void Window_DragOver(object sender, DragEventArgs e)
	{
		// The copy effect appears only when the window is idle and at least one dropped path is a
		// supported type. Marking the event handled stops further handlers from changing the
		// effect.
		e.Effects = !_busy && e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Any(DocumentLoader.IsSupported)
			? DragDropEffects.Copy : DragDropEffects.None;
		e.Handled = true;
	}

	private async void Window_Drop(object sender, DragEventArgs e)
	{
		// Only the first supported path is opened; the others are ignored.
		if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.FirstOrDefault(DocumentLoader.IsSupported) is { } path) await OpenFileAsync(path);
	}

    private void ConfigureCaption()
	{
		// On OS builds below 22000 the window draws its own caption. The standard frame is
		// removed, and WindowChrome supplies a 32px drag area and a 6px resize border to match the
		// caption row set in UpdateCaption. Later builds return here and keep the system frame.
		_customCaption = Environment.OSVersion.Version.Build < 22000;
		if (!_customCaption) return;
		_captionChrome = new WindowChrome
		{
			CaptionHeight = 32, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0),
			CornerRadius = new CornerRadius(12), UseAeroCaptionButtons = false
		};
		WindowStyle = WindowStyle.None;
		WindowChrome.SetWindowChrome(this, _captionChrome);
		UpdateCaption();
	}

	private void UpdateCaption()
	{
		// The drawn caption and its 32px row show only with the custom caption outside fullscreen.
		// The 8px surface inset applies only when that caption is shown and the window is
		// maximized, and the maximize button's glyph follows the window state.
		ModernCaption.Visibility = _customCaption && !_fullscreen ? Visibility.Visible : Visibility.Collapsed;
		CaptionRow.Height = new GridLength(_customCaption && !_fullscreen ? 32 : 0);
		WindowSurface.Margin = new Thickness(_customCaption && !_fullscreen && WindowState == WindowState.Maximized ? 8 : 0);
		MaximizeCaptionButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
	}

	private void Minimize_Click(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);

	private void Maximize_Click(object sender, RoutedEventArgs e)
	{
		if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
		else SystemCommands.MaximizeWindow(this);
	}

    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

	private void Fullscreen_Click(object sender, RoutedEventArgs e) => SetFullscreen(!_fullscreen);

	/// <summary>
	/// Entering fullscreen records the state and bounds first. When the window is not Normal it
	/// takes RestoreBounds, because that property holds the normal-state bounds.
	/// </summary>
	private void SetFullscreen(bool enabled)
	{
		if (_fullscreen == enabled) return;
		_smoothScroll.Stop();
		if (enabled)
		{
			_windowedState = WindowState;
			_windowedBounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
			_fullscreen = true;
			// The window drops to Normal before its chrome and border are removed, and it is
			// maximized only afterwards, so the maximized size is taken with the borderless style.
			WindowState = WindowState.Normal;
			WindowChrome.SetWindowChrome(this, null);
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			WindowState = WindowState.Maximized;
		}
		else
		{
			// Leaving fullscreen first restores the style, chrome and resizing. It then sets the
			// saved bounds while the window is Normal, so they apply to the restored window, and
			// only then returns to the saved state. The theme is reapplied after the style change.
			_fullscreen = false;
			WindowState = WindowState.Normal;
			WindowStyle = _customCaption ? WindowStyle.None : WindowStyle.SingleBorderWindow;
			if (_customCaption) WindowChrome.SetWindowChrome(this, _captionChrome);
			ResizeMode = ResizeMode.CanResize;
			Left = _windowedBounds.Left; Top = _windowedBounds.Top; Width = _windowedBounds.Width; Height = _windowedBounds.Height;
             WindowState = _windowedState;
            WindowTheme.Apply(this, PaletteIsDark);
		}
		// In both directions the caption, corners, fullscreen button, backdrop and rendering are
		// then refreshed.
		UpdateCaption();
		WindowTheme.RoundCorners(this);
		FullscreenButton.Tag = enabled ? "Active" : null;
		FullscreenTooltipLabel.Text = enabled ? "Exit fullscreen" : "Fullscreen";
		GlassBackdrop.RequestRefresh();
		ScheduleRender();
	}

	/// <summary>
	/// The order matters. The position is remembered and saved while _document is still set. Timers
	/// and search stop before the state they act on is cleared. Fullscreen is left before the view
	/// is reset.
	/// </summary>
	private async Task GoHomeAsync()
	{
		if (_busy || _document is null) return;
		RememberPosition();
		_settings.Save();
		_autoScroll.Stop();
		_smoothScroll.Stop();
		_renderTimer.Stop();
		_saveTimer.Stop();
		_toolbarHideTimer.Stop();
		_searchCancel?.Cancel();
		_layoutVersion++;
		CloseOverview();
		CloseSearch_Click(this, new RoutedEventArgs());
		CloseInformation();
		SetSidebar(false);
		SetBookRailVisible(false);
		foreach (BookSpread spread in PageStack.Children.OfType<BookSpread>()) spread.CancelTurn();
		_bookMode = false;
		if (_fullscreen) SetFullscreen(false);
		// The document is detached from the window first, so nothing on the UI thread reaches it
		// during teardown. It is disposed on the thread pool once the welcome screen is back.
		PdfDocument old = _document;
        _document = null;
        _pageRowsPaired = false;
		_pages.Clear();
		_tops.Clear();
		_thumbnails.Clear();
		PageStack.Children.Clear();
		ThumbnailList.ItemsSource = null;
		BookmarkList.ItemsSource = null;
		DocumentScroll.Visibility = Visibility.Collapsed;
		GlassShell.Visibility = Visibility.Collapsed;
		SectionRail.Visibility = Visibility.Collapsed;
		BookRailFade.Visibility = Visibility.Collapsed;
		GoToTopButton.Visibility = Visibility.Collapsed;
		DocumentTools.IsEnabled = false;
		_toolbarHidden = false;
		_currentPage = 0;
		_selectedText = "";
		_matches.Clear();
		Title = "PDFX";
		_state.FileName = "";
		_state.Status = "Ready";
		Welcome.Visibility = Visibility.Visible;
		RefreshRecent();
		Keyboard.ClearFocus();
		await Task.Run(old.Dispose);
	}

	/// <summary>
	/// The checks run in order and the first match returns, so each press of Escape closes one
	/// layer. The layers, in order, are autoscroll, the Information panel, the zoom popup,
	/// fullscreen, the search bar, the pages overview and the sidebar.
	/// </summary>
	private async void Window_KeyDown(object sender, KeyEventArgs e)
	{
		// With Alt held, WPF reports Key.System and puts the real key in SystemKey. Alt+H is
		// checked first so it works in any state, and key repeats are ignored.
		if ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.H
			&& Keyboard.Modifiers == ModifierKeys.Alt)
		{
			e.Handled = true;
			if (!e.IsRepeat) await GoHomeAsync();
			return;
		}
		if (_autoScroll.IsActive)
		{
			// Any key stops autoscroll, but only Escape is consumed; other keys go on to the
			// checks below.
			_autoScroll.Stop();
			// Escape only ends autoscroll here.
			if (e.Key == Key.Escape) { e.Handled = true; return; }
		}
		if (e.Key == Key.F11) { SetFullscreen(!_fullscreen); e.Handled = true; return; }
		// I toggles the Information panel, unless a text field has focus while the panel is closed.
		if (e.Key == Key.I && Keyboard.Modifiers == 0
			&& (InformationOverlay.Visibility == Visibility.Visible
				|| Keyboard.FocusedElement is not (TextBox or PasswordBox)))
		{
			if (!e.IsRepeat) Information_Click(this, new RoutedEventArgs());
			e.Handled = true;
			return;
		}
		// With the panel open, Escape dismisses it too.
		if (e.Key == Key.Escape && InformationOverlay.Visibility == Visibility.Visible)
		{
			CloseInformation();
			e.Handled = true;
			return;
		}
		// Likewise, Escape dismisses the zoom popup.
		if (e.Key == Key.Escape && ZoomPopup.IsOpen)
		{
			ZoomPopup.IsOpen = false;
			e.Handled = true;
			return;
		}
		// The focused page rail handles its own plain keys.
		if (Keyboard.FocusedElement == SectionRail && Keyboard.Modifiers == 0) return;
		// The focused zoom slider keeps its own plain keys.
		if (ZoomPopup.IsOpen && Keyboard.FocusedElement == ZoomSlider
			&& Keyboard.Modifiers == 0) return;
		// Escape leaves fullscreen.
		if (e.Key == Key.Escape && _fullscreen)
		{
			SetFullscreen(false);
			e.Handled = true;
			return;
		}
		// T hides or shows the toolbars.
		if (e.Key == Key.T && Keyboard.Modifiers == 0 && _document is not null
			&& Keyboard.FocusedElement is not (TextBox or PasswordBox))
		{
			if (!e.IsRepeat) ToggleToolbar_Click(this, new RoutedEventArgs());
			e.Handled = true;
			return;
		}
		// HasFlag also matches Control combined with other modifiers, so Ctrl+Shift+R reaches the
		// rotate case.
		bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
		if (e.Key == Key.K && control)
		{
			Theme_Click(this, new RoutedEventArgs());
			e.Handled = true;
			return;
		}
		if (e.Key == Key.O && control)
		{
			e.Handled = true;
			await ChooseFileAsync();
			return;
		}
		// Escape closes the search bar, the pages overview or the sidebar, whichever is open.
		if (e.Key == Key.Escape && SearchBar.Visibility == Visibility.Visible)
		{
			CloseSearch_Click(this, new RoutedEventArgs());
			e.Handled = true;
			return;
		}
		if (e.Key == Key.Escape && PagesOverview.Visibility == Visibility.Visible)
		{
			CloseOverview();
			e.Handled = true;
			return;
		}
		if (e.Key == Key.Escape && Sidebar.Visibility == Visibility.Visible)
		{
			SetSidebar(false);
			e.Handled = true;
			return;
		}
		// The shortcuts below need an open document and an idle window.
		if (_document is null || _busy) return;
		if (control)
		{
			switch (e.Key)
			{
				case Key.G: ShowOverview(); break;
				case Key.F: Find_Click(this, new RoutedEventArgs()); break;
				case Key.P: Print_Click(this, new RoutedEventArgs()); break;
				// Ctrl+C is left to a focused text field. Elsewhere it copies the selection, but
				// only when the document allows copying.
				case Key.C when Keyboard.FocusedElement is not (TextBox or PasswordBox):
					if (_document.CanCopy && !string.IsNullOrEmpty(_selectedText))
					{ Clipboard.SetText(_selectedText); _state.Status = "Copied selected text"; }
					break;
				// Zooming in by 1.2 and out by 1/1.2 cancel out, so one step each way returns to
				// the same zoom.
				case Key.Add or Key.OemPlus: Zoom(1.2); break;
				case Key.Subtract or Key.OemMinus: Zoom(1 / 1.2); break;
				case Key.B: BookView_Click(this, new RoutedEventArgs()); break;
			case Key.R: RotateView(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1, false); break;
				case Key.D0 or Key.NumPad0: FitPage_Click(this, new RoutedEventArgs()); break;
				case Key.D1 or Key.NumPad1: FitWidth_Click(this, new RoutedEventArgs()); break;
				case Key.Home: Navigate(0); break;
				case Key.End: Navigate(_document.PageCount - 1); break;
				// Other Control combinations return unhandled.
				default: return;
			}
			e.Handled = true;
		}
		else if (e.Key == Key.F3)
		{
			// F3 moves to the next match and Shift+F3 to the previous one.
			await MoveMatchAsync(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
			e.Handled = true;
		}
		else if (Keyboard.FocusedElement is not (TextBox or PasswordBox))
		{
			// Plain navigation keys, left alone while a text field has focus.
			if (e.Key == Key.PageDown) { Navigate(AdjacentPage(1)); e.Handled = true; }
			else if (e.Key == Key.PageUp) { Navigate(AdjacentPage(-1)); e.Handled = true; }
			else if (_bookMode && e.Key == Key.Right) { Navigate(AdjacentPage(1)); e.Handled = true; }
			else if (_bookMode && e.Key == Key.Left) { Navigate(AdjacentPage(-1)); e.Handled = true; }
			else if (e.Key == Key.Down) { _smoothScroll.By(0, 64); e.Handled = true; }
			else if (e.Key == Key.Up) { _smoothScroll.By(0, -64); e.Handled = true; }
		}
	}

	private void Window_Closing(object sender, CancelEventArgs e)
	{
		// Closing is refused while the window is busy, for example during printing.
		if (_busy)
		{
			e.Cancel = true;
			return;
		}
		_zoomIdleTimer.Stop();
		CancelZoomReset();
		_closed = true;
		_autoScroll.Dispose();
		_smoothScroll.Dispose();
		_overviewSmooth?.Dispose();
		_searchCancel?.Cancel();
		_renderTimer.Stop();
		_saveTimer.Stop();
		SystemEvents.UserPreferenceChanged -= SystemThemeChanged;
		RememberPosition();
		// In fullscreen, the saved size and maximized flag come from the state recorded on entry
		// rather than from the fullscreen window.
		Rect bounds = _fullscreen ? _windowedBounds : RestoreBounds;
		_settings.Value.Width = bounds.Width;
		_settings.Value.Height = bounds.Height;
		_settings.Value.Maximized = (_fullscreen ? _windowedState : WindowState) == WindowState.Maximized;
		_settings.Save();
		// The document is disposed only after its position has been remembered and the settings
		// saved.
		_document?.Dispose();
	}
}
