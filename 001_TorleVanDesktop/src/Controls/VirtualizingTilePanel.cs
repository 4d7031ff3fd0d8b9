/*
 * Lays items out as a grid of equal-size tiles and realizes containers only for the rows near the
 * viewport, recycling the rest into pools keyed by the generator's recycle key. MeasureOverride
 * builds the grid model from the item count, the width and a cell size taken from the largest tile
 * measured so far. It realizes the needed range plus any kept tiles, and ArrangeOverride then
 * places every realized tile at the cell the model gives. Collection changes shift or recycle
 * entries in `_realized` so its keys stay aligned with Items. Scroll-into-view and keyboard
 * navigation set `_scrollToIndex`, which keeps the target tile alive until a measure pass brings
 * it into range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using TorleVan.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Generators;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace TorleVan.Desktop.Controls;

public sealed class VirtualizingTilePanel : VirtualizingPanel
{
    /// <summary>
    /// Pool key for containers whose generator returned no recycle key, since dictionary keys can't
    /// be null.
    /// </summary>
    private static readonly object NoRecycleKey = new();

    private Rect _viewport;
    private Size _cell;
    private Thickness _tileMargin;
    private IconGridLayout _layout;
    private bool _isMeasured;
    /// <summary>
    /// Item index to realized container; keys must be moved on inserts and removals so they keep
    /// matching Items.
    /// </summary>
    private readonly Dictionary<int, Control> _realized = new();
    private readonly Dictionary<object, Stack<Control>> _recyclePool = new();
    /// <summary>
    /// Pool key of every container this panel generated; a container missing here is an item that
    /// is its own container and is never pooled.
    /// </summary>
    private readonly Dictionary<Control, object> _recycleKeys = new();
    /// <summary>
    /// Index of the tile being scrolled to, or -1; while set, that tile is kept realized even
    /// outside the needed range.
    /// </summary>
    private int _scrollToIndex = -1;

    public int Columns => _isMeasured ? _layout.Columns : 0;

    public VirtualizingTilePanel() =>
        EffectiveViewportChanged += OnEffectiveViewportChanged;

    /// <summary>
    /// Before the first measure there is no grid model, so nothing is hit; afterwards the smaller
    /// of the tile's left and top margins is passed to the model with the rectangle.
    /// </summary>
    public IReadOnlyList<int> ItemsIn(Rect rectangle) =>
        _isMeasured
            ? _layout.ItemsIn(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom, Math.Min(_tileMargin.Left, _tileMargin.Top))
            : Array.Empty<int>();

    private void OnEffectiveViewportChanged(object? sender, EffectiveViewportChangedEventArgs e)
    {
        var oldViewport = _viewport;
        _viewport = e.EffectiveViewport;

        // A new measure is skipped only when the width moved by at most half a pixel and the
        // needed item range is unchanged, so scrolling within the same rows costs no layout;
        // before the first measure it always invalidates.
        if (!(_isMeasured && Math.Abs(oldViewport.Width - _viewport.Width) <= 0.5 &&
              NeededRange(oldViewport) == NeededRange(_viewport)))
        {
            InvalidateMeasure();
        }
    }

    /// <summary>
    /// Widens the viewport by one cell height above and below so the next row is realized before it
    /// scrolls in; null means the model found no items there.
    /// </summary>
    private (int First, int Last)? NeededRange(Rect viewport) =>
        _layout.ItemsBetween(viewport.Top - _cell.Height, viewport.Bottom + _cell.Height);

    protected override Size MeasureOverride(Size availableSize)
    {
        var items = Items;
        if (items.Count == 0)
        {
            RecycleAll();
            _layout = IconGridLayout.Create(0, 0, _cell.Width, _cell.Height);
            _isMeasured = true;
            return default;
        }

        // Before any effective-viewport event arrives, the available width and the top-level's
        // client height (or 1000) serve as a guess.
        var viewport = _viewport.Height > 0
            ? _viewport
            : new Rect(0, 0, availableSize.Width, TopLevel.GetTopLevel(this)?.ClientSize.Height ?? 1000);
        // In a horizontally unbounded parent the available width is infinite, so the viewport
        // width decides the column count.
        var width = double.IsInfinity(availableSize.Width) ? viewport.Width : availableSize.Width;

        // With no known cell size (first measure or after a Reset) one tile seeds it, the scroll
        // target if set, otherwise index 0 since -1 clamps to 0.
        if (_cell.Width <= 0 || _cell.Height <= 0)
        {
            var first = Realize(Math.Clamp(_scrollToIndex, 0, items.Count - 1));
            first.Measure(Size.Infinity);
            _cell = first.DesiredSize;
            _tileMargin = first.Margin;
        }

        // Converging loop: how much to leave around the viewport depends on the cell
        // size, which depends on what gets measured.
        var startCellSize = _cell;
        // Example: seed cell 100x80, a tile in range measures 120x80; the next pass rebuilds the
        // grid with 120-wide cells, which can change columns and range, and the loop stops once no
        // tile enlarges the cell, after at most three passes.
        for (var pass = 0; pass < 3; pass++)
        {
            _layout = IconGridLayout.Create(items.Count, width, _cell.Width, _cell.Height);
            var range = NeededRange(viewport);

            // The item being scrolled to is kept until it falls inside the range,
            // from then on the range holds it.
            if (_scrollToIndex >= items.Count
                || (range is { } r && _scrollToIndex >= r.First && _scrollToIndex <= r.Last))
            {
                _scrollToIndex = -1;
            }

            // Recycle the tiles that fell out of the range, unless they are kept.
            foreach (var (index, container) in _realized.ToList())
            {
                if (range is { } cached && index >= cached.First && index <= cached.Last)
                {
                    continue;
                }
                // Focused tiles stay realized so keyboard focus is not lost when they scroll out
                // of range.
                if (!IsKept(index, container))
                {
                    Recycle(index, container);
                }
            }

            var biggest = _cell;

            if (range is { } needed)
            {
                for (var index = needed.First; index <= needed.Last; index++)
                {
                    MeasureTile(Realize(index), ref biggest);
                }
            }

            foreach (var (index, container) in _realized)
            {
                // Kept tiles outside the range are measured too.
                if (range is { } measured && index >= measured.First && index <= measured.Last)
                {
                    continue;
                }
                MeasureTile(container, ref biggest);
            }

            if (biggest == _cell)
            {
                break;
            }
            _cell = biggest;
        }

        _isMeasured = true;
        // Only when the cells grew, the old height was known and the view is not at the very top.
        if (_cell.Height > startCellSize.Height && startCellSize.Height > 0 && viewport.Top > 0)
        {
            KeepFirstRowInPlace(viewport.Top, startCellSize.Height);
        }
        return new Size(_layout.Width, _layout.Height);
    }

    // When the cells grow, the rows above the view grow with them and the row at the
    // top of the view would slide down, so this moves the offset to keep that row put.
    private void KeepFirstRowInPlace(double top, double oldCellHeight)
    {
        if (this.FindAncestorOfType<ScrollViewer>() is not { } scroller)
        {
            return;
        }
        // Example: top 250, old height 100 gives row 2 with 50 of it above the view; with new
        // height 120 the target is 290, so the offset grows by 40.
        var firstLine = Math.Floor(top / oldCellHeight);
        var firstLineTop = top - firstLine * oldCellHeight;
        var targetTop = firstLine * _cell.Height + firstLineTop;
        scroller.Offset = new Vector(scroller.Offset.X, scroller.Offset.Y + (targetTop - top));
    }

    private static void MeasureTile(Control container, ref Size biggest)
    {
        // Infinite space gives each tile its natural size; biggest only ever grows.
        container.Measure(Size.Infinity);
        biggest = new Size(Math.Max(biggest.Width, container.DesiredSize.Width), Math.Max(biggest.Height, container.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var (index, container) in _realized)
        {
            container.Arrange(CellRect(index));
        }
        return finalSize;
    }

    // The tile size is only known after measuring, so the positions come from the grid
    // model rather than from the tiles themselves.
    private Rect CellRect(int index)
    {
        var (x, y) = _layout.Position(index);
        return new Rect(x, y, _cell.Width, _cell.Height);
    }

    private bool IsKept(int index, Control container) =>
        index == _scrollToIndex || container.IsKeyboardFocusWithin;

    /// <summary>
    /// Order: an already realized container, then a hidden pooled one with the same key, then a new
    /// one; pooled containers are still children, so only new ones are added.
    /// </summary>
    private Control Realize(int index)
    {
        if (_realized.TryGetValue(index, out var already))
        {
            return already;
        }

        var item = Items[index];
        var generator = ItemContainerGenerator!;
        Control container;
        if (generator.NeedsContainer(item, index, out var recycleKey))
        {
            var poolKey = recycleKey ?? NoRecycleKey;
            if (_recyclePool.TryGetValue(poolKey, out var pool) && pool.TryPop(out var recycled))
            {
                container = recycled;
                container.IsVisible = true;
            }
            else
            {
                container = generator.CreateContainer(item, index, recycleKey)!;
                _recycleKeys[container] = poolKey;
                AddInternalChild(container);
            }
            // Prepared on both paths, so a pooled container gets the new item before it is shown.
            generator.PrepareItemContainer(container, item, index);
        }
        else
        {
            // Items that are already containers.
            container = (Control)item!;
            AddInternalChild(container);
        }

        _realized[index] = container;
        // Called after the container is registered in `_realized`, for both generated and
        // self-container items.
        generator.ItemContainerPrepared(container, item, index);
        return container;
    }

    private void Recycle(int index, Control container)
    {
        _realized.Remove(index);

        if (!_recycleKeys.TryGetValue(container, out var recycleKey))
        {
            // `NeedsContainer` decided the items are already containers, so there's
            // nothing here to recycle.
            RemoveInternalChild(container);
            return;
        }

        // The container stays a child of the panel, hidden, so reusing it needs no re-adding.
        ItemContainerGenerator!.ClearItemContainer(container);
        container.IsVisible = false;
        if (!_recyclePool.TryGetValue(recycleKey, out var pool))
        {
            _recyclePool[recycleKey] = pool = new Stack<Control>();
        }
        pool.Push(container);
    }

    private void RecycleAll()
    {
        foreach (var (index, container) in _realized.ToList())
        {
            Recycle(index, container);
        }
    }

    protected override void OnItemsChanged(IReadOnlyList<object?> items, NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(items, e);

        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                // Containers at or after the insertion point move up by the number of items added.
                Shift(e.NewStartingIndex, e.NewItems!.Count);
                break;
            case NotifyCollectionChangedAction.Remove:
                // A removed scroll target is dropped rather than shifted onto another item.
                if (_scrollToIndex >= e.OldStartingIndex && _scrollToIndex < e.OldStartingIndex + e.OldItems!.Count)
                {
                    _scrollToIndex = -1;
                }
                RecycleRange(e.OldStartingIndex, e.OldItems!.Count);
                // Example: removing 2 items at 5 recycles tiles 5 and 6, and tile 7 becomes 5.
                Shift(e.OldStartingIndex + e.OldItems.Count, -e.OldItems.Count);
                break;
            case NotifyCollectionChangedAction.Replace:
                // Indices are unchanged, but the old containers are recycled so the new items are
                // prepared when re-realized.
                RecycleRange(e.OldStartingIndex, e.OldItems!.Count);
                break;
            default:
                // Any other action resets all tiles; Reset also forgets the cell size so the next
                // measure seeds it again.
                RecycleAll();
                _scrollToIndex = -1;
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    _cell = default;
                }
                break;
        }

        InvalidateMeasure();
    }

    private void RecycleRange(int start, int count)
    {
        foreach (var (index, container) in _realized.ToList())
        {
            if (index >= start && index < start + count)
            {
                Recycle(index, container);
            }
        }
    }

    private void Shift(int start, int delta)
    {
        // Moves back to front so the first move can't land on an index still in use.
        foreach (var (index, container) in _realized.Where(entry => entry.Key >= start)
                                                    .OrderBy(entry => delta > 0 ? -entry.Key : entry.Key)
                                                    .ToList())
        {
            _realized.Remove(index);
            _realized[index + delta] = container;
            ItemContainerGenerator!.ItemContainerIndexChanged(container, index, index + delta);
        }
        if (_scrollToIndex >= start)
        {
            _scrollToIndex += delta;
        }
    }

    protected override Control? ScrollIntoView(int index)
    {
        if (index < 0 || index >= Items.Count || !IsEffectivelyVisible)
        {
            return null;
        }
        // Forces a layout pass if none has run; if the panel still isn't measured, nothing can be
        // positioned.
        if (!_isMeasured)
        {
            UpdateLayout();
        }
        if (!_isMeasured)
        {
            return null;
        }

        // Setting the target makes the next measure keep this tile until it lies in range.
        _scrollToIndex = index;
        var container = Realize(index);
        var biggest = _cell;
        MeasureTile(container, ref biggest);
        // Arranged at once so BringIntoView works on real bounds before the layout pass.
        container.Arrange(CellRect(index));

        // The target row in the tile's own coordinates, with the tile margins taken in,
        // so the tile lands with its margins visible. On the first and last rows the
        // panel's own margin is taken in as well.
        var row = index / _layout.Columns;
        // Example: tile top margin 4 and cell height 88 give a rectangle from -4 of height 88 in
        // the tile's coordinates, covering the whole cell; the first row also takes in the panel's
        // top margin.
        var top = -_tileMargin.Top - (row == 0 ? Margin.Top : 0);
        var bottom = _cell.Height - _tileMargin.Top + (row == _layout.Rows - 1 ? Margin.Bottom : 0);
        container.BringIntoView(new Rect(-_tileMargin.Left, top, _cell.Width, bottom - top));
        UpdateLayout();
        return container;
    }

    protected override Control? ContainerFromIndex(int index) => _realized.GetValueOrDefault(index);

    /// <summary>
    /// Linear scan of the realized tiles; -1 for a container that isn't realized.
    /// </summary>
    protected override int IndexFromContainer(Control container)
    {
        foreach (var (index, tile) in _realized)
        {
            if (ReferenceEquals(tile, container))
            {
                return index;
            }
        }
        return -1;
    }

    protected override IEnumerable<Control> GetRealizedContainers() =>
        _realized.OrderBy(entry => entry.Key).Select(entry => entry.Value);

    protected override IInputElement? GetControl(NavigationDirection direction, IInputElement? from, bool wrap)
    {
        // A source that isn't a realized tile passes -1, and the grid model decides what a move
        // from there gives.
        var index = from is Control container ? IndexFromContainer(container) : -1;
        var move = direction switch
        {
            NavigationDirection.Left or NavigationDirection.Previous => (GridMove?)GridMove.Previous,
            NavigationDirection.Right or NavigationDirection.Next => GridMove.Next,
            NavigationDirection.Up => GridMove.Up,
            NavigationDirection.Down => GridMove.Down,
            NavigationDirection.First => GridMove.First,
            NavigationDirection.Last => GridMove.Last,
            NavigationDirection.PageUp => GridMove.PageUp,
            NavigationDirection.PageDown => GridMove.PageDown,
            _ => null,
        };
        // A page is as many whole cell rows as fit the viewport, at least one; a 500-high view
        // with 120-high cells gives 4.
        var pageRows = _cell.Height > 0 ? Math.Max(1, (int)(_viewport.Height / _cell.Height)) : 1;
        if (move is { } m && _isMeasured && _layout.Move(index, m, pageRows) is { } target)
        {
            // Scrolling the target in realizes it and returns its container as the element to move
            // focus to.
            return ScrollIntoView(target);
        }
        return null;
    }
}
