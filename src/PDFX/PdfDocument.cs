/*
 * Opens a PDF through the native library behind PdfNative, from a pinned in-memory copy of the
 * file, and reads its metadata, permission flags, page sizes and bookmark tree up front; after
 * that it serves page bitmaps, link areas, text hit tests, text ranges and search matches. Every
 * native call runs under one static lock shared by all instances, and each operation loads and
 * closes its own page handle. Geometry handed out is normalized to 0..1 of the page by mapping
 * through a 10,000-unit device square. Bitmaps and link lists sit in bounded caches that Dispose
 * clears. PdfPaginator prints a page range by rendering each page as a bitmap.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PDFX;

public sealed class PdfDocument : IDisposable
{
	/// <summary>
	/// One lock for the whole process: it guards library initialization and every native call made
	/// by any instance.
	/// </summary>
	static readonly object Gate = new();
	static bool _initialized;
	nint _document;
	/// <summary>
	/// The loaded document reads from this buffer, so it stays pinned until Dispose closes the
	/// document.
	/// </summary>
	GCHandle _memory;
	/// <summary>
	/// Total number of links across all entries of _links, kept for the 20,000-link cap.
	/// </summary>
	int _linkCount;
	/// <summary>
	/// Sum of width × height × 4 bytes over the cached bitmaps.
	/// </summary>
	long _cacheBytes;
	public const long CacheLimit = 96L * 1024 * 1024;
	readonly Dictionary<(int Page, int Width), BitmapSource> _cache = [];
	/// <summary>
	/// Keys in insertion order, so eviction drops the oldest bitmap first.
	/// </summary>
	readonly Queue<(int Page, int Width)> _cacheOrder = [];
	readonly Dictionary<int, IReadOnlyList<PdfLink>> _links = [];
	public long FileSize { get; private set; }
	public int FileVersion { get; private set; }
	public bool IsEncrypted { get; private set; }
	public IReadOnlyDictionary<string, string> Metadata { get; private set; } = new Dictionary<string, string>();
	public string FilePath { get; }
	public List<Size> Sizes { get; } = [];
	public List<PdfBookmark> Bookmarks { get; } = [];
	public int PageCount => Sizes.Count;
	public bool CanCopy { get; private set; }
	public bool CanPrint { get; private set; }
	public bool CanPrintHighQuality { get; private set; }
	public long CachedBytes { get { lock (Gate) return _cacheBytes; } }

	/// <summary>
	/// The bytes come from path, while FilePath and FileSize describe sourcePath when one is given.
	/// </summary>
	public PdfDocument(string path, string? password = null, string? sourcePath = null)
	{
		FilePath = Path.GetFullPath(sourcePath ?? path);
		lock (Gate)
		{
			if (!_initialized)
			{
				PdfNative.FPDF_InitLibrary();
				_initialized = true;
			}
			var info = new FileInfo(path);
			if (info.Length > 1_073_741_824)
			{
				throw new IOException("This PDF is larger than the 1 GB limit for this version.");
			}
			byte[] bytes = File.ReadAllBytes(path);
			// The pinned address goes to the loader, so the array cannot move while the document
			// is open.
			_memory = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			try
			{
				_document = PdfNative.FPDF_LoadMemDocument64(_memory.AddrOfPinnedObject(), (nuint)bytes.LongLength, password);
				if (_document == 0)
				{
					throw new PdfOpenException(PdfNative.FPDF_GetLastError());
				}
				FileSize = sourcePath == null ? bytes.Length : new FileInfo(sourcePath).Length;
				if (PdfNative.FPDF_GetFileVersion(_document, out int version) != 0)
				{
					FileVersion = version;
				}
				// A negative security handler revision counts as unencrypted.
				IsEncrypted = PdfNative.FPDF_GetSecurityHandlerRevision(_document) >= 0;
				var metadata = new Dictionary<string, string>();
				foreach (string tag in new[] { "Title", "Author", "Subject", "Creator", "Producer" })
				{
					// A null buffer asks only for the length in bytes, which includes a two-byte
					// UTF-16 terminator; for example "Hi" gives 6. Odd lengths and lengths over 64
					// KiB are skipped.
					uint length = PdfNative.FPDF_GetMetaText(_document, tag, null, 0);
					if (length is >= 2 and <= 65536 && length % 2 == 0)
					{
						var value = new byte[length];
						// The second call must report the same length, or the tag is dropped.
						if (PdfNative.FPDF_GetMetaText(_document, tag, value, length) == length)
						{
							string text = Encoding.Unicode.GetString(value).TrimEnd('\0').Trim();
							if (text != "")
							{
								metadata[tag] = text;
							}
						}
					}
				}
				Metadata = metadata;
				uint permissions = PdfNative.FPDF_GetDocPermissions(_document);
				// These are the standard PDF permission bits: 4 allows printing, 16 allows copying
				// text and 2048 allows high-quality printing.
				CanCopy = (permissions & 16u) != 0;
				CanPrint = (permissions & 4u) != 0;
				CanPrintHighQuality = (permissions & 2048u) != 0;
				int count = PdfNative.FPDF_GetPageCount(_document);
				if (count < 1)
				{
					throw new IOException("This PDF contains no pages.");
				}
				// Each page is opened only to read its width and height in points, then closed.
				for (int i = 0; i < count; i++)
				{
					nint page = LoadPage(i);
					try
					{
						float width = PdfNative.FPDF_GetPageWidthF(page), height = PdfNative.FPDF_GetPageHeightF(page);
						if (!float.IsFinite(width) || !float.IsFinite(height) || width <= 0 || height <= 0)
						{
							throw new IOException($"Page {i + 1} has invalid dimensions.");
						}
						Sizes.Add(new Size(width, height));
					}
					finally
					{
						PdfNative.FPDF_ClosePage(page);
					}
				}
				// Parent 0 stands for the root of the outline.
				ReadBookmarks(0, 0, []);
			}
			catch
			{
				// Dispose releases the document and the pinned buffer so a failed open leaks
				// nothing; taking Gate again here is allowed because the lock is re-entrant.
				Dispose();
				throw;
			}
		}
	}

	nint LoadPage(int index)
	{
		ObjectDisposedException.ThrowIf(_document == 0, this);
		nint page = PdfNative.FPDF_LoadPage(_document, index);
		if (page == 0)
		{
			throw new IOException($"Page {index + 1} could not be loaded.");
		}
		return page;
	}

	void ReadBookmarks(nint parent, int depth, HashSet<nint> visited)
	{
		// Reading stops at depth 24 or after 5,000 entries in total.
		if (depth > 24 || Bookmarks.Count >= 5000)
		{
			return;  // Hostile/malformed trees can have absurd depth; keep parsing bounded.
		}
		// The shared visited set ends loops in the outline: an item already seen stops the sibling
		// walk.
		for (nint item = PdfNative.FPDFBookmark_GetFirstChild(_document, parent); item != 0 && visited.Add(item) && Bookmarks.Count < 5000; item = PdfNative.FPDFBookmark_GetNextSibling(_document, item))
		{
			// The first call returns the title length in bytes, capped at 65,536.
			var buffer = new byte[Math.Min(PdfNative.FPDFBookmark_GetTitle(item, null, 0), 65536)];
			PdfNative.FPDFBookmark_GetTitle(item, buffer, (uint)buffer.Length);
			string title = Encoding.Unicode.GetString(buffer).TrimEnd('\0');
			nint dest = PdfNative.FPDFBookmark_GetDest(_document, item);
			if (dest == 0)
			{
				// If a bookmark has no direct destination, the destination of its action is used
				// instead.
				dest = PdfNative.FPDFAction_GetDest(_document, PdfNative.FPDFBookmark_GetAction(item));
			}
			int page = dest == 0 ? -1 : PdfNative.FPDFDest_GetDestPageIndex(_document, dest);
			// Page -1 means no target, and each level indents by three spaces, so depth 2 adds
			// six.
			Bookmarks.Add(new PdfBookmark(new string(' ', depth * 3) + title, page, depth));
			ReadBookmarks(item, depth + 1, visited);
		}
	}

	public IReadOnlyList<PdfLink> GetLinks(int index)
	{
		lock (Gate)
		{
			ObjectDisposedException.ThrowIf(_document == 0, this);
			// Links are computed once per page and then served from the cache.
			if (_links.TryGetValue(index, out var cached)) return cached;
			nint page = LoadPage(index);
			try
			{
				var links = new List<PdfLink>();
				int start = 0;
				while (links.Count < 5000 && PdfNative.FPDFLink_Enumerate(page, ref start, out nint link) != 0 && start <= 10_000)
				{
					if (PdfNative.FPDFLink_GetAnnotRect(link, out var raw) == 0) continue;
					// Mapping into a 10,000 × 10,000 device square and dividing by 10,000 gives
					// fractions of the page; a corner at device x 2,500 becomes 0.25.
					PdfNative.FPDF_PageToDevice(page, 0, 0, 10_000, 10_000, 0, raw.Left, raw.Top, out int x1, out int y1);
					PdfNative.FPDF_PageToDevice(page, 0, 0, 10_000, 10_000, 0, raw.Right, raw.Bottom, out int x2, out int y2);
					var bounds = new Rect(Math.Min(x1, x2) / 10_000.0, Math.Min(y1, y2) / 10_000.0, Math.Abs(x2 - x1) / 10_000.0, Math.Abs(y2 - y1) / 10_000.0);
					if (bounds.Width <= 0 || bounds.Height <= 0) continue;
					nint dest = PdfNative.FPDFLink_GetDest(_document, link);
					nint action = PdfNative.FPDFLink_GetAction(link);
					uint type = action == 0 ? 0 : PdfNative.FPDFAction_GetType(action);
					// Action type 1 is a go-to action, whose destination is read when the link has
					// none of its own.
					if (dest == 0 && type == 1u) dest = PdfNative.FPDFAction_GetDest(_document, action);
					if (dest != 0)
					{
						int target = PdfNative.FPDFDest_GetDestPageIndex(_document, dest);
						// Links that point to a page outside the document are dropped.
						if (target < 0 || target >= PageCount) continue;
						double top = 0;
						if (PdfNative.FPDFDest_GetLocationInPage(dest, out _, out int has, out _, out float x, out float y, out _) != 0 && has != 0)
						{
							// top is the target point's vertical position as a clamped fraction of
							// the target page, or 0 when the destination has no location.
							nint targetPage = LoadPage(target); try { PdfNative.FPDF_PageToDevice(targetPage, 0, 0, 10_000, 10_000, 0, x, y, out _, out int deviceY); top = Math.Clamp(deviceY / 10_000.0, 0, 1); } finally { PdfNative.FPDF_ClosePage(targetPage); }
						}
						links.Add(new PdfLink(bounds, target, null, top));
					}
					else if (type == 3u)
					{
						// Type 3 is a URI action; its length includes a terminator and is capped
						// at 64 KiB.
						uint bytes = PdfNative.FPDFAction_GetURIPath(_document, action, null, 0); if (bytes < 2 || bytes > 65_536) continue;
						var value = new byte[bytes];
						if (PdfNative.FPDFAction_GetURIPath(_document, action, value, bytes) != bytes) continue;
						string text;
						// Strict UTF-8 decoding throws on invalid bytes, and such links are
						// skipped.
						try { text = new UTF8Encoding(false, true).GetString(value).TrimEnd('\0'); }
						catch (DecoderFallbackException) { continue; }
						// Only absolute http or https addresses with a host are kept.
						if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" && !string.IsNullOrWhiteSpace(uri.Host)) links.Add(new PdfLink(bounds, null, uri.AbsoluteUri, 0));
					}
				}
				// Before storing, the key that the dictionary lists first is evicted, repeatedly,
				// while 128 pages are cached or the new total would pass 20,000 links.
				while (_links.Count > 0 && (_links.Count >= 128 || _linkCount + links.Count > 20_000)) { int first = _links.Keys.First(); _linkCount -= _links[first].Count; _links.Remove(first); }
				_linkCount += links.Count;
				return _links[index] = [.. links];
			}
			finally
			{
				PdfNative.FPDF_ClosePage(page);
			}
		}
	}

	public BitmapSource Render(int index, int requestedWidth, bool cache = true)
	{
		lock (Gate)
		{
			Size size = Sizes[index];
			double ratio = size.Height / size.Width;
			// Width is clamped to 32..6000 and then held to about 12 million pixels. For a 612 ×
			// 792 page (ratio ≈ 1.294), a request of 6000 becomes √(12,000,000 / 1.294) ≈ 3045
			// wide and 3941 tall.
			int width = Math.Clamp(requestedWidth, 32, 6000);
			if (width * (double)width * ratio > 12_000_000)
			{
				width = Math.Max(32, (int)Math.Sqrt(12_000_000 / ratio));
			}
			int height = Math.Max(1, (int)Math.Ceiling(width * ratio));
			// The key uses the adjusted width, so requests that clamp to the same width share one
			// entry.
			var key = (index, width);
			if (cache && _cache.TryGetValue(key, out var cached))
			{
				return cached;
			}
			nint page = LoadPage(index);
			nint bitmap = 0;
			try
			{
				// The final argument asks for an alpha channel, giving four bytes per pixel, which
				// matches Bgra32.
				bitmap = PdfNative.FPDFBitmap_Create(width, height, 1);
				if (bitmap == 0)
				{
					throw new IOException("There is not enough memory to render this page.");
				}
				// The bitmap is filled white first so that areas the page leaves unpainted are not
				// transparent.
				PdfNative.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xffffffff);
				PdfNative.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, 1);
				int stride = PdfNative.FPDFBitmap_GetStride(bitmap);
				var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, PdfNative.FPDFBitmap_GetBuffer(bitmap), checked(stride * height), stride);
				// Freezing lets other threads, such as the UI thread, use the bitmap.
				source.Freeze();
				if (cache)
				{
					long bytes = (long)width * height * 4;
					// Entries are evicted oldest first until the new bitmap fits the limit or the
					// queue is empty.
					while (_cacheBytes + bytes > CacheLimit && _cacheOrder.TryDequeue(out var old))
					{
						if (_cache.Remove(old, out var removed))
						{
							_cacheBytes -= (long)removed.PixelWidth * removed.PixelHeight * 4;
						}
					}
					_cache[key] = source;
					_cacheOrder.Enqueue(key);
					_cacheBytes += bytes;
				}
				return source;
			}
			finally
			{
				if (bitmap != 0)
					PdfNative.FPDFBitmap_Destroy(bitmap);
				PdfNative.FPDF_ClosePage(page);
			}
		}
	}

	public int HitTest(int index, Point normalized)
	{
		lock (Gate)
		{
			nint page = LoadPage(index);
			nint text = PdfNative.FPDFText_LoadPage(page);
			try
			{
				// The normalized point is scaled into the 10,000-unit device square and mapped
				// back to page coordinates. The search tolerance is 8 units on each axis.
				PdfNative.FPDF_DeviceToPage(page, 0, 0, 10000, 10000, 0, (int)(normalized.X * 10000), (int)(normalized.Y * 10000), out double x, out double y);
				return PdfNative.FPDFText_GetCharIndexAtPos(text, x, y, 8, 8);
			}
			finally
			{
				PdfNative.FPDFText_ClosePage(text);
				PdfNative.FPDF_ClosePage(page);
			}
		}
	}

	public TextRange GetRange(int index, int start, int count)
	{
		lock (Gate)
		{
			nint page = LoadPage(index);
			nint text = PdfNative.FPDFText_LoadPage(page);
			try
			{
				int characters = PdfNative.FPDFText_CountChars(text);
				// Both bounds are clamped to the page text: with 100 characters, start 95 and
				// count 10, count becomes 5.
				start = Math.Clamp(start, 0, characters);
				count = Math.Clamp(count, 0, characters - start);
				// One extra slot holds the terminator, which is also counted in written and is
				// dropped here.
				var chars = new ushort[count + 1];
				int written = PdfNative.FPDFText_GetText(text, start, count, chars);
				string value = new([.. chars.Take(Math.Max(0, written - 1)).Select(c => (char)c)]);
				var rectangles = new List<Rect>();
				int rectCount = PdfNative.FPDFText_CountRects(text, start, count);
				for (int i = 0; i < rectCount; i++)
				{
					PdfNative.FPDFText_GetRect(text, i, out double left, out double top, out double right, out double bottom);
					PdfNative.FPDF_PageToDevice(page, 0, 0, 10000, 10000, 0, left, top, out int x1, out int y1);
					PdfNative.FPDF_PageToDevice(page, 0, 0, 10000, 10000, 0, right, bottom, out int x2, out int y2);
					// Each text rectangle is normalized the same way as link bounds.
					rectangles.Add(new Rect(Math.Min(x1, x2) / 10000.0, Math.Min(y1, y2) / 10000.0, Math.Abs(x2 - x1) / 10000.0, Math.Abs(y2 - y1) / 10000.0));
				}
				return new(value, rectangles);
			}
			finally
			{
				PdfNative.FPDFText_ClosePage(text);
				PdfNative.FPDF_ClosePage(page);
			}
		}
	}

	public List<SearchMatch> Search(string query, CancellationToken cancellation)
	{
		var matches = new List<SearchMatch>();
		// The query becomes UTF-16 code units with a terminator, which the native search expects.
		ushort[] search = (query + '\0').Select(c => (ushort)c).ToArray();
		for (int page = 0; page < PageCount; page++)
		{
			cancellation.ThrowIfCancellationRequested();
			// The lock is taken per page, so other calls can run between pages of a long search.
			lock (Gate)
			{
				nint loaded = LoadPage(page);
				nint text = PdfNative.FPDFText_LoadPage(loaded);
				nint handle = 0;
				try
				{
					handle = PdfNative.FPDFText_FindStart(text, search, 0, 0);
					while (handle != 0 && PdfNative.FPDFText_FindNext(handle) != 0)
					{
						cancellation.ThrowIfCancellationRequested();
						matches.Add(new(page, PdfNative.FPDFText_GetSchResultIndex(handle), PdfNative.FPDFText_GetSchCount(handle)));
						// The search stops after 10,000 matches and returns what it has found.
						if (matches.Count >= 10000)
						{
							return matches;
						}
					}
				}
				finally
				{
					if (handle != 0)
					{
						PdfNative.FPDFText_FindClose(handle);
					}
					PdfNative.FPDFText_ClosePage(text);
					PdfNative.FPDF_ClosePage(loaded);
				}
			}
		}
		return matches;
	}

	public void Dispose()
	{
		lock (Gate)
		{
			// The document is closed before the buffer it reads from is unpinned. Each step checks
			// its own state, so calling Dispose twice is harmless.
			if (_document != 0)
			{
				PdfNative.FPDF_CloseDocument(_document);
				_document = 0;
			}
			if (_memory.IsAllocated)
			{
				_memory.Free();
			}
			_cache.Clear();
			_cacheOrder.Clear();
			_links.Clear(); _linkCount = 0;
			_cacheBytes = 0;
		}
	}
}

sealed class PdfPaginator(PdfDocument document, Size pageSize, Rect drawableArea, int firstPage, int lastPage) : DocumentPaginator
{
	public override bool IsPageCountValid => true;
	/// <summary>
	/// The range is inclusive: firstPage 2 and lastPage 4 give 3 pages.
	/// </summary>
	public override int PageCount => lastPage - firstPage + 1;
	public override Size PageSize { get; set; } = pageSize;
	public override IDocumentPaginatorSource Source => null!;
	public override DocumentPage GetPage(int pageNumber)
	{
		if (pageNumber < 0 || pageNumber >= PageCount)
		{
			return DocumentPage.Missing;
		}
		int index = firstPage + pageNumber;
		Size size = document.Sizes[index];
		// The page is scaled to fit inside drawableArea while keeping its proportions, then
		// centered.
		double scale = Math.Min(drawableArea.Width / size.Width, drawableArea.Height / size.Height);
		double width = size.Width * scale, height = size.Height * scale;
		int dpi = document.CanPrintHighQuality ? 200 : 150;
		// The width in 1/96-inch units is converted to pixels at 150 or 200 dpi, so 500 units at
		// 200 dpi gives ⌈1041.7⌉ = 1042. Caching is off so print bitmaps do not push out the
		// viewer's cached pages.
		BitmapSource image = document.Render(index, (int)Math.Ceiling(width * dpi / 96), false);
		var visual = new DrawingVisual();
		using (DrawingContext context = visual.RenderOpen())
		{
			context.DrawRectangle(Brushes.White, null, new(new Point(), PageSize));
			context.DrawImage(image, new Rect(drawableArea.X + (drawableArea.Width - width) / 2, drawableArea.Y + (drawableArea.Height - height) / 2, width, height));
		}
		return new DocumentPage(visual, PageSize, new Rect(new Point(), PageSize), drawableArea);
	}
}
