using System;
using TorleVan.Core.Models;
using TorleVan.Desktop.Controls;
using TorleVan.Desktop.Platform;
using TorleVan.Desktop.Platform.Windows;
using TorleVan.Desktop.Themes;
using TorleVan.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ICommand = System.Windows.Input.ICommand;

namespace TorleVan.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// A left click on a favorite starts a possible drag; a right click or the
    /// platform's Control-click opens the folder's context menu.
    /// </summary>
    private void OnTreePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(FolderTree);

        var isControlClick = IsControlClick(e, point);

        if (_viewModel is not null && point.Properties.IsLeftButtonPressed && !isControlClick
            && e.Source is Visual { } source
            && source.FindAncestorOfType<TreeViewItem>(true)?.DataContext is FolderNodeViewModel { IsFavorite: true } favorite)
        {
            // A favorite that has no folder anymore gets offered its removal instead of
            // selecting a node that cannot open.
            if (_viewModel.IsMissingFavorite(favorite))
            {
                // Posted rather than run inline so the prompt opens after the press has finished
                // routing.
                Dispatcher.UIThread.Post(() => OfferToUnpinMissing(favorite));
                return;
            }

            _draggedFavorite = favorite;
            _favoritePress = point.Position;
        }

        // A left press on a favorite has been recorded above and falls out here; only right and
        // Control-clicks go on to set the context folder.
        if (_viewModel is null || (!point.Properties.IsRightButtonPressed && !isControlClick))
        {
            return;
        }

        // Right-click and the platform's Control-click both ask for the folder's menu.
        // Clicks outside any row or on a placeholder row (e.g. the loading spinner) leave
        // no context target, so the menu is vetoed.
        var pressedVisual = e.Source as Visual;
        var item = pressedVisual?.FindAncestorOfType<TreeViewItem>(true);
        var node = item?.DataContext as FolderNodeViewModel;
        // A null ContextFolder is what OnTreeContextMenuOpening later uses to cancel the menu.
        _viewModel.ContextFolder = node is not null && !node.IsPlaceholder ? node : null;
        e.Handled = true;
        if (isControlClick)
        {
            // A Control-click does not raise the context menu by itself, so it is opened by hand;
            // a right click relies on the control's own menu opening.
            OpenContextMenu(e);
        }
    }

    /// <summary>
    /// Moves the dragged favorite over the favorite under the held button.
    /// </summary>
    private void OnTreePointerMoved(object? sender, PointerEventArgs e)
    {
        var dragged = _draggedFavorite;
        if (dragged is null || _viewModel is null)
        {
            return;
        }

        if (!e.GetCurrentPoint(FolderTree).Properties.IsLeftButtonPressed)
        {
            // The release was lost (input passed to another window, OS gesture...).
            if (_isDraggingFavorite)
            {
                e.Pointer.Capture(null);
            }

            // Also resets state when no drag ever started, so a press followed by a lost release
            // does not leave a pending favorite.
            EndFavoriteDrag();
            return;
        }

        var position = e.GetPosition(FolderTree);
        if (!_isDraggingFavorite)
        {
            // Standard drag threshold, so an ordinary click stays an ordinary click.
            var travel = position - _favoritePress;
            // Both axes must stay under 6 pixels for the press to remain a click; crossing either
            // one starts the drag.
            if (Math.Abs(travel.X) < DragThreshold && Math.Abs(travel.Y) < DragThreshold)
            {
                return;
            }

            _isDraggingFavorite = true;

            // From here the drag ends wherever the button is released.
            e.Pointer.Capture(FolderTree);
        }
        if (FolderTree.InputHitTest(position) is Visual hit
            && hit.FindAncestorOfType<TreeViewItem>(true)?.DataContext is FolderNodeViewModel target)
        {
            // Reference comparison of view models: moving over the dragged row itself never calls
            // MoveFavorite.
            if (target == dragged)
            {
                // Back over its own row: forget the last target so moving over it again counts.
                _lastFavoriteTarget = null;
            }
            else if (target.IsFavorite && target != _lastFavoriteTarget)
            {
                // Remembering the target means each row triggers one move as the pointer enters
                // it, not one per pointer-move event while it stays there.
                _lastFavoriteTarget = target;
                _viewModel.MoveFavorite(dragged, target);
            }
        }
        e.Handled = true;
    }

    private void OnTreePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_isDraggingFavorite)
        {
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        // Runs on every release, including a plain click under the threshold, clearing the
        // recorded press.
        EndFavoriteDrag();
    }

    private void OnTreeKeyDown(object? sender, KeyEventArgs e)
    {
        // Only an unmodified Enter is claimed; other keys keep the tree's default handling.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None
            && _viewModel?.SelectedFolder is { } selected
            && _viewModel.IsMissingFavorite(selected))
        {
            e.Handled = true;
            OfferToUnpinMissing(selected);
        }
    }

    private void EndFavoriteDrag()
    {
        _draggedFavorite = null;
        _lastFavoriteTarget = null;
        _isDraggingFavorite = false;
    }

    private void OnTreeContextMenuOpening(object? sender, CancelEventArgs e)
    {
        // No eligible folder under the pointer (see OnTreePointerPressed): do not show the menu.
        if (_viewModel?.ContextFolder is null)
        {
            e.Cancel = true;
        }
    }

    private void OnAddressBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A click anywhere on the bar but on the path's own buttons starts editing the address.
        if (_viewModel is not { IsEditingAddress: false } vm
            || e.Source is Button
            || e.Source is Visual v && v.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }

        vm.EditAddressCommand.Execute(null);
    }

    private void OnAddressBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        _viewModel?.CancelAddressEditCommand.Execute(null);
    }

    private void OnFilesDoubleTapped(object? sender, TappedEventArgs e)
    {
        var item = ItemAt(e.Source);
        if (item is null || item.IsRenaming)
        {
            return;
        }

        if (item.IsFolder && e.KeyModifiers.HasFlag(PlatformUi.NewTabClickModifier))
        {
            _viewModel?.OpenFolderInNewTabCommand.Execute(item.FullPath);
            return;
        }

        _viewModel?.OpenItemCommand.Execute(item);
    }

    private void OnFilesKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel is null || e.Source is TextBox)
        {
            return;
        }
        // Recorded before any early return below so later handlers can see which modifiers
        // accompanied the press.
        _filesPressModifiers = e.KeyModifiers;

        // The icons view is a wrapping panel, which does not move focus by rows.
        if (sender == FilesIcons
            && e.Key is Key.Up or Key.Down
            && e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift)
        {
            MoveIconRow(e.Key == Key.Up ? -1 : 1, e.KeyModifiers == KeyModifiers.Shift);
            e.Handled = true;
            return;
        }

        // The list's scroll viewer would take Page Up and Page Down for a scroll alone; the panel
        // moves by a page of rows.
        if (sender == FilesIcons
            && e.Key is Key.PageUp or Key.PageDown
            && e.KeyModifiers == KeyModifiers.None)
        {
            if ((IconPanel as INavigableContainer)?.GetControl(e.Key == Key.PageUp ? NavigationDirection.PageUp : NavigationDirection.PageDown,
                    FocusManager?.GetFocusedElement(), false) is Control tile)
            {
                FilesIcons.SelectedIndex = FilesIcons.IndexFromContainer(tile);
                tile.Focus(NavigationMethod.Directional);
            }
            e.Handled = true;
            return;
        }

        // Tag gestures are checked before the command gestures, so a press that matches both
        // toggles a tag.
        var tag = PlatformUi.TagGestures.FirstOrDefault(entry => PlatformUi.IsPressed(entry.Gesture, e));
        if (tag.Gesture is not null)
        {
            Execute(_viewModel.ToggleTagCommand, tag.Color);
            e.Handled = true;
            return;
        }

        var gesture = Match(e);
        // Backspace for going back applies only when no command gesture matched and only where the
        // platform enables it.
        ICommand? command = gesture is not null
            ? gesture == PlatformUi.OpenGesture || gesture == PlatformUi.AlternativeOpenGesture ? _viewModel.OpenSelectedCommand
            : gesture == PlatformUi.CutGesture ? _viewModel.CutCommand
            : gesture == PlatformUi.CopyGesture ? _viewModel.CopyCommand
            : gesture == PlatformUi.CopyAsPathGesture ? _viewModel.CopyAsPathCommand
            : gesture == PlatformUi.ShowInEnclosingFolderGesture ? _viewModel.ShowInEnclosingFolderCommand
            : gesture == PlatformUi.DuplicateGesture ? _viewModel.DuplicateCommand
            : gesture == PlatformUi.PasteGesture ? _viewModel.PasteCommand
            : gesture == PlatformUi.DeleteGesture ? _viewModel.DeleteKeyCommand
            : gesture == PlatformUi.DeleteImmediatelyGesture ? _viewModel.DeleteImmediatelyKeyCommand
            : gesture == PlatformUi.PropertiesGesture ? _viewModel.ShowPropertiesCommand
            : gesture == PlatformUi.RenameGesture ? _viewModel.BeginRenameCommand
            : gesture == PlatformUi.NewFolderGesture ? _viewModel.NewFolderCommand
            : gesture == PlatformUi.NewFileGesture ? _viewModel.NewFileCommand
            : gesture == PlatformUi.EditGesture ? _viewModel.Preview.EditCommand
            : gesture == PlatformUi.OpenInTerminalGesture ? _viewModel.OpenInTerminalCommand
            : gesture == PlatformUi.UndoGesture ? _viewModel.UndoCommand
            : gesture == PlatformUi.RedoGesture ? _viewModel.RedoCommand
            : gesture == PlatformUi.QuickLookGesture ? _viewModel.ToggleQuickLookCommand
            : null
            : PlatformUi.BackspaceGoesBack && e.Key == Key.Back && e.KeyModifiers == KeyModifiers.None
                ? _viewModel.GoBackCommand
                : null;

        if (command is null)
        {
            // Anything else types to select.
            return;
        }

        if (command.CanExecute(null))
        {
            command.Execute(null);
        }

        // The key is consumed even when the command cannot run, so a disabled command's gesture
        // never falls through to type-to-select.
        e.Handled = true;
    }

    /// <summary>
    /// The first of the file view's command gestures that the press matches.
    /// </summary>
    private static KeyGesture? Match(KeyEventArgs e) =>
        new[]
        {
            PlatformUi.OpenGesture, PlatformUi.AlternativeOpenGesture, PlatformUi.CutGesture, PlatformUi.CopyGesture,
            PlatformUi.CopyAsPathGesture, PlatformUi.ShowInEnclosingFolderGesture, PlatformUi.DuplicateGesture, PlatformUi.PasteGesture,
            PlatformUi.DeleteGesture, PlatformUi.DeleteImmediatelyGesture, PlatformUi.PropertiesGesture, PlatformUi.RenameGesture,
            PlatformUi.NewFolderGesture, PlatformUi.NewFileGesture, PlatformUi.EditGesture, PlatformUi.OpenInTerminalGesture,
            PlatformUi.UndoGesture, PlatformUi.RedoGesture, PlatformUi.QuickLookGesture
        }.FirstOrDefault(gesture => PlatformUi.IsPressed(gesture, e));

    /// <summary>
    /// Moves the selection of the icons view by whole rows, computed from the
    /// column count of the laid-out panel.
    /// </summary>
    private void MoveIconRow(int rows, bool extend)
    {
        var count = FilesIcons.ItemCount;
        // Zero columns before the panel has been laid out is passed on unchanged for the
        // navigation helper to handle.
        var columns = IconPanel?.Columns ?? 0;

        // The focused container's index rather than the stored selection, which may
        // already disagree with it.
        var current = FocusManager?.GetFocusedElement() is ListBoxItem focused
            ? FilesIcons.IndexFromContainer(focused)
            : FilesIcons.SelectedIndex;
        // A null result means there is no row to move to (past the first or last row, an empty
        // list, or no columns yet), and the press is still swallowed by the caller.
        if (IconGridNavigation.Move(current, count, columns, rows) is not { } target)
        {
            return;
        }

        var selection = FilesIcons.Selection;
        if (extend)
        {
            // Each press extends from the anchor and re-draws the whole range: going back
            // toward the anchor deselects.
            var anchor = selection.AnchorIndex >= 0 ? selection.AnchorIndex : Math.Max(current, 0);
            // Clear and SelectRange sit in one batch so listeners see a single change instead of
            // an empty selection followed by the range.
            selection.BeginBatchUpdate();
            selection.Clear();
            selection.SelectRange(Math.Min(anchor, target), Math.Max(anchor, target));
            // Set after SelectRange so the anchor stays at the range start for the next Shift
            // press.
            selection.AnchorIndex = anchor;
            selection.EndBatchUpdate();
        }
        else
        {
            FilesIcons.SelectedIndex = target;
        }

        FilesIcons.ScrollIntoView(target);
        FilesIcons.ContainerFromIndex(target)?.Focus(NavigationMethod.Directional);
    }

    private void OnFilesTextInput(object? sender, TextInputEventArgs e)
    {
        // Printable input types into the list, unless it goes to a text box.
        if (_viewModel is null || e.Source is TextBox || string.IsNullOrWhiteSpace(e.Text) || e.Text.Any(char.IsControl))
        {
            return;
        }

        // The typing buffer lives in the view model.
        if (_viewModel.FileList.SelectByTyping(e.Text, Environment.TickCount64))
        {
            // Scroll once the containers have been laid out; the grid doesn't scroll by itself to a
            // selection set from code. The icons view's keys move on from the focused tile.
            Dispatcher.UIThread.Post(() =>
            {
                ScrollSelectionIntoView();
                if (FilesIcons.IsVisible)
                {
                    FocusSelectedIconItem();
                }
            }, DispatcherPriority.Background);
        }

        e.Handled = true;
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // This handler sees only presses no inner control handled, unlike the tunnelling handler
        // below, which runs first.
        if (_viewModel is null || e.Handled)
        {
            // A view (a rename box, the preview) got to it first.
            return;
        }

        // Close-other-tabs is tested before close-tab; without tabs its gesture falls through to
        // the later checks.
        if (PlatformUi.IsPressed(PlatformUi.CloseOtherTabsGesture, e) && _tabs is not null)
        {
            _tabs.CloseOtherTabsCommand.Execute(null);
        }
        else if (PlatformUi.IsPressed(PlatformUi.CloseTabGesture, e))
        {
            if (_tabs is null)
            {
                // Without a tab host the close-tab gesture closes the whole window.
                Close();
            }
            else
            {
                _tabs.CloseTabCommand.Execute(null);
            }
        }
        else if (PlatformUi.IsPressed(PlatformUi.SearchContentsGesture, e))
        {
            _viewModel.FileList.ToggleSearchInContentsCommand.Execute(null);
            FocusSearch();
        }
        else if (PlatformUi.SearchGestures.Any(gesture => PlatformUi.IsPressed(gesture, e)) || e.Key == Key.BrowserSearch)
        {
            FocusSearch();
        }
        else if (PlatformUi.MoreAddressGestures.Any(gesture => PlatformUi.IsPressed(gesture, e)))
        {
            _viewModel.EditAddressCommand.Execute(null);
        }
        else if (PlaceToGoTo(e, PlatformUi.GoToFolderGestures, IsField) is { } place)
        {
            _viewModel.GoToSpecialFolderCommand.Execute(place);
        }
        else if (PlatformUi.SortGestures.FirstOrDefault(entry => PlatformUi.IsPressed(entry.Gesture, e)) is { Gesture: not null } sort)
        {
            _viewModel.FileList.SortByColumnCommand.Execute(sort.Sort);
        }
        else if (PlatformUi.IsPressed(PlatformUi.EmptyTrashGesture, e))
        {
            Execute(_viewModel.EmptyTrashCommand);
        }
        else if (PlatformUi.IsPressed(PlatformUi.AboutGesture, e))
        {
            _viewModel.ShowAboutCommand.Execute(null);
        }
        else if (PlatformUi.IsPressed(PlatformUi.ToolbarGesture, e))
        {
            _viewModel.ToggleToolbarCommand.Execute(null);
        }
        else if (PlatformUi.IsPressed(PlatformUi.HiddenItemsGesture, e))
        {
            _viewModel.ToggleHiddenItemsCommand.Execute(null);
        }
        else if (PlatformUi.IsPressed(PlatformUi.UndoGesture, e) || PlatformUi.IsPressed(PlatformUi.RedoGesture, e))
        {
            // A focused text box keeps undo and redo for its own text.
            if (Platform.MacOS.EditMenu.IsText(e.Source))
            {
                return;
            }

            if (PlatformUi.IsPressed(PlatformUi.UndoGesture, e))
            {
                Execute(_viewModel.UndoCommand);
            }
            else
            {
                Execute(_viewModel.RedoCommand);
            }
        }
        else if (PlatformUi.IsPressed(PlatformUi.SelectNoneGesture, e) && e.Source is not TextBox)
        {
            Execute(_viewModel.FileList.SelectNoneCommand);
        }
        else if (e.Key == Key.BrowserBack)
        {
            Execute(_viewModel.GoBackCommand);
        }
        else if (e.Key == Key.BrowserForward)
        {
            Execute(_viewModel.GoForwardCommand);
        }
        else if (e.Key == Key.BrowserRefresh)
        {
            Execute(_viewModel.RefreshCommand);
        }
        else if (e.Key == Key.BrowserHome)
        {
            _viewModel.GoToSpecialFolderCommand.Execute(RootLocationKind.Recents);
        }
        else
        {
            return;
        }

        // Reached by every branch except the final else and the text-box undo case.
        e.Handled = true;
    }

    /// <summary>Where keys would be typed right now, judged from the focused element.</summary>
    public Typing TypingNow() => TypingIn(FocusManager?.GetFocusedElement(), IsField);

    private bool IsField(object? source) => source == SearchBox || source == AddressBox;

    /// <summary>
    /// Where a press's keys would be typed: into the rename box, into the address or
    /// search field, into another editable text box, or nowhere.
    /// </summary>
    private static Typing TypingIn(object? source, Func<object?, bool> isField) => source switch
    {
        RenameBox => Typing.InText,
        TextBox { IsReadOnly: true } => Typing.No,
        TextBox when isField(source) => Typing.InField,
        TextBox => Typing.InText,
        _ => Typing.No
    };

    private void OnWindowKeysTunnel(object? sender, KeyEventArgs e)
    {
        // Tunnelling runs before the focused control sees the key, so window keys are claimed only
        // when ActsWhileTyping allows it for the current typing target.
        if (_viewModel is null || e.Handled || WindowKeyToRun(e, IsField) is not { } key)
        {
            return;
        }
        IRelayCommand command = key switch
        {
            WindowKey.Back => _viewModel.GoBackCommand,
            WindowKey.Forward => _viewModel.GoForwardCommand,
            WindowKey.Up => _viewModel.GoUpCommand,
            WindowKey.Refresh => _viewModel.RefreshCommand,
            WindowKey.EditAddress => _viewModel.EditAddressCommand,
            WindowKey.TogglePreview => _viewModel.Preview.ToggleCommand,
            WindowKey.ToggleAsk => _viewModel.ToggleAskPaneCommand,
            WindowKey.NewFolder => _viewModel.NewFolderCommand,
            WindowKey.NewWindow => _viewModel.NewWindowCommand,
            WindowKey.Pin => _viewModel.PinToFavoritesCommand,
            WindowKey.Icons => _viewModel.ShowIconsCommand,
            WindowKey.Details => _viewModel.ShowDetailsCommand,
            WindowKey.Eject => _viewModel.EjectCommand,
            _ => throw new ArgumentOutOfRangeException(nameof(e), key, null)
        };
        // If the command cannot run, the key stays unhandled and reaches the focused control.
        if (command.CanExecute(null))
        {
            command.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The window key a press claims, or null when it must be left to where the
    /// keys are being typed.
    /// </summary>
    public static WindowKey? WindowKeyToRun(KeyEventArgs e, Func<object?, bool> isField) =>
        PlatformUi.WindowKeyFor(e) is { } key && PlatformUi.ActsWhileTyping(key, TypingIn(e.Source, isField), e.KeyModifiers)
            ? key
            : null;

    public static RootLocationKind? PlaceToGoTo(KeyEventArgs e, IEnumerable<(KeyGesture? Gesture, RootLocationKind Place)> places, Func<object?, bool> isField) =>
        places.FirstOrDefault(entry => PlatformUi.IsPressed(entry.Gesture, e)) is { Gesture: not null } place
        && PlatformUi.GoesToPlaceWhileTyping(TypingIn(e.Source, isField))
            ? place.Place
            : null;

    private void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape hands the keyboard to the view.
        if (_viewModel is null || e.Key != Key.Escape)
        {
            return;
        }

        // The filter is emptied too.
        _viewModel.FileList.SearchText = string.Empty;
        FocusActiveFileView();
        e.Handled = true;
    }

    private static void Execute(ICommand command, object? parameter = null)
    {
        if (command.CanExecute(parameter))
        {
            command.Execute(parameter);
        }
    }

    private async void OnRenameCommitRequested(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null || (e.Source as Control)?.DataContext is not FileItemViewModel item)
        {
            return;
        }

        // Focus returns to the file view only after the rename has finished, whether it succeeded
        // or not.
        await _viewModel.CommitRenameAsync(item);
        FocusActiveFileView();
    }

    private void OnRenameCancelRequested(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null || (e.Source as Control)?.DataContext is not FileItemViewModel item)
        {
            return;
        }

        _viewModel.CancelRename(item);
        FocusActiveFileView();
    }

    private void OnQuickLookPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PreviewPaneViewModel.IsOpen) || _viewModel is not { } viewModel)
        {
            return;
        }

        if (viewModel.QuickLook.IsOpen)
        {
            if (_quickLookWindow is null)
            {
                // The window is created once per opening; the Closed handler clears the field, so
                // a later IsOpen = true builds a fresh window rather than reusing a closed one.
                _quickLookWindow = new QuickLookWindow { DataContext = viewModel.QuickLook };
                _quickLookWindow.MoveSelectionRequested += (_, delta) => MoveSelection(delta);
                // Closing by any route, including the preview's own close button, writes IsOpen
                // back to false so the view model and the window cannot disagree; the handler's
                // second pass through this method finds the field already null.
                _quickLookWindow.Closed += (_, _) =>
                {
                    _quickLookWindow = null;
                    viewModel.QuickLook.IsOpen = false;
                    Activate();
                    FocusActiveFileView();
                };
                // Showing with this window as owner keeps the preview above the main window.
                _quickLookWindow.Show(this);
            }
        }
        else
        {
            _quickLookWindow?.Close();
        }
    }

    private void MoveSelection(int delta)
    {
        if (_viewModel is null || _viewModel.FileList.Items.Count == 0)
        {
            return;
        }

        var items = _viewModel.FileList.Items;
        var current = -1;
        // The loop runs to the end without breaking, so if the same instance appeared twice the
        // last index would win; matching is by reference, not by equality.
        for (var index = 0; index < items.Count; index++)
        {
            if (ReferenceEquals(items[index], _viewModel.FileList.SelectedItem))
            {
                current = index;
            }
        }

        // With no selected item current stays -1, so a delta of +1 lands on the first item and -1
        // clamps to it too; e.g. 5 items, current 4, delta +1 gives 5, clamped to 4, so the ends
        // never wrap.
        var target = Math.Clamp(current + delta, 0, items.Count - 1);
        // Replacing the whole selection collapses a multiple selection to the single item the
        // preview moves to.
        _viewModel.FileList.SelectedItems = [items[target]];
    }
}
