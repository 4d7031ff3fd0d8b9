using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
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
    public const double TabTearOffDistance = 40d;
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
    private FileItemViewModel? _pressedInSelection;   // one of several selected items, pressed with no drag yet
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
        // The sidebar rows, the icon tiles and the command bar's sort and view menus are built in code.
        FolderTree.ItemTemplate = new FuncTreeDataTemplate<FolderNodeViewModel>((_, _) => BuildLocationItem(), node => node.Children);
        FilesIcons.ItemTemplate = IconTileTemplate;
        SortButton.Flyout = CreateColumnMenu();
        ViewButton.Flyout = CreateViewOptionsFlyout();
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
            DragDrop.SetAllowDrop(view, true);
            DragDrop.AddDragOverHandler(view, OnFilesDragOver);
            DragDrop.AddDragLeaveHandler(view, (_, _) => SetDropTargetRow(null));
            DragDrop.AddDropHandler(view, OnFilesDrop);
        }
        DragDrop.SetAllowDrop(FolderTree, true);
        DragDrop.AddDragOverHandler(FolderTree, OnTreeDragOver);
        DragDrop.AddDropHandler(FolderTree, OnTreeDrop);

        // Tunnel routing sees the press before a tab item handles it, so the tab strip can record
        // the context tab for the menu.
        TabStrip.AddHandler(PointerPressedEvent, OnTabStripPointerPressed, RoutingStrategies.Tunnel);
        TabStrip.AddHandler(PointerMovedEvent, OnTabStripPointerMoved);
        TabStrip.AddHandler(PointerReleasedEvent, OnTabStripPointerReleased);
        TabStrip.PointerCaptureLost += (_, _) => EndTabDrag();
        DragDrop.SetAllowDrop(TabStrip, true);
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
        FilesGrid.ContextMenu!.Closed += OnFilesMenuClosed;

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

        // The tree node and folder the tab showed before the rebinding, and the tab being left.
        var treeFolder = tab.SelectedFolder;
        var shownFolder = tab.CurrentPath;
        var left = _viewModel;
        var leftTreeFolder = left?.SelectedFolder;
        var leftFolder = left?.CurrentPath;

        DataContext = tab;
        // The rebinding wrote null into the left tab's tree node: it gets its node back as the tab
        // shown does below.
        if (left != null && TreeFolderToGiveBack(left.SelectedFolder, leftTreeFolder, left.CurrentPath, leftFolder)
                is FolderNodeViewModel leftNode)
            left.SelectedFolder = leftNode;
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

    // Far enough off the row to read as "onto another window" rather than sloppy movement. The X
    // is read in the title bar, as the strip's own X runs on with its scrolling.
    private bool IsOutsideTabStrip(Point point) =>
        point.Y < -TabTearOffDistance || point.Y > TabStrip.Bounds.Height + TabTearOffDistance ||
        TabStrip.TranslatePoint(point, TitleBarContent) is not { } inBar ||
        inBar.X < -TabTearOffDistance || inBar.X > TitleBarContent.Bounds.Width;

    // The width a tab container was laid out at, as the tab strip sees it.
    private static double TabWidth(MainWindow window) =>
        window.TabStrip.ContainerFromIndex(0)?.Bounds.Width is > 0 and var width ? width : 240;

    // The other top-level window whose tab strip sits under a point of the screen, for a
    // tab being carried there rather than torn apart.
    private MainWindow? WindowWithTabStripAt(PixelPoint screen) =>
        Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.Windows.OfType<MainWindow>()
                .FirstOrDefault(window => window != this && window.TabStrip.Opacity > 0 &&
                    new Rect(window.TabStrip.Bounds.Size).Contains(window.TabStrip.PointToClient(screen)))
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

    // ---- The tab on screen

    // The views and panes follow the tab the window shows: its events are taken while it is on
    // screen and let go when another one takes over.
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_viewModel is { } old)
        {
            old.PropertyChanged -= OnTabChanged;
            old.FileList.PropertyChanged -= OnFileListChanged;
            old.Preview.PropertyChanged -= OnPreviewChanged;
            old.QuickLook.PropertyChanged -= OnQuickLookPropertyChanged;
            old.ListFocusRequested -= OnListFocusRequested;
            old.AskFocusRequested -= OnAskFocusRequested;
        }
        _viewModel = DataContext as MainViewModel;
        if (_viewModel is { } tab)
        {
            tab.PropertyChanged += OnTabChanged;
            tab.FileList.PropertyChanged += OnFileListChanged;
            tab.Preview.PropertyChanged += OnPreviewChanged;
            tab.QuickLook.PropertyChanged += OnQuickLookPropertyChanged;
            tab.ListFocusRequested += OnListFocusRequested;
            tab.AskFocusRequested += OnAskFocusRequested;
        }
        ShowPreviewColumn();
    }

    private void OnTabChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.Breadcrumbs):
                Dispatcher.UIThread.Post(ScrollBreadcrumbsToEnd, DispatcherPriority.Loaded);
                break;
            case nameof(MainViewModel.IsEditingAddress) when _viewModel is { IsEditingAddress: true }:
                Dispatcher.UIThread.Post(FocusAddressBox, DispatcherPriority.Loaded);
                break;
            case nameof(MainViewModel.IsDetailsView):
                // The other view takes over the selection and the keys.
                Dispatcher.UIThread.Post(RestoreListFocusWithSelection, DispatcherPriority.Loaded);
                break;
            case nameof(MainViewModel.ShowTagsColumn) when _viewModel is { } tab:
                ShowFolderColumns(tab.FileList);
                break;
        }
    }

    private void OnFileListChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not FileListViewModel list)
            return;
        if (e.PropertyName == nameof(FileListViewModel.Items))
        {
            ShowFolderColumns(list);
            // Posted, so the grid has taken up the new items before it is told their order.
            Dispatcher.UIThread.Post(ShowSortInGrid, DispatcherPriority.Loaded);
        }
        else if (e.PropertyName == nameof(FileListViewModel.SelectedItems) && !_isSyncingSelection)
        {
            ShowSelectionInViews();
            // A folder opened with items to select (show in enclosing folder, a paste) shows them:
            // the grid doesn't scroll by itself to a selection set from code.
            if (list.IsLoading)
                Dispatcher.UIThread.Post(ScrollSelectionIntoView, DispatcherPriority.Background);
        }
        // A search adds its results, from subfolders too, to the list it has.
        else if (e.PropertyName == nameof(FileListViewModel.ItemCountText))
            ShowFolderColumns(list);
    }

    private void OnPreviewChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PreviewPaneViewModel.IsOpen))
            ShowPreviewColumn();
    }

    // The preview column follows the pane of the tab on screen. Its width is kept while the pane is
    // shut, and carried between tabs.
    private void ShowPreviewColumn()
    {
        var column = Body.ColumnDefinitions[4];
        if (column.Width.Value > 0)
            _previewWidth = column.Width.Value;
        column.Width = new GridLength(_viewModel?.Preview.IsOpen == true ? _previewWidth : 0);
    }

    // A window with edits left unsaved in a preview asks about them before it closes.
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _savingBeforeClose || _tabs is not { HasUnsavedChanges: true } tabs)
            return;
        e.Cancel = true;
        _savingBeforeClose = true;
        try
        {
            if (await tabs.TryFinishEditingAsync())
                Close();
        }
        finally
        {
            _savingBeforeClose = false;
        }
    }

    // ---- The two views

    private IEnumerable<Control> FileViews => [FilesGrid, FilesIcons];

    private VirtualizingTilePanel? IconPanel => FilesIcons.ItemsPanelRoot as VirtualizingTilePanel;

    // The file item a press or tap landed on, in either view.
    private static FileItemViewModel? ItemAt(object? source) =>
        (source as Visual)?.GetSelfAndVisualAncestors().FirstOrDefault(visual => visual is DataGridRow or ListBoxItem)
            is StyledElement { DataContext: FileItemViewModel item } ? item : null;

    private static bool IsOnHeaderOrScrollBar(object? source) =>
        source is Visual visual && visual.GetSelfAndVisualAncestors().Any(v => v is DataGridColumnHeader or ScrollBar);

    // A Mac's Control-click, which asks for the context menu as a right click does.
    private static bool IsControlClick(PointerEventArgs e, PointerPoint point) =>
        PlatformUi.ControlClickOpensContextMenu && point.Properties.IsLeftButtonPressed &&
        e.KeyModifiers.HasFlag(KeyModifiers.Control);

    // A Control-click raises no context menu by itself, so the menu of the control under it is
    // opened by hand.
    private static void OpenContextMenu(PointerPressedEventArgs e)
    {
        if ((e.Source as Visual)?.GetSelfAndVisualAncestors().OfType<Control>()
                .FirstOrDefault(control => control.ContextMenu is not null) is { } owner)
            owner.ContextMenu!.Open(owner);
    }

    private void OfferToUnpinMissing(FolderNodeViewModel node) => OnPinnedFolderMissing(this, node);

    private void OnFilesPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press inside a text box, the rename box, lands on a part of its template and is left to it.
        if (_viewModel is null || sender is not Control view || (e.Source as Visual)?.FindAncestorOfType<TextBox>(true) is not null)
            return;
        var point = e.GetCurrentPoint(view);
        // The menu is about the item under the pointer: one outside the selection becomes the selection.
        if (point.Properties.IsRightButtonPressed || IsControlClick(e, point))
        {
            if (ItemAt(e.Source) is { } item && !_viewModel.FileList.SelectedItems.Contains(item))
                _viewModel.FileList.SelectedItems = [item];
            if (IsControlClick(e, point))
            {
                e.Handled = true;
                OpenContextMenu(e);
            }
            return;
        }
        if (!point.Properties.IsLeftButtonPressed)
            return;
        RememberDragStart(e, point.Position, view);
        // A plain press on one of several selected items keeps them all, so a drag carries the
        // whole selection; a release with no drag then selects that item alone.
        _pressedInSelection = e.KeyModifiers == KeyModifiers.None && _dragPress is not null && ItemAt(e.Source) is { } pressed
            && _viewModel.FileList.SelectedItems.Count > 1 && _viewModel.FileList.SelectedItems.Contains(pressed) ? pressed : null;
        if (_pressedInSelection is not null)
        {
            e.Handled = true;
            view.Focus();
            return;
        }
        // Beside a name or past the last item a press picks no item: it starts the selection over,
        // or a marquee.
        if (!IsBesideTheName(e, view) && (ItemAt(e.Source) is not null || IsOnHeaderOrScrollBar(e.Source)))
            return;
        e.Handled = true;
        view.Focus();
        if (e.KeyModifiers == KeyModifiers.None)
            _viewModel.FileList.SelectedItems = [];
    }

    // The band covers the rows or tiles between where the press was, held in the content as it
    // scrolls, and where the pointer is now.
    private void UpdateMarquee()
    {
        if (_marqueeView is not { } view || !_marqueeActive || _viewModel is null)
            return;
        var offset = ContentOffset(view);
        var top = Math.Min(_marqueeAnchor.Y, _marqueeEnd.Y + offset);
        var bottom = Math.Max(_marqueeAnchor.Y, _marqueeEnd.Y + offset);
        var left = Math.Min(_marqueeAnchor.X, _marqueeEnd.X);
        var right = Math.Max(_marqueeAnchor.X, _marqueeEnd.X);
        Canvas.SetLeft(Marquee, left);
        Canvas.SetTop(Marquee, top - offset);
        Marquee.Width = right - left;
        Marquee.Height = bottom - top;

        IReadOnlyList<FileItemViewModel> touched = [];
        if (view == FilesGrid)
        {
            if (MarqueeSelection.Rows(top, bottom, FilesGrid.RowHeight, _marqueeItems.Count) is (var first, var last))
                touched = _marqueeItems.Skip(first).Take(last - first + 1).ToList();
        }
        else if (IconPanel is { } panel && view.TranslatePoint(new Point(left, top - offset), panel) is { } corner)
            touched = panel.ItemsIn(new Rect(corner, new Size(right - left, bottom - top)))
                .Where(HasMarqueeItem).Select(GetMarqueeItem).ToList();
        _viewModel.FileList.SelectedItems = MarqueeSelection.Combine(_marqueeInitial, touched, _marqueeMode);
    }

    // A row or tile coming on screen asks for its item's thumbnail.
    private void OnGridLoadingRow(object? sender, DataGridRowEventArgs e) => RequestThumbnail(e.Row.DataContext);

    private void OnIconContainerPrepared(object? sender, ContainerPreparedEventArgs e) => RequestThumbnail(e.Container.DataContext);

    private void RequestThumbnail(object? item)
    {
        if (_viewModel is not null && item is FileItemViewModel file)
            _ = _viewModel.FileList.RequestThumbnailAsync(file);
    }

    // The selection a view makes by click or key becomes the tab's. Only the view on screen speaks, and
    // not while the list replaces its rows in place.
    private void OnViewSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_viewModel is null || _isSyncingSelection || _isSwitchingTab || sender is not Control { IsVisible: true } ||
            _viewModel.FileList.IsUpdatingInPlace)
            return;
        var selected = (sender == FilesGrid ? FilesGrid.SelectedItems : FilesIcons.SelectedItems)?
            .OfType<FileItemViewModel>().ToList() ?? [];
        _isSyncingSelection = true;
        try
        {
            _viewModel.FileList.SelectedItems = selected;
        }
        finally
        {
            _isSyncingSelection = false;
        }
    }

    // Shows the tab's selection in both views, without the views reporting it back. The first
    // selected item becomes the current one, where the keys go on from. The views are cleared
    // first: setting the item that is already current deselects no other.
    private void ShowSelectionInViews()
    {
        if (_viewModel is null)
            return;
        var listed = _viewModel.FileList.Items.ToHashSet();
        var selected = _viewModel.FileList.SelectedItems.Where(listed.Contains).ToList();
        _isSyncingSelection = true;
        try
        {
            FilesGrid.SelectedItems.Clear();
            FilesIcons.SelectedItems?.Clear();
            FilesGrid.SelectedItem = selected.FirstOrDefault();
            FilesIcons.SelectedItem = selected.FirstOrDefault();
            foreach (var item in selected.Skip(1))
            {
                FilesGrid.SelectedItems.Add(item);
                FilesIcons.SelectedItems?.Add(item);
            }
        }
        finally
        {
            _isSyncingSelection = false;
        }
    }

    private void ScrollSelectionIntoView()
    {
        if (_viewModel?.FileList.SelectedItem is not { } item)
            return;
        if (FilesGrid.IsVisible)
            FilesGrid.ScrollIntoView(item, null);
        else
            FilesIcons.ScrollIntoView(item);
    }

    // The columns a listing needs: the folder of each item when they come from more than one
    // (search results, a tag's list, the trash), and the tags while the tab shows them.
    private void ShowFolderColumns(FileListViewModel list)
    {
        Column(nameof(FileItemViewModel.Folder)).IsVisible = list.ShowsDeletedItems
            ? PlatformUi.TrashShowsOriginalLocation
            : list.Items.Any(item => item.Folder is not null);
        Column(nameof(FileItemViewModel.TagsText)).IsVisible = _viewModel?.ShowTagsColumn != false;
    }

    private DataGridColumn Column(string member) => FilesGrid.Columns.First(column => column.SortMemberPath == member);

    // The grid's headers show the column and direction the tab's list is sorted by. The grid sorts
    // its rows by the list's own order, so the two never disagree.
    private void ShowSortInGrid()
    {
        if (_viewModel?.FileList is not { } list || FilesGrid.CollectionView is null ||
            FilesGrid.Columns.FirstOrDefault(column => column.SortMemberPath is { } member &&
                SortColumnsByMember.TryGetValue(member, out var sort) && sort == list.SortColumn) is not { } column)
            return;
        column.CustomSortComparer = FileItemComparers.For(list.SortColumn);
        FilesGrid.CollectionView.SortDescriptions.Clear();
        FilesGrid.CollectionView.SortDescriptions.Add(DataGridSortDescription.FromComparer(column.CustomSortComparer,
            list.SortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending));
    }

    // A click on a header sorts the tab's list; the grid then shows that order.
    private void OnGridSorting(object? sender, DataGridColumnEventArgs e)
    {
        e.Handled = true;
        if (_viewModel is { } tab && e.Column.SortMemberPath is { } member &&
            SortColumnsByMember.TryGetValue(member, out var sort))
            tab.FileList.SortByCommand.Execute(sort);
    }

    // The Open with list is read for the selection the menu is about.
    private void OnFilesMenuOpening(object? sender, CancelEventArgs e) => _ = _viewModel?.PrepareOpenWithAsync();

    // Option held while the menu is open shows its alternate items, as in Finder.
    private void OnFilesMenuOptionKey(KeyEventArgs e, bool down)
    {
        if (PlatformUi.OptionShowsAlternateMenuItems && _viewModel is not null && e.Key is Key.LeftAlt or Key.RightAlt)
            _viewModel.IsOptionKeyDown = down;
    }

    private void OnWindowTabKeyDown(object? sender, KeyEventArgs e)
    {
        if (_tabs is null)
            return;
        System.Windows.Input.ICommand? command =
            PlatformUi.IsPressed(PlatformUi.NewTabGesture, e) ? _tabs.NewTabCommand
            : PlatformUi.NextTabGestures.Any(gesture => gesture.IsPressed(e)) ? _tabs.SelectNextTabCommand
            : PlatformUi.PreviousTabGestures.Any(gesture => gesture.IsPressed(e)) ? _tabs.SelectPreviousTabCommand
            : null;
        if (command is null)
            return;
        command.Execute(null);
        e.Handled = true;
    }

    private void ScrollBreadcrumbsToEnd() =>
        BreadcrumbScroll.Offset = new Vector(BreadcrumbScroll.Extent.Width, 0);

    // ---- The keyboard

    private void FocusActiveFileView()
    {
        if (_viewModel is null)
            return;
        if (FilesGrid.IsVisible)
        {
            FilesGrid.Focus();
            return;
        }
        FilesIcons.Focus();
        FocusSelectedIconItem();
    }

    // Gives the keys back to the file list on screen. Without the selection it only takes them from
    // nowhere in particular; with it, it also shows the tab's selection and scrolls to it. The Ask
    // pane keeps the keys it was just given for a moment.
    private void RestoreListFocus(bool withSelection)
    {
        if (_viewModel is null || _isSwitchingTab ||
            (DateTime.UtcNow < _askKeepsKeyboardUntil && AskPane.IsKeyboardFocusWithin))
            return;
        if (withSelection)
        {
            ShowSelectionInViews();
            ScrollSelectionIntoView();
        }
        else if (!FileListHasKeyboard(FocusManager?.GetFocusedElement()))
            return;
        FocusActiveFileView();
    }

    /// <summary>Gives the keys back to the file list once a dialog of this window has closed.</summary>
    public void RestoreKeyboardAfterDialog() =>
        Dispatcher.UIThread.Post(() => RestoreListFocus(false), DispatcherPriority.Background);

    private void OnListFocusRequested(object? sender, EventArgs e)
    {
        _askKeepsKeyboardUntil = default;
        RestoreListFocus(true);
    }

    private void OnAskFocusRequested(object? sender, EventArgs e)
    {
        _askKeepsKeyboardUntil = DateTime.UtcNow + AskKeyboardGrace;
        Dispatcher.UIThread.Post(() => AskPane.QuestionBox.Focus(), DispatcherPriority.Loaded);
    }
}
