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
        /// <summary>
        /// Losing capture ends the marquee, so a selection interrupted by capture loss does not
        /// stay active.
        /// </summary>
        private void OnMarqueeCaptureLost(object? a, PointerCaptureLostEventArgs b) { EndMarquee(); }
        private void OnFilesDragLeave(object? a, DragEventArgs b) { SetDropTargetRow(null); }

        private void OnTabDragCaptureLost(object? a, PointerCaptureLostEventArgs b) { EndTabDrag(); }
        private void OnTabStripDragLeave(object? a, DragEventArgs b) { HoverTab(null); }
        private void OnFilesMenuPrimaryOptionKeyDown(object? a, KeyEventArgs e) {  OnFilesMenuOptionKey(e, true);  }
        private void OnFilesMenuSecondaryOptionKeyDown(object? a, KeyEventArgs e) {  OnFilesMenuOptionKey(e, false);  }
        /// <summary>
        /// Posted at Background priority so focus is restored after the menu finishes closing;
        /// focusing synchronously here could be undone by the closing menu. Passing false restores
        /// focus without reselecting.
        /// </summary>
        private void OnFilesMenuClosed(object? a, EventArgs b) { Dispatcher.UIThread.Post(() => RestoreListFocus(false), DispatcherPriority.Background);  }
        private void FocusAddressBox() { AddressBox.Focus(); AddressBox.SelectAll(); }
        private void RestoreListFocusWithSelection() { RestoreListFocus(true); }
        /// <summary>
        /// Does nothing when no container exists for the selected item.
        /// </summary>
        private void FocusSelectedIconItem() { FilesIcons.ContainerFromItem(_viewModel.FileList.SelectedItem)?.Focus(); }
        /// <summary>
        /// Bounds check only above; a negative index still throws in GetMarqueeItem.
        /// </summary>
        private bool HasMarqueeItem(int index) => index < _marqueeItems.Count;
        private FileItemViewModel GetMarqueeItem(int index) => _marqueeItems[index];
    }
}
