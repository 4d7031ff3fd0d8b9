/*
 * Turns pointer input over the main window's file views into dragging files out, rubber-band
 * selection, dropping into folders, and navigation gestures. A press records its start point in
 * _dragStart and arms either a drag (_dragPress) or a marquee (_marqueeView); later moves start
 * one of them only after DragThreshold is crossed, and a release clears both. Drops on the file
 * area and the folder tree are judged by the view model, with a side-effect-free peek while
 * hovering and a final decision at the drop. Empty tree space takes drops as pins, and extra mouse
 * buttons, middle clicks and horizontal trackpad swipes drive navigation and tabs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using TorleVan.Core.Models;
using TorleVan.Desktop.Services;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

public partial class MainWindow : Window
{
    private void RememberDragStart(PointerPressedEventArgs e, Point position, Control view)
    {
        // Both the drag and the marquee measure their threshold from this point, so it must be
        // stored before any move arrives.
        _dragStart = position;
        // A drag is armed only from an item's label and never while it is being renamed; any other
        // press, except on a header or scroll bar, may start a marquee (a press in a text box never
        // gets here).
        _dragPress = ItemAt(e.Source) is { IsRenaming: false } && IsOnItemLabel(e, view) ? e : null;
        if (_dragPress is null && !IsOnHeaderOrScrollBar(e.Source))
        {
            PrepareMarquee(e, position, view);
        }
    }

    private bool IsBesideTheName(PointerEventArgs e, Control view)
    {
        if (view != FilesGrid || IsOnItemLabel(e, view))
        {
            return false;
        }

        // The grid must have a column whose SortMemberPath is "Name", or First throws; the header
        // is then found by matching its content to that column's header object.
        var nameColumn = FilesGrid.Columns.First(column => column.SortMemberPath == "Name");
        var header = FilesGrid.GetVisualDescendants().OfType<DataGridColumnHeader>()
            .FirstOrDefault(header => ReferenceEquals(header.Content, nameColumn.Header) && header.IsVisible);
        if (header is null)
        {
            return false;
        }

        // X is relative to the header, so the pointer is beside the name when it lies within the
        // Name column's horizontal span; with a 200-wide header, x = 150 counts and x = 210 does
        // not.
        var x = e.GetPosition(header).X;
        return x >= 0 && x <= header.Bounds.Width;
    }

    // Only a press on an item's label starts a drag. Outside the grid the whole item counts, so
    // icon view always passes; in the grid a TextBlock label counts only as wide as its text.
    private static bool IsOnItemLabel(PointerEventArgs e, Control view)
    {
        // Any view that is not the grid around the source, such as icon view, passes here.
        if (view != (e.Source as Visual)?.FindAncestorOfType<DataGrid>(includeSelf: true))
        {
            return true;
        }

        var row = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(includeSelf: true);
        return row is not null && row.GetVisualDescendants().OfType<Control>()
            .Where(label => label.Classes.Contains("nameLabel") && label.IsVisible)
            .Any(label =>
            {
                // A TextBlock's desired width is its text, unlike its bounds, which fill the cell;
                // with 2 pixels of slack, text 80 wide accepts x from -2 to 82.
                var width = label is TextBlock ? label.DesiredSize.Width : label.Bounds.Width;
                var x = e.GetPosition(label).X;
                return x >= -2 && x <= width + 2;
            });
    }

    private void OnFilesPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A press inside the selection that never became a drag (_dragPress is cleared once one
        // starts) narrows the selection to the pressed item on release.
        if (_pressedInSelection is { } pressed && _dragPress is not null)
            _viewModel!.FileList.SelectedItems = [pressed];
        _pressedInSelection = null;
        _dragPress = null;
        _dragOut = null;
        // An active marquee marks the release handled, so it is not passed on to further handlers.
        if (_marqueeActive)
        {
            e.Handled = true;
        }
        // Called on every release; it returns at once when no marquee was prepared.
        EndMarquee();
    }

    private async void OnFilesPointerMoved(object? sender, PointerEventArgs e)
    {
        // While a marquee is prepared, moves from its own view go only to it.
        if (_marqueeView is not null && sender == _marqueeView)
        {
            MoveMarquee(e);
            return;
        }

        if (_dragPress is not { } press || _viewModel is null || sender is not Control view)
        {
            return;
        }
        var point = e.GetCurrentPoint(view);
        // The button is already up without a release reaching this view, so the armed drag is
        // dropped.
        if (!point.Properties.IsLeftButtonPressed)
        {
            _dragPress = null;
            return;
        }
        // A drag starts only once the pointer has moved DragThreshold or more on at least one
        // axis.
        if (Math.Abs(point.Position.X - _dragStart.X) < DragThreshold && Math.Abs(point.Position.Y - _dragStart.Y) < DragThreshold)
        {
            return;
        }

        // Disarming before the awaits below stops later moves from starting a second drag.
        _dragPress = null;
        var paths = _viewModel.FileList.SelectedItems.Select(i => i.FullPath).ToList();
        if (paths.Count == 0 || this.StorageProvider is not { } provider)
        {
            return;
        }

        // A fresh token: a release (which nulls _dragOut) or another drag during the await leaves
        // a different value, and the drag is abandoned.
        var dragOut = _dragOut = new object();
        // Held locally so the refresh after a move goes to the view model that started the drag.
        var tab = _viewModel;
        var items = await StorageItems.FromPathsAsync(provider, paths);
        if (!ReferenceEquals(_dragOut, dragOut) || items.Count == 0)
        {
            return;
        }

        _dragOut = null;
        var transfer = new DataTransfer();
        foreach (var item in items)
        {
            transfer.Add(DataTransferItem.CreateFile(item));
        }
        // The returned effect is the one the drop target settled on; only Move means the files
        // left this folder.
        var effect = await DragDrop.DoDragDropAsync(press, transfer, DragDropEffects.Copy | DragDropEffects.Move);
        if (effect.HasFlag(DragDropEffects.Move))
        {
            await tab.RefreshAfterDragOutAsync();
        }
    }

    private void PrepareMarquee(PointerPressedEventArgs e, Point position, Control view)
    {
        _marqueeView = view;
        _marqueeActive = false;
        // The anchor is kept in content coordinates, so it stays put as the content scrolls; a
        // press at y = 50 with the grid scrolled 300 below a 30-high header gives 50 + 270 = 320.
        _marqueeAnchor = new Point(position.X, position.Y + ContentOffset(view));
        var mods = e.KeyModifiers;
        // The toggle modifier wins over Shift when both are held.
        _marqueeMode = mods.HasFlag(PlatformUi.ToggleSelectionModifier) ? MarqueeMode.Toggle
            : mods.HasFlag(KeyModifiers.Shift) ? MarqueeMode.Add : MarqueeMode.Replace;
        // Toggle and Add start from the existing selection; Replace starts empty.
        _marqueeInitial = _marqueeMode == MarqueeMode.Replace ? [] : [.. _viewModel!.FileList.SelectedItems];
        // The grid keeps rows virtualized, so walk the model rather than the visual tree.
        _marqueeItems = view == FilesGrid && FilesGrid.CollectionView is { } collection
            ? [.. collection.Cast<FileItemViewModel>()]
            : [.. _viewModel!.FileList.Items];
    }

    private void MoveMarquee(PointerEventArgs e)
    {
        var view = _marqueeView!;
        var point = e.GetCurrentPoint(view);
        if (!point.Properties.IsLeftButtonPressed)
        {
            EndMarquee();
            return;
        }

        // The end point stays in view coordinates; auto-scroll compares it with the view's edges.
        _marqueeEnd = point.Position;
        if (!_marqueeActive)
        {
            if (Math.Abs(point.Position.X - _dragStart.X) < DragThreshold && Math.Abs(point.Position.Y - _dragStart.Y) < DragThreshold)
            {
                return;
            }
            _marqueeActive = true;
            _marqueePointer = e.Pointer;
            // Capturing keeps moves coming to this view while the pointer is outside it, which
            // auto-scroll needs.
            e.Pointer.Capture(view);
            Marquee.IsVisible = true;
            // The timer is created once and reused; it ticks every 40 ms at Input priority until
            // EndMarquee stops it.
            if (_marqueeScrollTimer is null)
            {
                _marqueeScrollTimer = new Avalonia.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(40), Avalonia.Threading.DispatcherPriority.Input, (_, _) => AutoScrollMarquee());
            }
            _marqueeScrollTimer.Start();
        }

        e.Handled = true;
        UpdateMarquee();
    }

    private void EndMarquee()
    {
        if (_marqueeView is null)
        {
            return;
        }
        // The pointer is taken before the fields are cleared; capture is released only if an
        // active marquee took it.
        var pointer = _marqueePointer;
        _marqueeView = null;
        _marqueePointer = null;
        _marqueeScrollTimer?.Stop();
        Marquee.IsVisible = false;
        if (_marqueeActive)
        {
            _marqueeActive = false;
            pointer?.Capture(null);
        }
    }

    // Holding the box against an edge scrolls the content — and the box follows, since its corner
    // stays anchored in content — so the selection grows while the pointer rests. Rows scroll by
    // whole rows, thumbnails smoothly.
    private void AutoScrollMarquee()
    {
        if (_marqueeView is not { } view)
        {
            return;
        }
        // Negative by how far the end is above the rows, positive by how far below the view, zero
        // inside; with rows starting at 30 in a 400-high view, y = 10 gives -20 and y = 450 gives
        // 50.
        var offset = ListTop(view) is var top && _marqueeEnd.Y < top ? _marqueeEnd.Y - top
            : _marqueeEnd.Y > view.Bounds.Height ? _marqueeEnd.Y - view.Bounds.Height : 0;
        if (offset == 0)
        {
            return;
        }

        if (view == FilesGrid)
        {
            if (_marqueeItems.Count == 0 || GridScrollBar() is not { } bar)
            {
                return;
            }
            // One row per tick plus one for each TabTearOffDistance of overshoot; an overshoot of
            // 2.5 times that distance pushes 3 rows.
            var push = 1 + (int)(Math.Abs(offset) / TabTearOffDistance);
            var rowHeight = FilesGrid.RowHeight;
            // The target is the first visible row minus push, or the last visible row plus push;
            // with 24-high rows, Value 240 and ViewportSize 480, push 1 gives row 9 upward and row
            // 30 downward.
            var visible = offset < 0
                ? (int)(bar.Value / rowHeight) - push
                : (int)((bar.Value + bar.ViewportSize) / rowHeight) - 1 + push;
            // Clamping keeps the index inside the model list, so scrolling stops at the first and
            // last rows.
            FilesGrid.ScrollIntoView(_marqueeItems[Math.Clamp(visible, 0, _marqueeItems.Count - 1)], null);
        }
        else if (FilesIcons.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault() is { } scroller)
        {
            // Scrolls half the overshoot, capped at 60, plus 4 in its direction; an offset of 20
            // scrolls 14, and -200 scrolls -64.
            scroller.Offset = new Vector(scroller.Offset.X, scroller.Offset.Y + Math.Clamp(offset / 2, -60, 60) + Math.Sign(offset) * 4);
        }

        // Posted at Background priority so the box is recomputed after the pending scroll and
        // layout.
        Avalonia.Threading.Dispatcher.UIThread.Post(UpdateMarquee, Avalonia.Threading.DispatcherPriority.Background);
    }

    private double ListTop(Control view)
    {
        // Icon view has no header above its content, so it reports 0, as does a grid with no rows
        // presenter.
        if (view != FilesGrid || FilesGrid.GetVisualDescendants().OfType<DataGridRowsPresenter>().FirstOrDefault() is not { } presenter)
        {
            return 0;
        }
        // The presenter's top-left corner in the view gives the height taken by the column headers
        // above the rows.
        return presenter.TranslatePoint(default, view) is { } top ? top.Y : 0;
    }

    /// <summary>
    /// Adding this to a y in the view gives a y in content: for the grid, scroll position minus
    /// header height; for icons, the scroller's offset.
    /// </summary>
    private double ContentOffset(Control view) =>
        view == FilesGrid
            ? (GridScrollBar()?.Value ?? 0) - ListTop(view)
            : FilesIcons.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()?.Offset.Y ?? 0;

    private ScrollBar? GridScrollBar() => FilesGrid.GetVisualDescendants().OfType<ScrollBar>()
        .FirstOrDefault(bar => bar.Orientation == Avalonia.Layout.Orientation.Vertical);

    private void OnFilesDragOver(object? sender, DragEventArgs e)
    {
        var (destination, row) = FilesDropTarget(e);
        e.DragEffects = ToEffects(DecideWhileDragging(e, destination));
        // A row is highlighted only when the drop there would do something.
        SetDropTargetRow(e.DragEffects == DragDropEffects.None ? null : row);
    }

    private async void OnFilesDrop(object? sender, DragEventArgs e)
    {
        // The highlight is cleared first, whatever the drop decides.
        SetDropTargetRow(null);
        await CompleteDropAsync(e, FilesDropTarget(e).destination);
    }

    private void OnTreeDragOver(object? sender, DragEventArgs e)
    {
        var destination = TreeDropTarget(e);
        // Over a node the drop is judged like any folder; over empty space it pins if the view
        // model would accept it; a placeholder node is neither, so it refuses the drop.
        e.DragEffects = destination is not null
            ? ToEffects(DecideWhileDragging(e, destination))
            : IsOverEmptyTreeSpace(e) && _viewModel?.PeekCanPinDropped(DroppedPaths(e)) == true ? PinEffect(e) : DragDropEffects.None;
    }

    private async void OnTreeDrop(object? sender, DragEventArgs e)
    {
        if (TreeDropTarget(e) is { } destination)
        {
            await CompleteDropAsync(e, destination);
        }
        else
        {
            e.DragEffects = IsOverEmptyTreeSpace(e) && _viewModel?.PinDropped(DroppedPaths(e)) == true ? PinEffect(e) : DragDropEffects.None;
        }
    }

    // Drops on the tree outside any of its items are taken as pins.
    private static bool IsOverEmptyTreeSpace(DragEventArgs e)
    {
        var source = e.Source as Visual;
        return source?.FindAncestorOfType<TreeViewItem>(includeSelf: true) is null;
    }

    // Pins honour Link when it is allowed, Copy otherwise.
    private static DragDropEffects PinEffect(DragEventArgs e) =>
        e.DragEffects.HasFlag(DragDropEffects.Link) ? DragDropEffects.Link : DragDropEffects.Copy;

    // Let go: resolve the effect at the drop modifiers and act on it, once.
    private async Task CompleteDropAsync(DragEventArgs e, string? destination)
    {
        // At the drop the final decision is made with the modifiers held at that moment, not the
        // hover peek.
        var action = DecideDrop(e, destination);
        e.DragEffects = ToEffects(action);
        // No destination or a None action reports None to the source and performs nothing.
        if (_viewModel is not null && destination is not null && action != DropAction.None)
        {
            await _viewModel.DropAsync(DroppedPaths(e), destination, action);
        }
    }

    // Same decision, no side effects.
    private DropAction DecideWhileDragging(DragEventArgs e, string? destination) =>
        _viewModel is not null && destination is not null
            ? _viewModel.PeekDropAction(DroppedPaths(e), destination, e.KeyModifiers.HasFlag(PlatformUi.ForceCopyModifier), e.KeyModifiers.HasFlag(PlatformUi.ForceMoveModifier))
            : DropAction.None;

    private DropAction DecideDrop(DragEventArgs e, string? destination) =>
        _viewModel is not null && destination is not null
            ? _viewModel.DecideDropAction(DroppedPaths(e), destination, e.KeyModifiers.HasFlag(PlatformUi.ForceCopyModifier), e.KeyModifiers.HasFlag(PlatformUi.ForceMoveModifier))
            : DropAction.None;

    // The folder a drop on the file area belongs to: the folder under the cursor, or the current
    // one anywhere else.
    private (string? destination, Control? row) FilesDropTarget(DragEventArgs e)
    {
        var source = e.Source as Visual;
        // Grid rows and icon-view list items both count as possible targets.
        var row = ((Control?)source?.FindAncestorOfType<DataGridRow>(includeSelf: true))
            ?? source?.FindAncestorOfType<ListBoxItem>(includeSelf: true);
        // Files and empty space fall back to the current folder, with no row to highlight.
        if (row?.DataContext is not FileItemViewModel { IsFolder: true } folder)
        {
            return (_viewModel?.CurrentPath, null);
        }
        return (folder.FullPath, row);
    }

    private static string? TreeDropTarget(DragEventArgs e) =>
        e.Source is Visual source
        && source.FindAncestorOfType<TreeViewItem>(includeSelf: true)?.DataContext is FolderNodeViewModel { IsPlaceholder: false } node
            ? node.FullPath
            : null;

    /// <summary>
    /// Items with no local path are skipped and trailing separators trimmed, so "C:\Photos\"
    /// becomes "C:\Photos"; no files gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> DroppedPaths(DragEventArgs e) =>
        e.DataTransfer.TryGetFiles()?.Select(item => item.TryGetLocalPath())
            .OfType<string>().Select(Path.TrimEndingDirectorySeparator).ToList() ?? [];

    /// <summary>
    /// Any action other than Copy or Move reports no effect.
    /// </summary>
    private static DragDropEffects ToEffects(DropAction action) => action switch
    {
        DropAction.Copy => DragDropEffects.Copy,
        DropAction.Move => DragDropEffects.Move,
        _ => DragDropEffects.None,
    };

    private void SetDropTargetRow(Control? row)
    {
        // The dropTarget class moves from the old row to the new one; null just clears it.
        if (ReferenceEquals(row, _dropTargetRow))
        {
            return;
        }
        _dropTargetRow?.Classes.Remove("dropTarget");
        _dropTargetRow = row;
        _dropTargetRow?.Classes.Add("dropTarget");
    }

    // Mouse thumb buttons navigate, middle-click closes a tab or opens a folder in a background one.
    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // PointerUpdateKind names the button that changed with this press.
        switch (e.GetCurrentPoint(this).Properties.PointerUpdateKind)
        {
            case PointerUpdateKind.XButton1Pressed:
                Execute(_viewModel.GoBackCommand);
                e.Handled = true;
                break;
            case PointerUpdateKind.XButton2Pressed:
                Execute(_viewModel.GoForwardCommand);
                e.Handled = true;
                break;
            case PointerUpdateKind.MiddleButtonPressed:
                // A tab under the pointer takes precedence over a folder.
                if (TabAt(e.Source) is { } tab)
                {
                    _tabs?.CloseTabCommand.Execute(tab);
                    e.Handled = true;
                }
                else if (FolderAt(e.Source) is { } folder)
                {
                    _viewModel.OpenFolderInBackgroundTabCommand.Execute(folder);
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>
    /// The element must sit inside TabStrip, so other elements whose context is a MainViewModel do
    /// not count as tabs.
    /// </summary>
    private MainViewModel? TabAt(object? source) =>
        source is StyledElement { DataContext: MainViewModel tab } and Visual visual && TabStrip.IsVisualAncestorOf(visual) ? tab : null;

    // The folder a middle click targets: a folder row, a tree node's own folder or a breadcrumb
    // segment; never a placeholder tree node (it has no folder to open).
    private static string? FolderAt(object? source)
    {
        // A file item yields null here rather than falling through to the tree or breadcrumb
        // checks.
        if (ItemAt(source) is { } item)
        {
            return item.IsFolder ? item.FullPath : null;
        }
        if (source is Visual visual)
        {
            return visual.FindAncestorOfType<TreeViewItem>(includeSelf: true)?.DataContext is FolderNodeViewModel { IsPlaceholder: false } node
                   ? node.FullPath
                   : visual.FindAncestorOfType<Button>(includeSelf: true)?.DataContext is BreadcrumbSegment segment
                       ? segment.FullPath
                       : null;
        }
        return null;
    }

    // Two-finger diagonal swipes must not turn pages — only a clear horizontal swipe does.
    private void OnTrackpadSwipe(object? sender, PointerDeltaEventArgs e)
    {
        // Only a move with strictly more horizontal than vertical travel counts; equal deltas are
        // ignored. Positive X goes back.
        if (_viewModel is null || Math.Abs(e.Delta.X) <= Math.Abs(e.Delta.Y))
        {
            return;
        }
        Execute(e.Delta.X > 0 ? _viewModel.GoBackCommand : _viewModel.GoForwardCommand);
        e.Handled = true;
    }

    private static readonly TimeSpan AskKeyboardGrace = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Maps a column's SortMemberPath to its SortColumn; nameof keeps the keys in step with the
    /// property names.
    /// </summary>
    private static readonly Dictionary<string, SortColumn> SortColumnsByMember = new()
    {
        [nameof(FileItemViewModel.Name)] = SortColumn.Name,
        [nameof(FileItemViewModel.Modified)] = SortColumn.Modified,
        [nameof(FileItemViewModel.TypeName)] = SortColumn.Type,
        [nameof(FileItemViewModel.Size)] = SortColumn.Size,
        [nameof(FileItemViewModel.Folder)] = SortColumn.Folder,
        [nameof(FileItemViewModel.TagsText)] = SortColumn.Tags,
    };

    /// <summary>
    /// Losing capture ends the favorite drag so its state does not outlive the gesture.
    /// </summary>
    private void OnFavoritePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        EndFavoriteDrag();
    }
}
