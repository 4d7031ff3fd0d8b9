using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TorleVan.Desktop.Controls;
using TorleVan.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorleVan.Desktop.Views;

public partial class MainWindow : Window
{
    private WindowViewModel? _tabs;        // the shared tab strip of this window
    private MainViewModel? _viewModel;     // the tab currently on screen
    private bool _isSyncingSelection;
    // True while switching tabs: keeps the selection sync off and the row focus off,
    // so the list reloading into the new tab neither dims that one's selection nor
    // steals the keyboard from the tab strip.
    private bool _isSwitchingTab;
    // The preview pane's width, carried between tabs.
    private double _previewWidth = 380d;
    // How far a tab press may wander off the strip before it tears the tab out.
    private const double TabTearOffDistance = 40d;
    private MainViewModel? _draggedTab;    // the tab being reordered
    private Point _tabPress;               // where that press landed
    private bool _isDraggingTab;           // true once the press has turned into a drag
    private Avalonia.Threading.DispatcherTimer? _marqueeScrollTimer;
    private MainViewModel? _hoveredTab;    // the tab under a file being dragged over the strip
    private DispatcherTimer? _tabHoverTimer;
    private bool _savingBeforeClose;
    private DateTime _askKeepsKeyboardUntil;
    private KeyModifiers _filesPressModifiers = KeyModifiers.None;
    private FolderNodeViewModel? _draggedFavorite;   // the favorite being reordered
    private FolderNodeViewModel? _lastFavoriteTarget;
    private Point _favoritePress;
    private bool _isDraggingFavorite;
    private QuickLookWindow? _quickLookWindow;
    private const double DragThreshold = 6d;
    private PointerPressedEventArgs? _dragPress;
    private Point _dragStart;
    private object? _dragOut;
    private Control? _marqueeView;
    private bool _marqueeActive;
    private IPointer? _marqueePointer;
    private Point _marqueeAnchor;
    private Point _marqueeEnd;
    private MarqueeMode _marqueeMode;
    private IReadOnlyList<FileItemViewModel> _marqueeInitial = Array.Empty<FileItemViewModel>();
    private IReadOnlyList<FileItemViewModel> _marqueeItems = Array.Empty<FileItemViewModel>();
    private Control? _dropTargetRow;

    // ---- Initialization

    public MainWindow()
    {
        InitializeComponent();
        AskPane.LeaveRequested += OnListFocusRequested;
        // Leave room for the traffic-light buttons the transparent title bar draws on macOS.
        if (OperatingSystem.IsMacOS())
            TitleBarContent.Margin = new Thickness(80, 0, 0, 0);
        // Left unset, the title bar would inherit the window's DataContext, which is the tab. It
        // only gets the WindowViewModel through the Tabs setter.
        TitleBarContent.DataContext = null;

        FolderTree.AddHandler(PointerPressedEvent, OnTreePointerPressed, RoutingStrategies.Tunnel);
        // Moves and releases are taken even when a tree item has handled them, so a favorite drag
        // is tracked across the items.
        FolderTree.AddHandler(PointerMovedEvent, OnTreePointerMoved, RoutingStrategies.Tunnel, true);
        FolderTree.AddHandler(PointerReleasedEvent, OnTreePointerReleased, RoutingStrategies.Tunnel, true);
        // Losing capture, for example to another window, ends the favorite drag so no
        // half-finished reorder stays behind.
        FolderTree.PointerCaptureLost += (_, _) => EndFavoriteDrag();
        FolderTree.AddHandler(KeyDownEvent, OnTreeKeyDown, RoutingStrategies.Tunnel);
        FilesGrid.SelectionChanged += OnViewSelectionChanged;
        FilesIcons.SelectionChanged += OnViewSelectionChanged;
        FilesIcons.ContainerPrepared += OnIconContainerPrepared;
        FilesGrid.LoadingRow += OnGridLoadingRow;
        foreach (var view in FileViews)
        {
            view.AddHandler(KeyDownEvent, OnFilesKeyDown, RoutingStrategies.Tunnel);
            view.AddHandler(TextInputEvent, OnFilesTextInput, RoutingStrategies.Tunnel);
            view.AddHandler(PointerPressedEvent, OnFilesPointerPressed, RoutingStrategies.Tunnel);
            view.AddHandler(RenameBox.CommitRequestedEvent, OnRenameCommitRequested);
            view.AddHandler(RenameBox.CancelRequestedEvent, OnRenameCancelRequested);
            view.AddHandler(PointerMovedEvent, OnFilesPointerMoved, RoutingStrategies.Tunnel);
            view.AddHandler(PointerReleasedEvent, OnFilesPointerReleased, RoutingStrategies.Tunnel);
            // A marquee without capture would keep selecting after the button is gone.
            view.PointerCaptureLost += (_, _) => EndMarquee();
            DragDrop.AddDragOverHandler(view, OnFilesDragOver);
            DragDrop.AddDragLeaveHandler(view, (_, _) => SetDropTargetRow(null));
            DragDrop.AddDropHandler(view, OnFilesDrop);
        }
        DragDrop.AddDragOverHandler(FolderTree, OnTreeDragOver);
        DragDrop.AddDropHandler(FolderTree, OnTreeDrop);

        // Tunnel routing sees the press before a tab item handles it, so the tab strip can record
        // the context tab for the menu.
        TabStrip.AddHandler(PointerPressedEvent, OnTabStripPointerPressed, RoutingStrategies.Tunnel);
        TabStrip.AddHandler(PointerMovedEvent, OnTabStripPointerMoved);
        TabStrip.AddHandler(PointerReleasedEvent, OnTabStripPointerReleased);
        TabStrip.PointerCaptureLost += (_, _) => EndTabDrag();
        DragDrop.AddDragOverHandler(TabStrip, OnTabStripDragOver);
        DragDrop.AddDragLeaveHandler(TabStrip, (_, _) => HoverTab(null));
        DragDrop.AddDropHandler(TabStrip, OnTabStripDrop);

        // Selecting a menu item closes the menu.
        foreach (var menu in new[] { FilesGrid.ContextMenu, FolderTree.ContextMenu })
            menu?.AddHandler(Button.ClickEvent,
                (object? sender, RoutedEventArgs _) => (sender as ContextMenu)?.Close());
        FilesGrid.ContextMenu?.AddHandler(KeyDownEvent,
            (_, e) => OnFilesMenuOptionKey(e, true), RoutingStrategies.Tunnel, true);
        FilesGrid.ContextMenu?.AddHandler(KeyUpEvent,
            (_, e) => OnFilesMenuOptionKey(e, false), RoutingStrategies.Tunnel, true);

        // Clicking anywhere into a view lands the keyboard on that view.
        AddHandler(PointerPressedEvent, OnWindowPointerPressed, RoutingStrategies.Tunnel);
        AddHandler(PointerTouchPadGestureSwipeEvent, OnTrackpadSwipe);
        AddHandler(KeyDownEvent, OnWindowKeyDown);
        AddHandler(KeyDownEvent, OnWindowTabKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnWindowKeysTunnel, RoutingStrategies.Tunnel);
        // Posted at Background priority, so the focus goes back to the list once activation has
        // settled.
        Activated += (_, _) => Dispatcher.UIThread.Post(() => RestoreListFocus(false), DispatcherPriority.Background);

        SearchBox.AddHandler(KeyDownEvent, OnSearchBoxKeyDown, RoutingStrategies.Tunnel);
    }

    // Is the keyboard on the file list, or nowhere in particular?
    public bool FileListHasKeyboard(IInputElement? focused) =>
        focused == null || ReferenceEquals(focused, this) ||
        (focused is Visual visual &&
            (FilesGrid.IsVisualAncestorOf(visual) || ReferenceEquals(visual, FilesGrid) ||
             FilesIcons.IsVisualAncestorOf(visual) || ReferenceEquals(visual, FilesIcons)));

    // ---- View model binding

    // The tab strip of this window. Adopting or detaching replaces the whole value, and
    // so hangs a different WindowViewModel onto TitleBarContent.
    public WindowViewModel? Tabs
    {
        get => _tabs;
        set
        {
            // Unhooking the old strip stops it from closing or switching this window after another
            // strip takes over.
            if (_tabs != null)
            {
                _tabs.PropertyChanged -= OnTabsPropertyChanged;
                _tabs.CloseRequested -= OnLastTabClosed;
            }
            _tabs = value;
            TitleBarContent.DataContext = value;
            if (value != null)
            {
                value.PropertyChanged += OnTabsPropertyChanged;
                value.CloseRequested += OnLastTabClosed;
                ShowTab(value.SelectedTab);
            }
        }
    }

    // ---- Tabs

    // The strip lives in the title bar above, but a tab is a window all of its own: the
    // toolbar, the lists and everything else below are bound to the selected tab alone.
    private void OnTabsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes on the strip leave the tab on screen alone.
        if (e.PropertyName == nameof(WindowViewModel.SelectedTab) && _tabs != null)
            ShowTab(_tabs.SelectedTab);
    }

    private void OnLastTabClosed(object? sender, EventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Clearing Tabs unhooks its events, so a closed window no longer reacts to tab changes.
        Tabs = null;
        DataContext = null;
    }

    // Swaps the tab on screen for another one. The list binds to live collections, so
    // moving on to that tab's own collection is the whole of the switch - except for the
    // column layout, which is per tab and is fitted once the list fills for the first time.
    private void ShowTab(MainViewModel tab)
    {
        // Rebinding the same tab would set _isSwitchingTab and reload for nothing.
        if (ReferenceEquals(DataContext, tab))
            return;
        // The rebinding reloads the list and resets the focus, which would otherwise
        // start a second, unrequested bout of activity.
        _isSwitchingTab = true;

        // The tree node and folder the tab showed before the rebinding.
        var treeFolder = tab.SelectedFolder;
        var shownFolder = tab.CurrentPath;

        DataContext = tab;
        // Loaded priority runs after the rebinding has laid out, so the columns, sort and
        // selection are applied to the rows of the new tab.
        Dispatcher.UIThread.Post(() =>
        {
            _isSwitchingTab = false;
            // A later switch to another tab has taken over.
            if (!ReferenceEquals(_viewModel, tab))
                return;
            // The folder on screen reads a tree node, and the tabs share folder nodes
            if (TreeFolderToGiveBack(tab.SelectedFolder, treeFolder, tab.CurrentPath, shownFolder)
                    is FolderNodeViewModel remembered)
                tab.SelectedFolder = remembered;
            ShowFolderColumns(tab.FileList);
            ShowSortInGrid();
            ShowSelectionInViews();
            ScrollBreadcrumbsToEnd();
            // Back to the keys
            RestoreListFocus(true);
        }, DispatcherPriority.Loaded);
    }

    // The tree node the tab itself picked up, when the tab lost its tree node during the
    // switch while still showing the same folder. Never points the tab at another folder,
    // and needs no node when there is no folder.
    internal static T? TreeFolderToGiveBack<T>(T? selectedNow, T? selectedThen,
                                               string shownNow, string shownThen)
        where T : class =>
        selectedNow == null && selectedThen != null && shownNow == shownThen
            ? selectedThen : null;

    // ---- Tab context menu

    // A right click or a control click marks the tab the context menu is for.
    private void OnTabStripPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(TabStrip);
        // Only right clicks and control clicks set ContextTab. A plain left press leaves it as it
        // was.
        if (_tabs != null &&
            (point.Properties.IsRightButtonPressed || IsControlClick(e, point)))
            _tabs.ContextTab = TabAt(e.Source);
    }

    private void OnMoreMenuOpening(object? sender, EventArgs e)
    {
        // Without a command bar entry, or without a DefaultFileViewer on the App, the item keeps
        // its current state.
        if (!PlatformUi.DefaultFileViewerInCommandBar ||
            Avalonia.Application.Current is not App { DefaultFileViewer: { } viewer })
            return;
        // The system may have changed the default since the menu last opened, so the state is read
        // again before the header is chosen.
        viewer.Refresh();
        DefaultFileViewerItem.Header = viewer.IsDefault
            ? PlatformUi.RestoreDefaultFileViewerHeader(viewer.SystemViewerName)
            : PlatformUi.MakeDefaultFileViewerHeader;
        DefaultFileViewerItem.Command = viewer.ToggleCommand;
        // Undoing is always allowed while this app is the default. Becoming the default depends on
        // the viewer reporting it can.
        DefaultFileViewerItem.IsEnabled = viewer.IsDefault || viewer.CanBecomeDefault;
        ToolTip.SetTip(DefaultFileViewerItem,
            DefaultFileViewerItem.IsEnabled ? null : PlatformUi.DefaultFileViewerUnavailableTip);
    }

    private void OnTabMenuOpening(object? sender, CancelEventArgs e)
    {
        var tab = _tabs?.ContextTab;
        // The tab may have closed or moved away since the press. A comparison with "!= true" also
        // cancels when _tabs is null.
        if (tab == null || _tabs.Tabs.Contains(tab) != true)
            e.Cancel = true;
    }

    // A tab is reordered by dragging it along the strip, and brought forward by a click;
    // a control click opens its context menu instead.
    private void OnTabPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_tabs == null || (sender as Control)?.DataContext is not MainViewModel tab)
            return;
        var point = e.GetCurrentPoint(TabStrip);
        if (IsControlClick(e, point))
        {
            e.Handled = true;
            OpenContextMenu(e);
            return;
        }
        if (point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
        {
            _tabs.SelectedTab = tab;
            // Not a window drag: the press is taken for a reorder instead.
            _draggedTab = tab;
            _tabPress = point.Position;
            // Capturing the strip keeps move and release events coming while the pointer wanders
            // off it for a tear-out.
            e.Pointer.Capture(TabStrip);
            e.Handled = true;
        }
    }

    private void OnTabStripPointerMoved(object? sender, PointerEventArgs e)
    {
        var tab = _draggedTab;
        if (tab == null || _tabs == null)
            return;
        var position = e.GetPosition(TabStrip);
        if (!_isDraggingTab)
        {
            // A click without a drag must not reorder, not even by a pixel.
            var travel = position - _tabPress;
            // A move past the threshold on either axis starts the drag.
            if (Math.Abs(travel.X) < DragThreshold && Math.Abs(travel.Y) < DragThreshold)
                return;
            _isDraggingTab = true;
        }

        var detaching = IsOutsideTabStrip(position);
        // Half opacity shows that a release here would tear the tab out or carry it to another
        // window.
        if (TabStrip.ContainerFromItem(tab) is { } container)
            container.Opacity = detaching ? 0.5 : 1;
        // While off the strip the order stays as it was, so an abandoned tear-out leaves the tabs
        // in place.
        if (!detaching)
            _tabs.MoveTab(tab, (int)(position.X / TabWidth(this)));
    }

    private void OnTabStripPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var tab = _draggedTab;
        // Read both fields first. Capture(null) raises PointerCaptureLost, which runs EndTabDrag
        // and clears _draggedTab and _isDraggingTab.
        var dragging = _isDraggingTab;
        var position = e.GetPosition(TabStrip);
        e.Pointer.Capture(null);
        EndTabDrag();
        if (tab == null || !dragging || _tabs == null || !IsOutsideTabStrip(position))
            return;

        // Into another window's strip instead of tearing out.
        var screen = TabStrip.PointToScreen(position);
        if (WindowWithTabStripAt(screen) is { Tabs: { } target } other)
        {
            // Math.Round picks the nearest gap between tabs, not the tab under the pointer. A drop
            // at X = 370 over tabs 240 wide gives 1.54, which rounds to slot 2, so the tab lands
            // after the second one.
            var slot = (int)Math.Round(other.TabStrip.PointToClient(screen).X / TabWidth(other));
            // Detach comes before Adopt, so the tab is never in two strips at once.
            _tabs.Detach(tab);
            target.Adopt(tab, slot, true);
            // Activating brings the receiving window to the front, so the carried tab is what the
            // user sees next.
            other.Activate();
            return;
        }

        // Only a window with more than one tab is torn apart: there is nothing to
        // leave behind otherwise.
        if (_tabs.Tabs.Count <= 1 || Avalonia.Application.Current is not App app)
            return;
        _tabs.Detach(tab);
        var window = app.OpenWindow(tab);
        var scaling = DesktopScaling;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // Places the new window so the torn-out tab sits centred under the pointer. It shifts left
        // by the title bar margin plus half a tab, and up by half the title bar, then converts to
        // device pixels. With margin 80, tab 240 and scaling 2, that is (80 + 120) * 2 = 400
        // pixels left of the pointer.
        window.Position = new PixelPoint(
            screen.X - (int)((TitleBarContent.Margin.Left + TabWidth(this) / 2) * scaling),
            screen.Y - (int)(ExtendClientAreaTitleBarHeightHint / 2 * scaling));
        window.Show();
    }

    private void EndTabDrag()
    {
        if (_draggedTab is { } previous &&
            TabStrip.ContainerFromItem(previous) is { } container)
            container.Opacity = 1;
        _draggedTab = null;
        _isDraggingTab = false;
    }

    // Far enough off the row to read as "onto another window" rather than sloppy movement.
    private bool IsOutsideTabStrip(Point point) =>
        point.Y < -TabTearOffDistance || point.Y > TabStrip.Bounds.Height + TabTearOffDistance ||
        point.X < -TabTearOffDistance || point.X > TitleBarContent.Bounds.Width;

    // The width a tab container was laid out at, as the tab strip sees it.
    private static double TabWidth(MainWindow window) =>
        window.TabStrip.ContainerFromIndex(0)?.Bounds.Width is > 0 and var width ? width : 240;

    // The other top-level window whose tab strip sits under a point of the screen, for a
    // tab being carried there rather than torn apart.
    private MainWindow? WindowWithTabStripAt(PixelPoint screen) =>
        Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.Windows.OfType<MainWindow>()
                .FirstOrDefault(window => window != this && window.TabStrip.Opacity > 0 &&
                    window.TabStrip.Bounds.Contains(window.TabStrip.PointToClient(screen)))
            : null;

    // ---- Drag a file onto the tab of the folder it belongs in

    private void OnTabStripDragOver(object? sender, DragEventArgs e)
    {
        var tab = TabAt(e.Source);
        e.DragEffects = ToEffects(DecideWhileDragging(e, tab?.CurrentPath));
        HoverTab(tab);
    }

    private async void OnTabStripDrop(object? sender, DragEventArgs e)
    {
        HoverTab(null);
        await CompleteDropAsync(e, TabAt(e.Source)?.CurrentPath);
    }

    // Pausing for a moment over a tab that is not the one on screen switches to it, so a file
    // can be carried on into its folder.
    private void HoverTab(MainViewModel? tab)
    {
        // DragOver fires on every move. Returning here keeps repeated events over the same tab
        // from restarting the wait.
        if (tab == _hoveredTab)
            return;
        _hoveredTab = tab;
        _tabHoverTimer?.Stop();
        // Leaving the strip, or hovering the tab already on screen, only stops the timer and arms
        // nothing.
        if (tab == null || tab.IsSelectedTab)
            return;
        // The timer is made once and reused. Its handler reads _hoveredTab when it fires, so it
        // switches to whichever tab is hovered by then.
        _tabHoverTimer ??= new DispatcherTimer(
            TimeSpan.FromMilliseconds(700), DispatcherPriority.Input, (_, _) =>
            {
                _tabHoverTimer!.Stop();
                // In the 700 ms wait the tab may have been closed or moved to another window, so
                // it must still be in this strip before it is selected.
                if (_hoveredTab is { } hovered && _tabs != null && _tabs.Tabs.Contains(hovered))
                    _tabs.SelectedTab = hovered;
            });
        _tabHoverTimer.Start();
    }
}
