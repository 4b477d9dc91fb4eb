using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Point = System.Windows.Point;

namespace PDFX;

/// <summary>
/// One open book. The row of pages sits between a binding drawn behind it and one drawn over it.
/// Lives where its page goes, so it shares the row's centering.
///
/// Dragging from the outer edge of a page turns that page as a curled leaf. Once the cursor
/// lets go the turn carries on by itself from wherever it had reached, either on to the next
/// pair of pages or back to where it started.
/// </summary>
sealed class BookSpread : Grid
{
    readonly StackPanel _row;
    readonly PageView[] _pages;
    readonly PdfDocument _document;
    readonly int _first;
    readonly Action<int> _navigate;

    // One flat leaf, turned in 3D. The page under the cursor is the front, its other side taken
    // from the next page in the turn's direction. The page two further on lies underneath and
    // never moves. None of these is hit testable, so the pointer falls through to this element.
    readonly Viewport3D _turn = new() { IsHitTestVisible = false };
    readonly Image _under = new() { IsHitTestVisible = false, Stretch = Stretch.Fill };
    readonly Canvas _canvas = new() { IsHitTestVisible = false };
    readonly BindingSurface _turnSpine;
    readonly MeshGeometry3D _mesh = new();
    readonly GeometryModel3D _leaf = new();
    readonly Stopwatch _clock = new();

    // null whenever no turn is under way, which is what IsTurning asks.
    PageView? _dragPage;
    double _progress, _startProgress, _endProgress;
    double _leafX, _leafWidth, _leafHeight;
    double _vertical;
    double _dragStartX;
    int _direction;
    int _generation;
    bool _settling, _turnReady;

    internal bool ContainsPage(int page)
        => page >= _first && page < _first + _pages.Length;

    internal bool IsTurning => _dragPage != null;
    internal double TurnProgress => _progress;

    internal BookSpread(StackPanel row, PageView[] pages, PdfDocument document, int first, Action<int> navigate)
    {
        _row = row;
        _pages = pages;
        _document = document;
        _first = first;
        _navigate = navigate;

        HorizontalAlignment = HorizontalAlignment.Center;
        Focusable = true;
        FocusVisualStyle = null;

        // The back surface carries the drop shadow of the whole book, the front one is drawn
        // over the pages.
        BindingSurface back = new(this, front: false)
        {
            IsHitTestVisible = false,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 24,
                ShadowDepth = 8,
                Opacity = 0.40,
            },
        };
        BindingSurface front = new(this, front: true) { IsHitTestVisible = false };
        _turnSpine = new BindingSurface(this, front: true) { IsHitTestVisible = false };
        _canvas.Children.Add(_under);
        _canvas.Children.Add(_turnSpine);
        _canvas.Children.Add(_turn);

        // Added in drawing order: shadowed back cover, pages, spine shading, the turn, then the
        // rim over all.
        Children.Add(back);
        Children.Add(row);
        Children.Add(front);
        Children.Add(_canvas);
        Children.Add(new BindingRim(this) { IsHitTestVisible = false });
        _canvas.Visibility = Visibility.Hidden;

        _leaf.Geometry = _mesh;
        Model3DGroup model = new();
        model.Children.Add(new AmbientLight(Color.FromRgb(100, 100, 100)));
        model.Children.Add(new DirectionalLight(Color.FromRgb(150, 150, 150), new Vector3D(-0.3, 0.2, -1)));
        model.Children.Add(_leaf);
        _turn.Children.Add(new ModelVisual3D { Content = model });

        PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (BeginTurn(e.GetPosition(this)))
            {
                e.Handled = true;
                Focus();
            }
        };

        PreviewMouseMove += (_, e) =>
        {
            Point point = e.GetPosition(this);
            if (IsTurning && !_settling)
            {
                DragTo(point);
                UpdateHandCursor(point, closed: true);
                e.Handled = true;
            }
            else if (!IsTurning)
            {
                // ForceCursor keeps the hand until the pointer leaves, so the whole strip reads
                // as clickable and drags. Without it WPF resets to the text view around actual
                // text and the hand appears to come and go.
                ForceCursor = CanStart(point) != 0;
                if (ForceCursor) UpdateHandCursor(point, closed: false);
                else Cursor = null;
            }
        };

        PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (IsTurning && !_settling)
            {
                FinishTurn(complete: _progress >= 0.38);
                e.Handled = true;
            }
        };

        LostMouseCapture += (_, _) =>
        {
            // Only a capture lost mid drag cancels. Capture released by FinishTurn or CancelTurn
            // finds _settling set or no turn.
            if (IsTurning && !_settling) CancelTurn();
        };

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && IsTurning)
            {
                FinishTurn(false);
                e.Handled = true;
            }
        };

        SizeChanged += (_, _) =>
        {
            // The bitmaps captured for the leaf no longer match the page size.
            if (IsTurning) CancelTurn();   // the captured page has the wrong aspect now
            // The binding elements draw from the pages' widths, so they are redrawn even when
            // their own size is unchanged.
            foreach (FrameworkElement child in Children.OfType<FrameworkElement>())
                child.InvalidateVisual();
        };

        Unloaded += (_, _) => CancelTurn();
    }

    void AnimateTurn(object? sender, EventArgs args)
    {
        // With client area animation off, t is 1 at once and the turn jumps to its end. Otherwise
        // it lasts 240 ms.
        double t = SystemParameters.ClientAreaAnimation
            ? Math.Min(1, _clock.Elapsed.TotalMilliseconds / 240)
            : 1;

        // Eases out from wherever the drag was let go to the end it was decided for.
        double eased = 1 - Math.Pow(1 - t, 3);
        SetProgress(_startProgress + (_endProgress - _startProgress) * eased);
        if (t < 1) return;

        // Page 0 stands alone, so turning forward from it lands on 1, and turning back from page 1
        // lands on 0. Other spreads move two pages at a time.
        int target = _direction > 0
            ? (_first == 0 ? 1 : _first + 2)
            : (_first <= 1 ? 0 : _first - 2);
        // Read before CancelTurn, and navigation comes only after the turn has been torn down and
        // the frame handler removed.
        bool completed = _endProgress == 1;
        CancelTurn();
        if (completed) _navigate(target);
    }

    void UpdateHandCursor(Point point, bool closed)
    {
        // The hand reflects the outer page on whichever half the pointer is over.
        PageView edge = point.X < ActualWidth / 2 ? _pages[0] : _pages[^1];
        Point onPage = TranslatePoint(point, edge);
        Cursor = PageTurnFeedback.Hand(edge.IsDarkAt(onPage), closed);
    }

    /// <summary>
    /// Whether a page turn can start where the pointer is. The reading area between the
    /// pages is left alone, so selecting text still works.
    /// </summary>
    int CanStart(Point point)
    {
        if (ActualWidth <= 0 || point.Y < 0 || point.Y > ActualHeight) return 0;
        // The strip where a turn can start is 12.5% of the outer page's width, at least 28 px. A
        // 400 px page gives 50 px, a 160 px page 28 px.
        double outer = Math.Max(28, _pages[^1].ActualWidth * 0.125);
        double leftOuter = Math.Max(28, _pages[0].ActualWidth * 0.125);
        // Forward only while pages remain after this spread, back only when it is not the first.
        if (point.X >= ActualWidth - outer && point.X <= ActualWidth && _first + _pages.Length < _document.PageCount) return 1;
        if (point.X >= 0 && point.X <= leftOuter && _first > 0) return -1;
        return 0;
    }

    /// <summary>
    /// Grabs the page under the cursor at once and starts the turn from where it is.
    /// </summary>
    internal bool BeginTurn(Point point, bool capture = true)
    {
        // CanStart also sets the turn's direction: 1 forward from the right edge, -1 back from the
        // left edge.
        if (IsTurning || (_direction = CanStart(point)) == 0) return false;

        _dragPage = _direction > 0 ? _pages[^1] : _pages[0];
        Point origin = _dragPage.TranslatePoint(new Point(), this);
        _leafX = origin.X;
        Border? card = _dragPage.Parent as Border;
        // The leaf takes the size of the page's card when it sits in a Border, so the margin
        // around the page turns with it.
        _leafWidth = card?.ActualWidth ?? _dragPage.ActualWidth;
        _leafHeight = card?.ActualHeight ?? _dragPage.ActualHeight;
        if (_leafWidth <= 0 || _leafHeight <= 0) { _dragPage = null; return false; }

        // The front of the leaf is rendered here at once; the other side comes from the
        // neighbour when it is rendered below.
        RenderTargetBitmap face = new((int)Math.Ceiling(_leafWidth), (int)Math.Ceiling(_leafHeight), 96, 96, PixelFormats.Pbgra32);
        BitmapSource source = PageView.RotateImage(_document.Render(
            _direction > 0 ? _first + _pages.Length - 1 : _first,
            Math.Clamp((int)Math.Ceiling(_dragPage.ActualWidth), 200, 2000)), _dragPage.Rotation);
        DrawingVisual faceVisual = new();
        using (DrawingContext dc = faceVisual.RenderOpen())
        {
            // Paper white first, so the part of the card outside the page image is not transparent
            // on the leaf.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, _leafWidth, _leafHeight));
            dc.DrawImage(source, new Rect(0, 0, _dragPage.ActualWidth, _dragPage.ActualHeight));
        }
        face.Render(faceVisual);
        face.Freeze();
        _leaf.Material = new DiffuseMaterial(new ImageBrush(ShadePaper(face, _direction > 0)));
        _leaf.BackMaterial = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(245, 241, 230)));

        // The page itself stays in the layout, so the surrounding layout does not move under
        // the leaf being turned.
        _dragPage.Opacity = 1;
        _canvas.Visibility = Visibility.Visible;
        _turn.Width = ActualWidth;
        _turn.Height = ActualHeight;
        _turn.Camera = new OrthographicCamera(
            new Point3D(ActualWidth / 2, -ActualHeight / 2, 2000),
            new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), ActualWidth);
        _under.Width = _leafWidth;
        _under.Height = _leafHeight;
        _turnSpine.Width = ActualWidth;
        _turnSpine.Height = ActualHeight;
        // Only the part of the front binding over the leaf's area is drawn above the page
        // underneath.
        _turnSpine.Clip = new RectangleGeometry(new Rect(_leafX, 0, _leafWidth, _leafHeight));
        // The page underneath is filled in once it has been rendered.
        Canvas.SetLeft(_under, _leafX);
        Canvas.SetTop(_under, 0);
        _under.Source = null;
        _under.Visibility = Visibility.Visible;
        _turnSpine.Visibility = Visibility.Visible;
        _turnReady = false;
        _dragStartX = point.X;
        _progress = 0;
        _vertical = point.Y / _leafHeight - 0.5;
        SetProgress(0);
        // The turn state is already set, so a failed capture has to be undone through CancelTurn.
        if (capture && !CaptureMouse()) { CancelTurn(); return false; }
        ForceCursor = true;
        UpdateHandCursor(point, closed: true);
        // The increment claims a new generation, so an older load still running finds a mismatch
        // and stops.
        _ = LoadTurnPagesAsync(++_generation);
        return true;
    }

    /// <summary>
    /// Fills in the other side of the leaf being turned and the page underneath it, rendered
    /// on another thread, and shows the turn once they are there.
    /// </summary>
    async Task LoadTurnPagesAsync(int generation)
    {
        int currentPage = _direction > 0 ? _first + _pages.Length - 1 : _first;
        int back = currentPage + _direction;
        int underneath = currentPage + 2 * _direction;
        int width = Math.Clamp((int)Math.Ceiling(_leafWidth), 200, 1600);
        try
        {
            if (back >= 0 && back < _document.PageCount)
            {
                BitmapSource reverse = await Task.Run(() => _document.Render(back, width));
                // Each await may outlive the turn or be overtaken by a newer one, so results are
                // used only when the generation still matches. That check also means _dragPage is
                // set.
                if (!IsTurning || generation != _generation) return;
                ImageBrush brush = new(ShadePaper(PageView.RotateImage(reverse, _dragPage!.Rotation), _direction < 0))
                {
                    // The back is seen through the leaf, so the image is flipped horizontally
                    // about its centre to read correctly once turned over.
                    RelativeTransform = new ScaleTransform(-1, 1, 0.5, 0.5),
                };
                _leaf.BackMaterial = new DiffuseMaterial(brush);
            }

            if (underneath >= 0 && underneath < _document.PageCount)
            {
                BitmapSource under = await Task.Run(() => _document.Render(underneath, width));
                if (!IsTurning || generation != _generation) return;
                _under.Source = PageView.RotateImage(under, _dragPage!.Rotation);
            }
            else
            {
                // Nothing lies beyond the last page, so there is blank paper underneath.
                DrawingVisual paper = new();
                using (DrawingContext dc = paper.RenderOpen())
                    dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, _leafWidth, _leafHeight));
                RenderTargetBitmap blank = new((int)Math.Ceiling(_leafWidth), (int)Math.Ceiling(_leafHeight), 96, 96, PixelFormats.Pbgra32);
                blank.Render(paper);
                blank.Freeze();
                _under.Source = blank;
            }

            // With the page underneath in place the turn can be shown.
            if (IsTurning && generation == _generation)
            {
                // The leaf stays hidden until the page underneath is in place, so the turn never
                // shows a gap below it.
                _turnReady = true;
                SetProgress(_progress);
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or IOException)
        {
            // The document changed mid turn, which cancels the generation too.
        }
    }

    /// <summary>
    /// Turns from the drag. Height of the cursor against the middle of the page tilts the fold,
    /// horizontal travel from where the drag started is how far the leaf has been turned.
    /// </summary>
    internal void DragTo(Point point)
    {
        if (!IsTurning || _settling) return;
        // -0.5 at the top of the page and 0.5 at the bottom, clamped to ±0.8 when the cursor
        // leaves the page.
        _vertical = Math.Clamp(point.Y / _leafHeight - 0.5, -0.8, 0.8);
        double travelled = _direction > 0 ? _dragStartX - point.X : point.X - _dragStartX;
        // Under 4 px of travel counts as none, so a plain click does not start showing the leaf.
        if (travelled < 4) travelled = 0;
        // A full turn takes two leaf widths of travel. For a 400 px leaf, 400 px gives progress
        // 0.5, and letting go completes the turn from 304 px (0.38).
        SetProgress(Math.Clamp(travelled / (2 * _leafWidth), 0, 1));
    }

    void SetProgress(double progress)
    {
        _progress = progress;
        if (_dragPage != null)
        {
            _dragPage.Opacity = 1;
            // The canvas stays hidden at rest or before the pages beneath are loaded, and the real
            // page shows through instead.
            _canvas.Visibility = progress <= 0.001 || !_turnReady
                ? Visibility.Hidden
                : Visibility.Visible;
        }
        // Texture coordinates and triangles are built only on the first call after CancelTurn
        // empties them. The direction is fixed for a whole turn, so later frames replace only the
        // positions.
        bool shape = _mesh.TextureCoordinates.Count == 0;
        Point3DCollection positions = new();
        PointCollection coordinates = new();
        Int32Collection triangles = new();
        // The page is curled up as it is turned, strongest mid way through and worn out by the
        // time it is flat on the other side.
        double curl = Math.Max(0.001, _leafWidth * 0.12 * Math.Sin(Math.PI * progress));
        for (int row = 0; row <= 8; row++)
        {
            double v = (double)row / 8;
            // The fold line starts at the outer edge and moves to the spine as progress grows,
            // shifted back by half the curl's arc length so the half cylinder is centred on it.
            // The tilt term is zero at both ends of the turn. At progress 1 the curl is 0.001 and
            // the baseline is about 0, so every point folds back to lead ≈ -u * width, the mirror
            // image beyond the spine.
            double baseline = _leafWidth * (1 - progress) - Math.PI * curl / 2
                + (v - 0.5) * _vertical * _leafWidth * Math.Sin(Math.PI * progress) * 0.35;
            for (int column = 0; column <= 64; column++)
            {
                double u = (double)column / 64;
                double fromSpine = u * _leafWidth;
                double lead = fromSpine;
                double z = 0;
                if (lead > baseline)
                {
                    // Past the fold line the paper wraps round a half cylinder, and beyond it
                    // lies flat again, folded back over the rest.
                    double angle = lead - baseline;
                    if (angle < Math.PI * curl)
                    {
                        // a runs from 0 to pi over the half cylinder, so z rises to 2 * curl at
                        // its far end. That matches the flat folded part below, so the paper has
                        // no step.
                        double a = angle / curl;
                        lead = baseline + curl * Math.Sin(a);
                        z = curl * (1 - Math.Cos(a));
                    }
                    else
                    {
                        lead = baseline - (angle - Math.PI * curl);
                        z = 2 * curl;
                    }
                }
                // Mirrored when turning backwards, so the spine is always on the inner edge.
                double x = _direction > 0 ? lead : _leafWidth - lead;
                // 3D y points up, so rows go to negative y. With the camera centred at (width / 2,
                // -height / 2) and its view width equal to ActualWidth, one 3D unit is one pixel
                // of this element.
                positions.Add(new Point3D(_leafX + x, -v * _leafHeight, z));
                if (shape) coordinates.Add(new Point((_direction > 0 ? u : 1 - u), v));
                if (shape && column < 64 && row < 8)
                {
                    // The vertices are 9 rows of 65 columns, so the vertex at (row, column) has
                    // index row * 65 + column.
                    int i = row * (64 + 1) + column;
                    int right = i + 1;
                    int below = i + 64 + 1;
                    int belowRight = below + 1;
                    if (_direction > 0)
                    {
                        triangles.Add(i); triangles.Add(below); triangles.Add(right);
                        triangles.Add(right); triangles.Add(below); triangles.Add(belowRight);
                    }
                    else
                    {
                        triangles.Add(i); triangles.Add(right); triangles.Add(below);
                        triangles.Add(right); triangles.Add(belowRight); triangles.Add(below);
                    }
                }
            }
        }
        positions.Freeze();
        _mesh.Positions = positions;
        if (shape)
        {
            coordinates.Freeze();
            triangles.Freeze();
            _mesh.TextureCoordinates = coordinates;
            _mesh.TriangleIndices = triangles;
        }
        _turn.Effect = new DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 18 + progress * 16,
            ShadowDepth = 5 + progress * 12,
            Opacity = 0.28,
        };
    }

    internal void FinishTurn(bool complete)
    {
        if (!IsTurning || _settling) return;
        // _settling is set before the capture is released, so the LostMouseCapture handler this
        // raises does not cancel the settle animation.
        _settling = true;
        _startProgress = _progress;
        _endProgress = complete ? 1 : 0;
        if (IsMouseCaptured) ReleaseMouseCapture();
        _clock.Restart();
        CompositionTarget.Rendering += AnimateTurn;
        if (complete) PageTurnFeedback.Play();
    }

    internal void CancelTurn()
    {
        CompositionTarget.Rendering -= AnimateTurn;
        // Bumping the generation makes any page loads still awaiting drop their results.
        ++_generation;
        if (_dragPage != null) _dragPage.Opacity = 1;
        // Cleared before the capture is released, so a LostMouseCapture raised from here sees no
        // turn and does not call back in.
        _dragPage = null;
        _settling = false;
        _turnReady = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        _canvas.Visibility = Visibility.Hidden;
        _under.Source = null;
        _leaf.Material = null;
        _leaf.BackMaterial = null;
        // An empty collection makes the next SetProgress rebuild the texture coordinates and
        // triangles for the next turn's direction.
        _mesh.TextureCoordinates = new PointCollection();
        Cursor = null;
        ForceCursor = false;
    }

    /// <summary>
    /// The paper for the leaf, with shading along whichever edge meets the spine and a faint
    /// warm tint over the whole.
    /// </summary>
    BitmapSource ShadePaper(BitmapSource source, bool spineOnLeft)
    {
        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.DrawImage(source, new Rect(0, 0, _leafWidth, _leafHeight));
            LinearGradientBrush spine = SpineShadow(spineOnLeft);
            // The shadow is a 48 px band along the edge that meets the spine.
            dc.DrawRectangle(spine, null, new Rect(spineOnLeft ? 0 : _leafWidth - 48, 0, 48, _leafHeight));
            dc.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(10, 211, 188, 141)), null,
                new Rect(0, 0, _leafWidth, _leafHeight));
        }
        RenderTargetBitmap shaded = new((int)Math.Ceiling(_leafWidth), (int)Math.Ceiling(_leafHeight), 96, 96, PixelFormats.Pbgra32);
        shaded.Render(visual);
        shaded.Freeze();
        return shaded;
    }

    static LinearGradientBrush SpineShadow(bool spineOnLeft)
    {
        LinearGradientBrush brush = new()
        {
            StartPoint = new Point(spineOnLeft ? 1 : 0, 0),
            EndPoint = new Point(spineOnLeft ? 0 : 1, 0),
        };
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(8, 0, 0, 0), 0.55));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(42, 0, 0, 0), 1));
        brush.Freeze();
        return brush;
    }

    sealed class BindingRim : FrameworkElement
    {
        readonly BookSpread _book;

        public BindingRim(BookSpread book) => _book = book;

        protected override void OnRender(DrawingContext dc)
        {
            if (ActualWidth <= 0 || ActualHeight <= 0) return;
            Rect mat = new(0, 0, ActualWidth, ActualHeight);
            // Fills only the corners outside a 6 px rounding, in the frame colour, so the spread
            // gets rounded corners.
            CombinedGeometry frame = new(GeometryCombineMode.Exclude,
                new RectangleGeometry(mat), new RectangleGeometry(mat, 6, 6));
            dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(34, 34, 34)), null, frame);

            if (_book._pages.Length != 2) return;
            double spine = _book._pages[0].ActualWidth;
            double pageHeight = ActualHeight;
            // The curve's half width is 15% of the left page's width, at most 70 px. A 400 px page
            // gives 60 px.
            double curve = Math.Min(70, spine * 0.15);

            StreamGeometry join = new();
            using (StreamGeometryContext sg = join.Open())
            {
                sg.BeginFigure(new Point(spine - curve, 0), isFilled: true, isClosed: true);
                sg.BezierTo(new Point(spine - curve * 0.45, 0), new Point(spine - curve * 0.25, 9), new Point(spine, 9), true, false);
                sg.BezierTo(new Point(spine + curve * 0.25, 9), new Point(spine + curve * 0.45, 0), new Point(spine + curve, 0), true, false);
            }
            StreamGeometry bottomFace = new();
            using (StreamGeometryContext sg = bottomFace.Open())
            {
                sg.BeginFigure(new Point(spine - curve, pageHeight), isFilled: true, isClosed: true);
                sg.BezierTo(new Point(spine - curve * 0.45, pageHeight), new Point(spine - curve * 0.25, pageHeight - 8), new Point(spine, pageHeight - 8), true, false);
                sg.BezierTo(new Point(spine + curve * 0.25, pageHeight - 8), new Point(spine + curve * 0.45, pageHeight), new Point(spine + curve, pageHeight), true, false);
            }
            // The covers reach a little beyond the page at top and bottom, painted in the
            // background colour, so the spine reads as dipping in.
            StreamGeometry joinCover = new();
            using (StreamGeometryContext sg = joinCover.Open())
            {
                sg.BeginFigure(new Point(spine - curve, -13), isFilled: true, isClosed: true);
                sg.LineTo(new Point(spine - curve, -12), true, false);
                sg.BezierTo(new Point(spine - curve * 0.45, -12), new Point(spine - curve * 0.25, -3), new Point(spine, -3), true, false);
                sg.BezierTo(new Point(spine + curve * 0.25, -3), new Point(spine + curve * 0.45, -12), new Point(spine + curve, -12), true, false);
                sg.LineTo(new Point(spine + curve, -13), true, false);
            }
            StreamGeometry bottomCover = new();
            using (StreamGeometryContext sg = bottomCover.Open())
            {
                sg.BeginFigure(new Point(spine - curve, pageHeight + 22), isFilled: true, isClosed: true);
                sg.LineTo(new Point(spine - curve, pageHeight + 21), true, false);
                sg.BezierTo(new Point(spine - curve * 0.45, pageHeight + 21), new Point(spine - curve * 0.25, pageHeight + 13), new Point(spine, pageHeight + 13), true, false);
                sg.BezierTo(new Point(spine + curve * 0.25, pageHeight + 13), new Point(spine + curve * 0.45, pageHeight + 21), new Point(spine + curve, pageHeight + 21), true, false);
                sg.LineTo(new Point(spine + curve, pageHeight + 22), true, false);
            }
            var canvas = (Brush)_book.FindResource("CanvasBg");
            dc.DrawGeometry(canvas, null, joinCover);
            dc.DrawGeometry(canvas, null, bottomCover);
            SolidColorBrush paper = new(Color.FromRgb(32, 32, 32));
            dc.DrawGeometry(paper, null, join);
            dc.DrawGeometry(paper, null, bottomFace);

            dc.PushClip(new RectangleGeometry(
                new Rect(0, pageHeight - 8, ActualWidth, 17), 6, 6));
            // Five page edges 1.7 px apart below the pages, dipping 8 px at the spine to follow
            // the bottom curve.
            for (int arc = 1; arc <= 5; arc++)
            {
                StreamGeometry seam = new();
                using (StreamGeometryContext sg = seam.Open())
                {
                    sg.BeginFigure(new Point(0, pageHeight + arc * 1.7), false, false);
                    sg.LineTo(new Point(spine - curve, pageHeight + arc * 1.7), true, false);
                    sg.BezierTo(
                        new Point(spine - curve * 0.40, pageHeight + arc * 1.7),
                        new Point(spine - curve * 0.20, pageHeight - 8 + arc * 1.7),
                        new Point(spine, pageHeight - 8 + arc * 1.7), true, false);
                    sg.BezierTo(
                        new Point(spine + curve * 0.20, pageHeight - 8 + arc * 1.7),
                        new Point(spine + curve * 0.40, pageHeight + arc * 1.7),
                        new Point(spine + curve, pageHeight + arc * 1.7), true, false);
                    sg.LineTo(new Point(ActualWidth, pageHeight + arc * 1.7), true, false);
                }
                dc.DrawGeometry(null,
                    new Pen(new SolidColorBrush(arc % 2 == 0
                        ? Color.FromRgb(157, 153, 144)
                        : Color.FromRgb(213, 209, 199)), 1),
                    seam);
            }
            dc.Pop();
        }
    }

    sealed class BindingSurface : FrameworkElement
    {
        readonly BookSpread _book;
        readonly bool _front;

        public BindingSurface(BookSpread book, bool front)
        {
            _book = book;
            _front = front;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The back surface extends 12 px beyond the pages on each side and above, and
            // further below, so the book has a cover around its pages.
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;

            if (!_front)
            {
                LinearGradientBrush back = new(
                    Color.FromRgb(36, 36, 36), Color.FromRgb(32, 32, 32), 90);
                dc.DrawRoundedRectangle(back,
                    new Pen(new SolidColorBrush(Color.FromRgb(55, 55, 55)), 1),
                    new Rect(-12, -12, w + 24, h + 33), 18, 18);

                dc.PushClip(new RectangleGeometry(new Rect(0, h - 8, w, 17), 6, 6));
                // The bound is 0 for a two page spread, where BindingRim draws curved edges
                // instead of these straight ones.
                for (int arc = 1; arc <= (_book._pages.Length == 2 ? 0 : 5); arc++)
                    dc.DrawLine(new Pen(new SolidColorBrush(arc % 2 == 0
                            ? Color.FromRgb(175, 166, 145)
                            : Color.FromRgb(226, 218, 198)), 1),
                        new Point(0, h + arc * 1.7), new Point(w, h + arc * 1.7));
                dc.Pop();
                return;
            }

            if (_book._pages.Length == 2)
            {
                // Shade on both sides of the spine between two facing pages.
                double spine = _book._pages[0].ActualWidth;
                dc.DrawRectangle(SpineShadow(false), null, new Rect(spine - 48, 0, 48, h));
                dc.DrawRectangle(SpineShadow(true), null, new Rect(spine, 0, 48, h));
            }

            // A faint warm tint over the whole spread.
            SolidColorBrush mat = new(Color.FromArgb(10, 211, 188, 141));
            dc.DrawRectangle(mat, null, new Rect(0, 0, w, h));
        }
    }
}
