/*
 * Runs the view model's unpin offer when a pinned folder is reported missing, then reselects the
 * node if it is still a root and focuses the selected tree item.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

public partial class MainWindow : Window
{
    private async void OnPinnedFolderMissing(object? sender, FolderNodeViewModel node)
    {
        // Captured locally so the posted callback uses the same view model even if the field
        // changes during the await.
        var viewModel = _viewModel;
        if (viewModel is null)
        {
            return;
        }

        await viewModel.OfferToUnpinMissingCommand.ExecuteAsync(node);
        Dispatcher.UIThread.Post(() =>
        {
            // A node still in the roots was kept, so it is selected again.
            if (viewModel.Roots.Contains(node))
            {
                viewModel.SelectedFolder = node;
            }

            var currentNode = viewModel.SelectedFolder;
            if (currentNode is not null)
            {
                var container = FolderTree.TreeContainerFromItem(currentNode);
                // With no realized container, focus is skipped.
                container?.Focus(NavigationMethod.Directional);
            }
        }, DispatcherPriority.Background);
    }
}
