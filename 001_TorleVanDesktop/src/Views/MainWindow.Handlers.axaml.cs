/*
 * Wires window events to shared routines: losing pointer capture ends an in-progress marquee or
 * tab drag, a drag leaving clears the drop-target or hovered tab, and files-menu key presses and
 * releases are forwarded with a pressed flag. The remaining helpers move keyboard focus.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TorleVan.ViewModels;
using System;
using Avalonia.Threading;

namespace TorleVan.Desktop.Views
{
    public partial class MainWindow : Window
    {
        private void OnMarqueeCaptureLost(object? sender, PointerCaptureLostEventArgs e) { EndMarquee(); }
        private void OnFilesDragLeave(object? sender, DragEventArgs e) { SetDropTargetRow(null); }

        private void OnTabDragCaptureLost(object? sender, PointerCaptureLostEventArgs e) { EndTabDrag(); }
        private void OnTabStripDragLeave(object? sender, DragEventArgs e) { HoverTab(null); }
        private void OnFilesMenuOptionKeyDown(object? sender, KeyEventArgs e) {  OnFilesMenuOptionKey(e, true);  }
        private void OnFilesMenuOptionKeyUp(object? sender, KeyEventArgs e) {  OnFilesMenuOptionKey(e, false);  }
        /// <summary>
        /// Posting at Background priority defers restoring focus until the menu's closing work has
        /// run.
        /// </summary>
        private void OnFilesMenuClosed(object? sender, EventArgs e) { Dispatcher.UIThread.Post(() => RestoreListFocus(false), DispatcherPriority.Background);  }
        /// <summary>
        /// Selecting all text lets typing replace the current contents.
        /// </summary>
        private void FocusAddressBox() { AddressBox.Focus(); AddressBox.SelectAll(); }
        private void RestoreListFocusWithSelection() { RestoreListFocus(true); }
        /// <summary>
        /// ContainerFromItem yields null when the selected item has no container, so nothing is
        /// focused.
        /// </summary>
        private void FocusSelectedIconItem() { FilesIcons.ContainerFromItem(_viewModel.FileList.SelectedItem)?.Focus(); }
        /// <summary>
        /// Checks only the upper bound, so callers must pass a non-negative index.
        /// </summary>
        private bool HasMarqueeItem(int index) => index < _marqueeItems.Count;
        private FileItemViewModel GetMarqueeItem(int index) => _marqueeItems[index];
    }
}
