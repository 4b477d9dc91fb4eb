using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PDFX;

/// <summary>
/// Self-check runner. Each check throws on failure, so Run stops at the first broken expectation.
/// </summary>
static class SmokeTests
{
    /// <summary>
    /// The exception message is the check name, so the failure report names the expectation that
    /// broke.
    /// </summary>
    static void Check(bool condition, string name)
    {
        if (!condition)
            throw new Exception(name);
    }

    /// <summary>
    /// Builds a PDF by hand. An object's number is its array index plus one, so every "n 0 R"
    /// reference depends on the order of this array.
    /// </summary>
    public static void CreateFixture(string path,bool links=false,bool rotate=false)
    {
        // The /Length values below use the string length. That equals the byte count only because
        // the content is ASCII and the file is written as ASCII.
        string page1 = "0.35 0.40 0.90 rg 0 720 612 72 re f\nBT /F1 28 Tf 50 650 Td (A little clarity.) Tj 0 -50 Td /F1 14 Tf (Welcome to PDFX. Your reading space.) Tj 0 -32 Td (Search, navigate, select and print.) Tj ET\n0.90 0.93 0.99 rg 50 390 512 120 re f\n0.2 0.25 0.4 rg BT /F1 16 Tf 72 455 Td (Everything you need. Room to focus.) Tj ET";
        string page2 = "0.2 0.25 0.4 rg BT /F1 28 Tf 50 680 Td (More clarity, less clutter.) Tj 0 -60 Td /F1 14 Tf (This is the second page.) Tj ET";
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R /Outlines 8 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 5 0 R >> >> /Contents 6 0 R >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 5 0 R >> >> /Contents 7 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {page1.Length} >>\nstream\n{page1}\nendstream",
            $"<< /Length {page2.Length} >>\nstream\n{page2}\nendstream",
            "<< /Type /Outlines /First 9 0 R /Last 10 0 R /Count 2 >>",
            "<< /Title (Welcome) /Parent 8 0 R /Dest [3 0 R /Fit] /Next 10 0 R >>",
            "<< /Title (A fresh page) /Parent 8 0 R /Dest [4 0 R /Fit] /Prev 9 0 R >>"
        };
        if (links)
        {
            // ChapterTwo is reached only through the catalog's name tree, so the named-link
            // annotation depends on this catalog.
            objects[0] = "<< /Type /Catalog /Pages 2 0 R /Outlines 8 0 R /Names << /Dests << /Names [(ChapterTwo) [4 0 R /XYZ null 620 null]] >> >> >>";
            // The annotations are numbered 11 to 17 because they follow the ten base objects. The
            // rotate option adds /Rotate 90 to the first page only.
            objects[2] = objects[2].Replace("/Contents 6 0 R >>", "/Contents 6 0 R /Annots [11 0 R 12 0 R 13 0 R 14 0 R 15 0 R 16 0 R 17 0 R]" + (rotate ? " /Rotate 90" : "") + " >>");
            // Seven link annotations. The check below expects only four to come back: the https
            // URI, the direct destination, the named destination and GoTo. The javascript URI, the
            // Launch action and the file URI must be left out.
            objects = objects.Concat(new[]
            {
            "<< /Type /Annot /Subtype /Link /Rect [50 600 300 625] /A << /S /URI /URI (https://example.com/viewer) >> >>",
            "<< /Type /Annot /Subtype /Link /Rect [50 550 300 575] /Dest [4 0 R /Fit] >>",
            "<< /Type /Annot /Subtype /Link /Rect [50 500 300 525] /Dest (ChapterTwo) >>",
            "<< /Type /Annot /Subtype /Link /Rect [50 450 300 475] /A << /S /GoTo /D [4 0 R /XYZ null 620 null] >> >>",
            "<< /Type /Annot /Subtype /Link /Rect [50 400 300 425] /A << /S /URI /URI (javascript:alert\\(1\\)) >> >>",
            "<< /Type /Annot /Subtype /Link /Rect [50 350 300 375] /A << /S /Launch /F (program.exe) >> >>",
            "<< /Type /Annot /Subtype /Link /Rect [50 300 300 325] /A << /S /URI /URI (file:///C:/program.exe) >> >>"
            }).ToArray();
        }
        // This is computed before the append, so it equals the number the info object receives.
        int infoObject = objects.Length + 1;
        objects = objects.Concat(new[] { "<< /Title (PDFX verification) /Author (Test author) /Producer (PDFX tests) >>" }).ToArray();
        var bytes = new System.Text.StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // StringBuilder length works as a byte offset only because every character is one
            // ASCII byte.
            offsets.Add(bytes.Length);
            bytes.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = bytes.Length;
        // Xref entries must be exactly 20 bytes: 10 digits, space, 5 digits, space, type, space,
        // newline. Entry 0 is the free-list head with generation 65535.
        bytes.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) bytes.Append($"{offset:D10} 00000 n \n");
        // /Size counts object 0 as well, hence the plus one.
        bytes.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R /Info {infoObject} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, bytes.ToString(), System.Text.Encoding.ASCII);
    }

    /// <summary>
    /// Layout: object 1 is the catalog, 2 the page tree, 3 the font. Page i is object 4+2i and its
    /// content is 5+2i; for example, page index 299 is object 602.
    /// </summary>
    public static void CreateLargeFixture(string path,bool chapters=false)
    {
        var objects = new List<string>{"<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, 300).Select(i => $"{4 + i * 2} 0 R"))}] /Count {300} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"};
        for (int i = 0; i < 300; i++)
        {
            // Alternating portrait and landscape pages make Sizes[0] differ from Sizes[1].
            string size = i % 2 == 0 ? "[0 0 612 792]" : "[0 0 792 612]";
            string content = $"BT /F1 18 Tf 40 500 Td (Large document page {i + 1}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox {size} /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + i * 2} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        if (chapters)
        {
            // Outlines follow the 303 page objects, so the outline root is 304 and the six items
            // are 305 to 310.
            int outlinesObject=objects.Count + 1, firstItem=outlinesObject + 1;
            objects[0] = $"<< /Type /Catalog /Pages 2 0 R /Outlines {outlinesObject} 0 R >>";
            objects.Add($"<< /Type /Outlines /First {firstItem} 0 R /Last {firstItem + 6 - 1} 0 R /Count {6} >>");
            for (int i = 0; i < 6; i++)
            {
                string previous = i > 0 ? $"/Prev {firstItem + i - 1} 0 R" : "";
                string next = i < 5 ? $"/Next {firstItem + i + 1} 0 R" : "";
                // Each chapter points 50 pages further on. Chapter 2 targets object 104, which is
                // page index 50.
                objects.Add($"<< /Title (Chapter {i + 1}: Exploring the book) /Parent {outlinesObject} 0 R {previous} {next} /Dest [{4 + i * 50 * 2} 0 R /Fit] >>");
            }
        }
        int infoObject=objects.Count+1; objects.Add("<< /Title (PDFX verification) /Author (Test author) /Producer (PDFX tests) >>");
        var bytes=new System.Text.StringBuilder("%PDF-1.4\n"); var offsets=new List<int>();
        for(int i=0;i<objects.Count;i++){offsets.Add(bytes.Length);bytes.Append($"{i+1} 0 obj\n{objects[i]}\nendobj\n");}
        int xref=bytes.Length;bytes.Append($"xref\n0 {objects.Count+1}\n0000000000 65535 f \n");
        foreach(int offset in offsets)bytes.Append($"{offset:D10} 00000 n \n");
        bytes.Append($"trailer\n<< /Size {objects.Count+1} /Root 1 0 R /Info {infoObject} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, bytes.ToString(), System.Text.Encoding.ASCII);
    }

    public static void Run()
    {
        string folder = Path.Combine(AppContext.BaseDirectory, "verification");
        Directory.CreateDirectory(folder);
        WordSmokeTests.Run(folder);
        Check("RotateRight,InformationCircle".Split(',').All(k => HugeIcon.HasIcon(k)), "Toolbar icon resources load correctly");
        string path = Path.Combine(folder, "sample.pdf");
        CreateFixture(path);
        using (var document = new PdfDocument(path))
        {
            // 14 corresponds to the "%PDF-1.4" header.
            Check(document.FileVersion == 14 && document.FileSize == new FileInfo(path).Length && !document.IsEncrypted, "PDF version, file size and encryption information");
            Check(document.Metadata["Title"] == "PDFX verification" && document.Metadata["Author"] == "Test author", "PDF metadata information");
            Check(document.PageCount == 2, "Page count");
            Check(document.Sizes[0] == new Size(612, 792), "Page dimensions");
            Check(document.Bookmarks.Count == 2 && document.Bookmarks[1].Page == 1, "Bookmarks");
            Check(document.CanCopy && document.CanPrint, "Unencrypted permissions");
            // A width of 612 matches the 612-point page width, so the expected height is 792.
            var source = document.Render(0, 612, true);
            Check(source.PixelWidth == 612 && source.PixelHeight == 792 && source.IsFrozen, "Rendering");
            // Four bytes per pixel. A byte below 240 shows that something darker than near-white
            // was drawn.
            var pixels = new byte[612 * 792 * 4];
            source.CopyPixels(pixels, 612 * 4, 0);
            Check(pixels.Any(b => b < 240), "Rendered content");
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(source));
            using (var stream = File.Create(Path.Combine(folder, "render.png"))) png.Save(stream);

            // "clarity" appears once on each page, so an uppercase query must find exactly two
            // matches.
            var results = document.Search("CLARITY", System.Threading.CancellationToken.None);
            Check(results.Count == 2 && results[0].Page == 0 && results[1].Page == 1, "Case-insensitive search");
            var range = document.GetRange(0, results[0].Start, results[0].Count);
            Check(range.Text.Equals("clarity", StringComparison.OrdinalIgnoreCase), "Text extraction");
            Check(range.Rectangles.Count > 0 && range.Rectangles.All(r => r.Width > 0 && r.Height > 0), "Search geometry");
            var rectangle = range.Rectangles[0];
            Check(document.HitTest(0, new Point(rectangle.X + rectangle.Width / 2, rectangle.Y + rectangle.Height / 2)) >= 0, "Text hit testing");
            var paginator = new PdfPaginator(document, new Size(816, 1056), new Rect(24, 24, 768, 1008), 1, 1);
            Check(paginator.PageCount == 1 && paginator.GetPage(0).Visual != null, "Print page range");
            Check(paginator.GetPage(0).Size == new Size(816, 1056) && paginator.GetPage(1) == System.Windows.Documents.DocumentPage.Missing, "Print page size and range end");
            using (var cancel = new System.Threading.CancellationTokenSource())
            {
                // The token is cancelled before the call, so Search has to throw rather than
                // return results.
                cancel.Cancel();
                bool cancelled = false;
                try { document.Search("clarity", cancel.Token); }
                catch (OperationCanceledException) { cancelled = true; }
                Check(cancelled, "Search cancellation");
                Check(document.Search("not-present", System.Threading.CancellationToken.None).Count == 0, "No matches");
                // Renders at widths 1400 to 3400 in steps of 400. At 3400 wide, a 612×792 page is
                // 4400 high, which is about 59.8 million bytes at four bytes per pixel.
                for (int i = 1400; i < 3500; i += 400) document.Render(0, i, true);
                Check(document.CachedBytes <= PdfDocument.CacheLimit, "Bounded bitmap cache");
            }
        }
        var fixtures = Path.Combine(AppContext.BaseDirectory, "test-fixtures");
        // The encrypted and special fixtures are optional; these checks are skipped when the
        // folder is absent.
        if (Directory.Exists(fixtures))
        {
            foreach (var revision in new[] { "r2", "r3", "r5", "r6" })
            {
                string encrypted = Path.Combine(fixtures, "encrypted_hello_world_" + revision + ".pdf");
                bool rejected = false;
                try { using (new PdfDocument(encrypted, "incorrect", null)) { } }
                catch (PdfOpenException exception) when (exception.Code == 4) { rejected = true; }
                Check(rejected, "Wrong-password rejection " + revision);
                using var opened = new PdfDocument(encrypted, "âge");
                Check(opened.PageCount > 0 && opened.Render(0, 320, true).PixelWidth == 320, "Encrypted PDF " + revision);
            }
            // The same file opens with restricted permissions under one password and full
            // permissions under the other.
            using (var restricted = new PdfDocument(Path.Combine(fixtures, "encrypted.pdf"), "1234"))
                Check(!restricted.CanCopy && !restricted.CanPrint, "Restricted permissions");
            using (var owner = new PdfDocument(Path.Combine(fixtures, "encrypted.pdf"), "5678"))
                Check(owner.CanCopy && owner.CanPrint, "Owner permissions");
            using (var rotated = new PdfDocument(Path.Combine(fixtures, "rotated_text_90.pdf")))
            {
                Check(rotated.Render(0, 320, true).PixelWidth == 320, "Rotated PDF rendering");
                Check(rotated.GetRange(0, 0, 10000).Text.Length > 0, "Rotated text extraction");
            }
            using (var image = new PdfDocument(Path.Combine(fixtures, "embedded_images.pdf")))
                Check(image.Render(0, 320, true).PixelHeight > 0, "Image PDF rendering");
            using (var unicode = new PdfDocument(Path.Combine(fixtures, "latin_extended.pdf")))
                Check(unicode.GetRange(0, 0, 10000).Text.Any(c => c > 127), "Non-Latin text extraction");
        }
        var unicodePath = Path.Combine(folder, "reading â 文档.pdf");
        File.Copy(path, unicodePath, true);
        using (var document = new PdfDocument(unicodePath)) Check(document.PageCount == 2, "Unicode file path");
        var largePath = Path.Combine(folder, "large.pdf");
        CreateLargeFixture(largePath);
        using (var document = new PdfDocument(largePath))
        {
            Check(document.PageCount == 300 && document.Sizes[0] != document.Sizes[1], "Large mixed-size document");
            Check(document.Search("Large document page", System.Threading.CancellationToken.None).Count == 300, "Large-document search");
            Check(document.Render(299, 500, true).PixelWidth == 500, "Last-page render");
        }

        foreach (var rotated in new[] { false, true })
        {
            string linkPath = Path.Combine(folder, rotated ? "links-rotated.pdf" : "links.pdf");
            CreateFixture(linkPath, true, rotated);
            using var document = new PdfDocument(linkPath);
            var links = document.GetLinks(0);
            // Seven annotations go in and four are expected out.
            Check(links.Count == 4, "Website and internal links; unsupported actions excluded");
            Check(links.Single(link => link.Url != null).Url == "https://example.com/viewer", "Website URL");
            Check(links.Count(link => link.Page == 1) == 3, "Direct, named and GoTo internal destinations");
            // XYZ top 620 on a 792-point page gives (792−620)/792 ≈ 0.217. Only the named and GoTo
            // links carry it; /Fit has no top.
            Check(links.Count(link => link.Fraction > .2 && link.Fraction < .23) == 2, "Internal destination scroll position");
            // Bounds are page fractions. The 1.001 limit allows rounding, and with /Rotate 90 the
            // bounds must still lie inside the page.
            Check(links.All(link => link.Bounds.Width > 0 && link.Bounds.Height > 0 && link.Bounds.Left >= 0 && link.Bounds.Top >= 0 && link.Bounds.Right <= 1.001 && link.Bounds.Bottom <= 1.001), "Rotated link coordinates");
            var view = new PageView(document, 0);
            view.SetLinks(links);
            foreach (var link in links)
                Check(view.LinkAt(new Point(link.Bounds.X + link.Bounds.Width / 2, link.Bounds.Y + link.Bounds.Height / 2)) == link, "Link hit testing");
            // The top-left corner lies outside every link, since all rectangles start at x = 50.
            Check(view.LinkAt(new Point(0, 0)) == null, "Non-link area hit testing");
            // Exercise the shipped WPF layout itself. A transformed overlay would
            // look fine in static bitmaps while pointer hit testing failed after
            // rotating, so arrange the real view in every quarter turn as well.
            var image = document.Render(0, 160, true);
            for (int turns = 0; turns < 4; turns++)
            {
                view.Width = 240;
                view.Height = 320;
                view.SetRotation(turns);
                view.Measure(new Size(240, 320));
                view.Arrange(new Rect(0, 0, 240, 320));
                // Odd quarter turns swap the bitmap's width and height.
                Check(PageView.RotateImage(image, turns).PixelWidth == (turns % 2 == 0 ? image.PixelWidth : image.PixelHeight), "Rotated bitmap dimensions");
                foreach (var link in links)
                {
                    var item = view.DisplayRect(link.Bounds);
                    // DisplayRect yields fractions of the view. Scaling by the actual size gives a
                    // pointer position, and Normalize must map it back onto the same link.
                    var point = view.Normalize(new Point((item.X + item.Width / 2) * view.ActualWidth, (item.Y + item.Height / 2) * view.ActualHeight));
                    Check(view.LinkAt(point) == link, "Viewer rotation preserves link and selection coordinates");
                }
            }
        }

        string invalidPath = Path.Combine(folder, "invalid.pdf");
        File.WriteAllText(invalidPath, "not a PDF");
        bool invalidRejected = false;
        try { using (new PdfDocument(invalidPath)) { } }
        catch (PdfOpenException) { invalidRejected = true; }
        Check(invalidRejected, "Invalid file rejection");

        var store = new SettingsStore(true);
        store.Value.Theme = "Dark";
        // 25 entries against a limit of 20. The newest goes first, so Recent[0] holds page 24.
        for (int i = 0; i < 25; i++) store.Remember($"C:/test/{i}.pdf", i, .5);
        Check(store.Value.Recent.Count == 20, "Recent history limit");
        Check(store.Save(), "Settings save");
        var loaded = new SettingsStore(true);
        loaded.Load();
        Check(loaded.Value.Theme == "Dark" && loaded.Value.Recent[0].Page == 24, "Settings persistence");
        loaded.Remember(invalidPath, 0, 0, true);          // save the opening time
        loaded.Value.Recent[0].RefreshFileSize();
        var openedAt = loaded.Value.Recent[0].LastOpenedAt;
        Check(openedAt.HasValue && loaded.Value.Recent[0].Details.Contains(" · Today "), "Recent opened date and time");
        Check(loaded.Value.Recent[0].SizeBytes == new FileInfo(invalidPath).Length, "Recent file size");
        loaded.Remember(invalidPath, 1, .2, false);        // reading position only
        Check(loaded.Value.Recent[0].LastOpenedAt == openedAt, "Reading position must not overwrite opening time");
        Check(loaded.Save(), "Recent metadata save");
        var reloaded = new SettingsStore(true);
        reloaded.Load();
        Check(reloaded.Value.Recent[0].LastOpenedAt == openedAt && reloaded.Value.Recent[0].SizeBytes == new FileInfo(invalidPath).Length, "Recent metadata persistence");
        Check(new RecentFile { Path = invalidPath }.LastOpenedAt == null, "Legacy history must not fabricate opening times");
        // An upper-cased path must update the existing entry instead of adding a second one.
        reloaded.Remember(invalidPath.ToUpperInvariant(), 3, .4);
        Check(reloaded.Value.Recent.Count(r => r.Path.Equals(invalidPath, StringComparison.OrdinalIgnoreCase)) == 1 && reloaded.Value.Recent[0].Page == 3, "Recent paths match case-insensitively");
        // Yesterday at 09:00 exercises the "Yesterday HH:mm" label.
        reloaded.Value.Recent[0].LastOpenedAt = DateTime.Today.AddDays(-1).AddHours(9);
        Check(reloaded.Value.Recent[0].Details.EndsWith($" · Yesterday {DateTime.Today.AddDays(-1).AddHours(9):HH:mm}"), "Recent opened yesterday");
        // Invalid JSON must produce defaults rather than an exception.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ not json");
        var damaged = new SettingsStore(true);
        damaged.Load();
        Check(damaged.Value.Theme == "System" && damaged.Value.Recent.Count == 0, "Unreadable settings fall back to defaults");
        Check(App.DocumentFailureMessage(new PdfOpenException(4)).Contains("password") && App.DocumentFailureMessage(new PdfOpenException(6)).StartsWith("This PDF appears to be damaged")
            && App.DocumentFailureMessage(new PdfOpenException(2)).StartsWith("Pdfix could not open"), "pdfium error messages");
        // Written only after every check above has passed, because any failure throws first.
        File.WriteAllText(Path.Combine(folder, "self-test-result.txt"), "PASS: rendering; page count; page sizes; bookmarks; permissions; search; text; hit testing; print pagination; cancellation; bounded cache; invalid files; settings persistence; RC4/AES password documents; permissions; rotated pages; image pages; non-Latin text; Unicode paths; 300-page mixed-size document.");
    }
}
