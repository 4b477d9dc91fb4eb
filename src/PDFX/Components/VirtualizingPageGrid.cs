/*
 * Defines the overview's page items and a panel that lays them out as a grid of fixed-size cells
 * and scrolls only vertically, in pixels. The panel implements IScrollInfo itself:
 * UpdateScrollInfo and ScrollTo keep _offset, _viewport and _extent, and report changes to
 * ScrollOwner. MeasureOverride does the main work: it refreshes the scroll state, applies any
 * index queued by BringIndexIntoView, generates containers for the visible rows plus a margin, and
 * removes the others. ArrangeOverride then places each realized child from its item index and the
 * offset, and OnItemsChanged drops children whose items were removed, replaced, moved or reset.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PDFX;

/// <summary>One page of the "All pages" overview; <see cref="Image"/> is filled in once the page is rendered.</summary>
public sealed class ThumbnailItem(int index) : INotifyPropertyChanged
{
    private ImageSource? _image;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Index { get; } = index;

    /// <summary>
    /// One-based page number for display; Index is zero-based.
    /// </summary>
    public int Number => Index + 1;

    public ImageSource? Image
    {
        get => _image;
        set
        {
            // Compared by reference, so assigning the same image object raises no PropertyChanged.
            if (ReferenceEquals(_image, value))
            {
                return;
            }

            _image = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
        }
    }
}

/// <summary>Virtualizing grid of 150 px columns and 202 px rows that scrolls itself in pixels and realizes only the rows near the viewport.</summary>
public sealed class VirtualizingPageGrid : VirtualizingPanel, IScrollInfo
{
    private const double ColumnWidth = 150;
    private const double RowHeight = 202;
    private const double LineHeight = 48;
    private const int WheelLines = 3;

    private Size _extent;
    private Size _viewport;
    private double _offset;
    /// <summary>
    /// Item index to bring into view at the next measure; -1 means none.
    /// </summary>
    private int _pendingIndex = -1;

    public bool CanVerticallyScroll { get; set; }

    public bool CanHorizontallyScroll { get; set; }

    public double ExtentWidth => _extent.Width;

    public double ExtentHeight => _extent.Height;

    public double ViewportWidth => _viewport.Width;

    public double ViewportHeight => _viewport.Height;

    public double HorizontalOffset => 0;

    public double VerticalOffset => _offset;

    public ScrollViewer? ScrollOwner { get; set; }

    /// <summary>
    /// Zero when the panel has no items owner or the owner has no items.
    /// </summary>
    private int ItemCount => ItemsControl.GetItemsOwner(this) is { HasItems: true } owner ? owner.Items.Count : 0;

    /// <summary>
    /// Counts the whole columns that fit, at least one: a width of 620 gives 4, and a width of 100
    /// still gives 1.
    /// </summary>
    private static int Columns(double width) => Math.Max(1, (int)(width / ColumnWidth));

    protected override Size MeasureOverride(Size availableSize)
    {
        UIElementCollection children = InternalChildren;
        IItemContainerGenerator generator = ItemContainerGenerator;
        int count = ItemCount;
        // With unbounded space, the grid is one column wide and as tall as all its rows, so the
        // returned size is never infinite.
        double width = double.IsInfinity(availableSize.Width) ? ColumnWidth : availableSize.Width;
        int columns = Columns(width);
        double height = double.IsInfinity(availableSize.Height) ? Math.Ceiling(count / (double)columns) * RowHeight : availableSize.Height;
        UpdateScrollInfo(new Size(width, height), count);
        // The queued index is applied after UpdateScrollInfo, because ShowRow clamps against the
        // new extent and viewport.
        if (_pendingIndex >= 0)
        {
            if (_pendingIndex < count)
            {
                ShowRow(_pendingIndex / columns);
            }

            _pendingIndex = -1;
        }

        // One row above and two below the visible ones are realized too: an offset of 500 in a
        // 404-pixel viewport gives rows 1 through 6 (2 - 1, and 4 + 2).
        int firstRow = Math.Max(0, (int)(_offset / RowHeight) - 1);
        int lastRow = (int)((_offset + height) / RowHeight) + 2;
        int first = firstRow * columns;
        int last = Math.Min(count - 1, (lastRow + 1) * columns - 1);
        if (generator is not null && first <= last)
        {
            Size cell = new(width / columns, RowHeight);
            GeneratorPosition start = generator.GeneratorPositionFromIndex(first);
            // A position with a nonzero offset lies after realized child Index, so the new child
            // goes one slot later.
            int childIndex = start.Offset == 0 ? start.Index : start.Index + 1;
            using (generator.StartAt(start, GeneratorDirection.Forward, true))
            {
                for (int index = first; index <= last; index++, childIndex++)
                {
                    if (generator.GenerateNext(out bool newlyRealized) is not UIElement child)
                    {
                        break;
                    }

                    // Only newly generated containers are inserted and prepared; containers that
                    // already exist are just measured again.
                    if (newlyRealized)
                    {
                        if (childIndex >= children.Count)
                        {
                            AddInternalChild(child);
                        }
                        else
                        {
                            InsertInternalChild(childIndex, child);
                        }

                        generator.PrepareItemContainer(child);
                    }

                    child.Measure(cell);
                }
            }
        }

        if (generator is not null)
        {
            // Walks backward so that removing a child does not shift the positions still to be
            // checked.
            for (int child = children.Count - 1; child >= 0; child--)
            {
                GeneratorPosition position = new(child, 0);
                int index = generator.IndexFromGeneratorPosition(position);
                // Children outside the realized range are removed from both the generator and the
                // panel.
                if (index < first || index > last)
                {
                    generator.Remove(position, 1);
                    RemoveInternalChildRange(child, 1);
                }
            }
        }

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        UIElementCollection children = InternalChildren;
        IItemContainerGenerator generator = ItemContainerGenerator;
        // Columns share the viewport width evenly, the same cell width that measure used.
        int columns = Columns(_viewport.Width);
        double cell = _viewport.Width / columns;
        for (int child = 0; child < children.Count; child++)
        {
            int index = generator?.IndexFromGeneratorPosition(new GeneratorPosition(child, 0)) ?? child;
            // Item 7 in 4 columns of 155 px goes to column 3, row 1: x 465, and y 202 minus the
            // offset.
            children[child].Arrange(new Rect(index % columns * cell, index / columns * RowHeight - _offset, cell, RowHeight));
        }

        return finalSize;
    }

    /// <summary>
    /// Add needs no handling here; containers are only generated in MeasureOverride.
    /// </summary>
    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        switch (args.Action)
        {
            case NotifyCollectionChangedAction.Remove:
            case NotifyCollectionChangedAction.Replace:
                RemoveChildren(args.Position, args.ItemUICount);
                break;
            case NotifyCollectionChangedAction.Move:
                RemoveChildren(args.OldPosition, args.ItemUICount);
                break;
            case NotifyCollectionChangedAction.Reset:
                RemoveChildren(new GeneratorPosition(0, 0), InternalChildren.Count);
                break;
        }
    }

    protected override void BringIndexIntoView(int index)
    {
        int count = ItemCount;
        if (index < 0 || index >= count)
        {
            return;
        }

        // Kept so that the next measure scrolls again with the real viewport and count; scrolling
        // happens now only if a viewport already exists.
        _pendingIndex = index;
        if (_viewport.Width > 0)
        {
            UpdateScrollInfo(_viewport, count);
            ShowRow(index / Columns(_viewport.Width));
        }

        InvalidateMeasure();
    }

    public void SetVerticalOffset(double offset)
    {
        // An explicit scroll cancels a queued bring-into-view, so the next measure does not jump
        // back.
        _pendingIndex = -1;
        if (ScrollTo(offset))
        {
            InvalidateMeasure();
        }
    }

    /// <summary>
    /// Horizontal requests have no effect; HorizontalOffset is always 0 and the extent is as wide
    /// as the viewport.
    /// </summary>
    public void SetHorizontalOffset(double offset)
    {
    }

    public void LineUp() => SetVerticalOffset(_offset - LineHeight);

    public void LineDown() => SetVerticalOffset(_offset + LineHeight);

    public void PageUp() => SetVerticalOffset(_offset - _viewport.Height);

    public void PageDown() => SetVerticalOffset(_offset + _viewport.Height);

    public void MouseWheelUp() => SetVerticalOffset(_offset - WheelLines * LineHeight);

    public void MouseWheelDown() => SetVerticalOffset(_offset + WheelLines * LineHeight);

    public void LineLeft()
    {
    }

    public void LineRight()
    {
    }

    public void PageLeft()
    {
    }

    public void PageRight()
    {
    }

    public void MouseWheelLeft()
    {
    }

    public void MouseWheelRight()
    {
    }

    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        DependencyObject? element = visual;
        // Climbs from the visual to the panel's direct child, which is its container.
        while (element is not null && !ReferenceEquals(VisualTreeHelper.GetParent(element), this))
        {
            element = VisualTreeHelper.GetParent(element);
        }

        int child = element is UIElement container ? InternalChildren.IndexOf(container) : -1;
        int index = child >= 0 ? ItemContainerGenerator?.IndexFromGeneratorPosition(new GeneratorPosition(child, 0)) ?? -1 : -1;
        // A visual that is not inside a realized container gives an empty rectangle.
        if (index < 0)
        {
            return Rect.Empty;
        }

        int columns = Columns(_viewport.Width);
        double cell = _viewport.Width / columns;
        _pendingIndex = -1;
        if (ShowRow(index / columns))
        {
            InvalidateMeasure();
        }

        // Computed after ShowRow, so the rectangle is relative to the new offset.
        return new Rect(index % columns * cell, index / columns * RowHeight - _offset, cell, RowHeight);
    }

    private void RemoveChildren(GeneratorPosition position, int count)
    {
        // Same rule as in measure: a nonzero offset means the first affected child comes after
        // position.Index.
        int start = position.Offset > 0 ? position.Index + 1 : position.Index;
        // Capped at the children that exist, so a count beyond them does not make the removal go
        // out of range.
        count = Math.Min(count, InternalChildren.Count - start);
        if (start >= 0 && count > 0)
        {
            RemoveInternalChildRange(start, count);
        }
    }

    private void UpdateScrollInfo(Size viewport, int count)
    {
        // The extent is as wide as the viewport and as tall as all rows: 10 items in 4 columns
        // need 3 rows, 606 px.
        Size extent = new(viewport.Width, Math.Ceiling(count / (double)Columns(viewport.Width)) * RowHeight);
        bool changed = extent != _extent || viewport != _viewport;
        _extent = extent;
        _viewport = viewport;
        // Clamping keeps the offset valid when the extent shrinks or the viewport grows; the Max
        // with 0 covers content shorter than the viewport.
        double offset = Math.Clamp(_offset, 0, Math.Max(0, _extent.Height - _viewport.Height));
        changed |= offset != _offset;
        _offset = offset;
        if (changed)
        {
            ScrollOwner?.InvalidateScrollInfo();
        }
    }

    /// <summary>
    /// Scrolls as little as needed: a row below the viewport is aligned to its bottom edge, and a
    /// row above to its top. Offset 0 with a 404 px viewport and row 3 gives 606 + 202 - 404 = 404.
    /// Returns whether the offset changed.
    /// </summary>
    private bool ShowRow(int row)
    {
        double top = row * RowHeight;
        double offset = _offset;
        if (top + RowHeight > offset + _viewport.Height)
        {
            offset = top + RowHeight - _viewport.Height;
        }

        if (top < offset)
        {
            offset = top;
        }

        return ScrollTo(offset);
    }

    private bool ScrollTo(double offset)
    {
        // Math.Clamp would pass NaN through, so NaN is rejected first.
        if (double.IsNaN(offset))
        {
            return false;
        }

        offset = Math.Clamp(offset, 0, Math.Max(0, _extent.Height - _viewport.Height));
        // Returns false when nothing moved, so callers skip InvalidateMeasure.
        if (offset == _offset)
        {
            return false;
        }

        _offset = offset;
        ScrollOwner?.InvalidateScrollInfo();
        return true;
    }
}
