/*
 * Shows one rendered PDF page as an image with two click-through overlay canvases, one for search
 * hits and one for the text selection, and turns mouse input into link clicks or drag-selection.
 * Page positions are kept as 0..1 fractions of the unrotated page: Normalize maps a display point
 * into that space, and DisplayRect maps stored rectangles back out for drawing. On a selection
 * drag, the press starts a background hit test for the anchor character, later moves and the
 * release hit-test the focus, and the document's range fills _selectedRects, which Paint redraws.
 * PageTurnFeedback supplies hand cursors, built at runtime as in-memory cursor files, and a
 * page-turn sound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PDFX;

internal static class PageTurnFeedback {
	static readonly Cursor BlackHand = CreateCursor(false, false);
	static readonly Cursor WhiteHand = CreateCursor(false, true);
	static readonly Cursor BlackGrab = CreateCursor(true, false);
	static readonly Cursor WhiteGrab = CreateCursor(true, true);
	static readonly SoundPlayer Player = new(Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Sounds/PageTurn3.wav")).Stream);

	/// <summary>
	/// On a dark background (dark true) the white cursor is returned so it stays visible; closed
	/// picks the grab shape over the open hand.
	/// </summary>
	internal static Cursor Hand(bool dark, bool closed = false) => closed ? dark ? WhiteGrab : BlackGrab : dark ? WhiteHand : BlackHand;

	/// <summary>
	/// Playback failures from the sound player are swallowed so a missing or busy audio device
	/// never breaks page turning.
	/// </summary>
	internal static void Play() { try { Player.Play(); } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { } }

	static Cursor CreateCursor(bool closed, bool white) {
		var visual = new DrawingVisual();
		RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
		using (var drawing = visual.RenderOpen()) {
			drawing.PushOpacity(.8);
			// Shrinks the drawing about 14% around (16,16), the centre of the 32-unit cursor
			// square, leaving a margin on every side.
			drawing.PushTransform(new ScaleTransform(.8571428571428571, .8571428571428571, 16, 16));
			if (!closed) {
				var hand = new CroppedBitmap(new BitmapImage(new Uri("pack://application:,,,/Assets/BookHand.png")), new Int32Rect(38, 35, 119, 122));
				// The cropped hand image is used only as an opacity mask, so the filled rectangle
				// takes the hand's shape in solid black or white.
				drawing.PushOpacityMask(new ImageBrush(hand));
				drawing.DrawRectangle(white ? Brushes.White : Brushes.Black, null, new(2, 2, 28, 28));
				drawing.Pop();
			}
			else {
				var geometry = Geometry.Parse(closed ? "M8,17 L8,12 Q8,9 11,10 L11,8 Q12,6 14,8 Q16,5 18,8 Q21,6 22,9 L24,10 Q26,11 25,16 L23,23 Q22,26 19,26 L13,26 Q10,25 8,22 L5,18 Q4,15 6,15 Z" : "M9,18 L8,8 Q8,5 10,5 Q12,5 12,8 L13,15 L13,4 Q14,1 16,4 L16,14 L18,5 Q19,3 21,5 L20,15 L23,9 Q25,7 26,10 L24,21 Q23,27 18,28 L13,27 Q10,26 8,23 L4,18 Q3,15 5,14 Q7,14 9,18 Z");
				drawing.DrawGeometry(null, new Pen(white ? Brushes.White : Brushes.Black, 1.7) { LineJoin = PenLineJoin.Round }, geometry);
			}
			// Pops the scale transform and the opacity pushed at the start; each Push needs a
			// matching Pop.
			drawing.Pop(); drawing.Pop();
		}
		var sizes = new[] { 32, 48, 64, 96 };
		var pngs = new List<byte[]>();
		foreach (var size in sizes) {
			// DPI grows with the pixel size so the 32-unit visual fills each bitmap, for example
			// 64 px rendered at 192 dpi.
			var bitmap = new RenderTargetBitmap(size, size, 96 * size / 32.0, 96 * size / 32.0, PixelFormats.Pbgra32);
			bitmap.Render(visual);
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(bitmap));
			using var source = new MemoryStream();
			encoder.Save(source);
			pngs.Add(source.ToArray());
		}
		var ico = new MemoryStream();
		using (var w = new BinaryWriter(ico, System.Text.Encoding.UTF8, true)) {
			// Cursor-file header: a reserved zero, type 2 for a cursor, then the number of images.
			w.Write((ushort)0); w.Write((ushort)2); w.Write((ushort)sizes.Length);
			// The 6-byte header plus one 16-byte entry per image comes before the PNG data, so
			// with four sizes the first image starts at byte 70.
			var offset = 6 + sizes.Length * 16;
			for (var i = 0; i < sizes.Length; i++) {
				// Width and height bytes, then a zero colour-count/reserved word, then the hotspot
				// x and y at the image centre, e.g. (16,16) for 32 px.
				w.Write((byte)sizes[i]); w.Write((byte)sizes[i]); w.Write((ushort)0); w.Write((ushort)(sizes[i] / 2)); w.Write((ushort)(sizes[i] / 2));
				w.Write(pngs[i].Length); w.Write(offset); offset += pngs[i].Length;
			}
			foreach (var png in pngs) w.Write(png);
		}
		ico.Position = 0;
		return new Cursor(ico, true);
	}
}

public sealed class PageView : Grid
{
	public PageView(PdfDocument document, int index)
	{
		_document = document;
		Index = index;
		_image = new Image { Stretch = Stretch.Fill };
		_search = new Canvas { IsHitTestVisible = false };
		_selection = new Canvas { IsHitTestVisible = false };
		Children.Add(_image);
		Children.Add(_search);
		Children.Add(_selection);
		Background = Brushes.White;
		SizeChanged += OnSizeChanged;
		MouseLeave += OnMouseLeave;
		MouseLeftButtonDown += OnMouseLeftButtonDown;
		MouseMove += OnMouseMove;
		MouseLeftButtonUp += OnMouseLeftButtonUp;
		Cursor = document.CanCopy ? Cursors.IBeam : Cursors.Arrow;
	}

	public void SetLinks(IReadOnlyList<PdfLink> links)
	{
		_links = links;
	}

	/// <summary>
	/// Bounds are in normalized page space; when links overlap, the last one in the list wins.
	/// </summary>
	internal PdfLink LinkAt(Point normalized) => _links.LastOrDefault(link => link.Bounds.Contains(normalized));

	internal void FollowLink(PdfLink link) => LinkRequested?.Invoke(link);

	private void OnSizeChanged(object sender, SizeChangedEventArgs e)
	{
		Paint();
	}

	private void OnMouseLeave(object sender, MouseEventArgs e)
	{
		// While a drag or link press holds mouse capture, the cursor and tooltip are left alone.
		if (!_dragging && _pressedLink == null)
		{
			ToolTip = null;
			Cursor = _document.CanCopy ? Cursors.IBeam : Cursors.Arrow;
		}
	}

	private async void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		PdfLink link = LinkAt(Normalize(e.GetPosition(this)));
		// Holding Shift skips link handling so a selection can begin on top of a link.
		if (link != null && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
		{
			_pressedLink = link;
			_pressPoint = e.GetPosition(this);
			CaptureMouse();
			e.Handled = true;
			return;
		}
		if (!_document.CanCopy)
		{
			return;
		}
		SelectionStarted?.Invoke(this);
		ClearSelection();
		_dragging = true;
		CaptureMouse();
		Point point = Normalize(e.GetPosition(this));
		// The anchor hit test runs off the UI thread; awaiting it here only absorbs errors from a
		// disposed or unreadable document.
		_anchorTask = Task.Run(() => _document.HitTest(Index, point));
		try
		{
			await _anchorTask;
		}
		catch (Exception ex) when (ex is ObjectDisposedException or IOException)
		{
		}
		e.Handled = true;
	}

	private async void OnMouseMove(object sender, MouseEventArgs e)
	{
		if (_pressedLink != null)
		{
			Point point = e.GetPosition(this);
			// Movement within the system drag threshold keeps the press a click; past it, the link
			// press becomes a selection drag.
			if (!(Math.Abs(point.X - _pressPoint.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(point.Y - _pressPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
			{
				return;
			}
			_pressedLink = null;
			if (!_document.CanCopy)
			{
				ReleaseMouseCapture();
				return;
			}
			SelectionStarted?.Invoke(this);
			ClearSelection();
			_dragging = true;
			// The anchor is the original press point, not where the pointer has moved to.
			Point anchor = Normalize(_pressPoint);
			_anchorTask = Task.Run(() => _document.HitTest(Index, anchor));
		}
		if (!_dragging)
		{
			PdfLink link = LinkAt(Normalize(e.GetPosition(this)));
			Cursor = link != null ? Cursors.Hand : _document.CanCopy ? Cursors.IBeam : Cursors.Arrow;
			// Link pages are zero-based, so page 4 shows as "Go to page 5".
			ToolTip = link?.Url ?? (link?.Page is int page ? $"Go to page {page + 1}" : null);
		}
		// _updating drops moves that arrive while a selection query is still running; the release
		// always runs a final SelectToAsync.
		if (_dragging && !_updating && _anchorTask is { IsCompleted: true })
		{
			_updating = true;
			try
			{
				await SelectToAsync(Normalize(e.GetPosition(this)));
			}
			finally
			{
				_updating = false;
			}
		}
	}

	private async void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		if (_pressedLink != null)
		{
			PdfLink link = _pressedLink;
			_pressedLink = null;
			ReleaseMouseCapture();
			// The link fires only if the button is released over the same link that was pressed.
			if (LinkAt(Normalize(e.GetPosition(this))) == link)
			{
				LinkRequested?.Invoke(link);
			}
			e.Handled = true;
		}
		else if (_dragging)
		{
			_dragging = false;
			ReleaseMouseCapture();
			await SelectToAsync(Normalize(e.GetPosition(this)));
			e.Handled = true;
		}
	}

	public int Rotation { get; private set; }

	private async Task SelectToAsync(Point point)
	{
		if (_anchorTask == null)
		{
			return;
		}
		try
		{
			int anchor = await _anchorTask;
			// A negative hit-test result means no character was hit, so nothing is selected.
			if (anchor < 0)
			{
				return;
			}
			TextRange range = await Task.Run(() =>
			{
				int focus = _document.HitTest(Index, point);
				// The range is inclusive and direction-free: anchor 10 and focus 7 give start 7,
				// count 4.
				return focus < 0 ? null : _document.GetRange(Index, Math.Min(anchor, focus), Math.Abs(focus - anchor) + 1);
			});
			if (range == null)
			{
				return;
			}
			SelectedText = range.Text;
			_selectedRects.Clear();
			_selectedRects.AddRange(range.Rectangles);
			Paint();
			TextSelected?.Invoke(SelectedText);
		}
		catch (Exception ex) when (ex is ObjectDisposedException or IOException)
		{
		}
	}

	public int Index { get; }
	public string SelectedText { get; private set; } = "";

	public event Action<PageView>? SelectionStarted;
	public event Action<string>? TextSelected;
	public event Action<PdfLink>? LinkRequested;
	private readonly PdfDocument _document;
	private readonly Image _image;
	private readonly Canvas _search;
	private readonly Canvas _selection;
	private readonly List<Rect> _selectedRects = new();
	private readonly List<Rect> _searchRects = new();
	private Task<int>? _anchorTask;
	private bool _dragging;
	private bool _updating;
	private IReadOnlyList<PdfLink> _links = Array.Empty<PdfLink>();
	private PdfLink? _pressedLink;
	private Point _pressPoint;
	/// <summary>
	/// Selects a known character range directly, e.g. a search hit, and raises TextSelected like a
	/// drag does.
	/// </summary>
	internal async Task SelectRangeAsync(int start, int count)
	{
		if (!_document.CanCopy)
		{
			return;
		}
		TextRange range = await Task.Run(() => _document.GetRange(Index, start, count));
		SelectedText = range.Text;
		_selectedRects.Clear();
		_selectedRects.AddRange(range.Rectangles);
		Paint();
		TextSelected?.Invoke(SelectedText);
	}

	internal bool IsDarkAt(Point point)
	{
		BitmapSource? bitmapSource = _image.Source as BitmapSource;
		if (bitmapSource == null || ActualWidth <= 0.0 || ActualHeight <= 0.0)
		{
			return false;
		}
		if (bitmapSource.Format != PixelFormats.Bgra32 && bitmapSource.Format != PixelFormats.Pbgra32)
		{
			bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0.0);
		}
		// Maps the display point to a bitmap pixel and clamps it inside the image.
		int x = Math.Clamp((int)(point.X / ActualWidth * bitmapSource.PixelWidth), 0, bitmapSource.PixelWidth - 1);
		int y = Math.Clamp((int)(point.Y / ActualHeight * bitmapSource.PixelHeight), 0, bitmapSource.PixelHeight - 1);
		// Samples up to a 5x5 block right and below the point, narrower at the right and bottom
		// edges.
		int width = Math.Min(5, bitmapSource.PixelWidth - x);
		int height = Math.Min(5, bitmapSource.PixelHeight - y);
		byte[] pixels = new byte[width * height * 4];
		bitmapSource.CopyPixels(new Int32Rect(x, y, width, height), pixels, width * 4, 0);
		double luminance = 0.0;
		for (int i = 0; i < pixels.Length; i += 4)
		{
			// Bytes are in B,G,R,A order, so index 2 is red; the weights are the Rec. 709 luma
			// coefficients.
			luminance += 0.2126 * pixels[i + 2] + 0.7152 * pixels[i + 1] + 0.0722 * pixels[i];
		}
		// Average luma below 140 on the 0..255 scale counts as dark.
		return luminance / (width * height) < 140.0;
	}

	public void SetImage(BitmapSource? image)
	{
		// The image is rotated to match Rotation; clearing it also drops the links.
		_image.Source = image == null ? null : RotateImage(image, Rotation);
		if (image == null)
		{
			_links = Array.Empty<PdfLink>();
		}
	}

	public void ClearSelection()
	{
		SelectedText = "";
		_selectedRects.Clear();
		Paint();
	}

	public void SetSearch(IReadOnlyList<Rect> rectangles)
	{
		_searchRects.Clear();
		_searchRects.AddRange(rectangles);
		Paint();
	}

	public void SetRotation(int quarterTurns)
	{
		// Keeps the result in 0..3 even for negative input: -1 becomes 3, 5 becomes 1.
		Rotation = (quarterTurns % 4 + 4) % 4;
		Paint();
	}

	/// <summary>
	/// Both overlays are rebuilt as pixel-sized shapes, which is why a size change calls Paint.
	/// </summary>
	private void Paint()
	{
		Draw(_selection, _selectedRects, Color.FromArgb(90, 237, 113, 60));
		Draw(_search, _searchRects, Color.FromArgb(140, 255, 189, 55));
	}

	private void Draw(Canvas target, List<Rect> rectangles, Color color)
	{
		target.Children.Clear();
		foreach (Rect rectangle in rectangles)
		{
			Rect rect = DisplayRect(rectangle);
			Shape shape = new Rectangle
			{
				Width = Math.Max(1.0, rect.Width * base.Width),
				Height = Math.Max(2.0, rect.Height * base.Height),
				Fill = new SolidColorBrush(color)
			};
			Canvas.SetLeft(shape, rect.X * base.Width);
			Canvas.SetTop(shape, rect.Y * base.Height);
			target.Children.Add(shape);
		}
	}

	internal Point Normalize(Point p)
	{
		double x = Math.Clamp(p.X / Math.Max(1.0, ActualWidth), 0.0, 1.0);
		double y = Math.Clamp(p.Y / Math.Max(1.0, ActualHeight), 0.0, 1.0);
		// Inverse of DisplayRect: with Rotation 1, display (0.2, 0.7) maps to page (0.7, 0.8).
		return Rotation switch
		{
			1 => new Point(y, 1.0 - x),
			2 => new Point(1.0 - x, 1.0 - y),
			3 => new Point(1.0 - y, x),
			_ => new Point(x, y),
		};
	}

	internal Rect DisplayRect(Rect r)
	{
		switch (Rotation)
		{
			case 0:
				return r;
			case 1:
				// A quarter turn swaps width and height; the page's bottom edge becomes the left
				// edge.
				return new Rect(1.0 - r.Bottom, r.Left, r.Height, r.Width);
			case 2:
				return new Rect(1.0 - r.Right, 1.0 - r.Bottom, r.Width, r.Height);
			case 3:
				return new Rect(r.Top, 1.0 - r.Right, r.Height, r.Width);
			default:
				return r;
		}
	}

	internal static BitmapSource RotateImage(BitmapSource image, int turns)
	{
		if (turns % 4 == 0)
		{
			return image;
		}
		// RotateTransform angles in WPF are clockwise, so each turn is 90 degrees clockwise;
		// freezing makes the bitmap immutable and usable across threads.
		TransformedBitmap transformedBitmap = new TransformedBitmap(image, new RotateTransform(turns * 90));
		transformedBitmap.Freeze();
		return transformedBitmap;
	}
}
