/*
 * A preview window that catches keys as they tunnel down from the window, and maps them to
 * closing, turning pages or asking its owner to move the selection. Up, Down, PageUp and PageDown
 * first try to turn a page, and fall back to moving the selection. While the view model reports
 * editing, every key passes through untouched.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorleVan.Desktop.Platform.MacOS;
using TorleVan.ViewModels;
using System;
using System.Linq;
using Avalonia.VisualTree;

namespace TorleVan.Desktop.Views;

public partial class QuickLookWindow : Window
{
    public QuickLookWindow()
    {
        InitializeComponent();
        // Tunnel routing lets the window see keys before focused child controls handle them.
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// The argument is -1 for the previous item and +1 for the next.
    /// </summary>
    public event EventHandler<int>? MoveSelectionRequested;

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is PreviewPaneViewModel { IsEditing: true })
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Escape when e.KeyModifiers == KeyModifiers.None:
            case Key.Space when e.KeyModifiers == KeyModifiers.None:
                Close();
                e.Handled = true;
                break;
            case Key.Left:
            case Key.Right:
                MoveSelectionRequested?.Invoke(this, e.Key == Key.Left ? -1 : 1);
                e.Handled = true;
                break;
            case Key.Up:
            case Key.PageUp:
            case Key.Down:
            case Key.PageDown:
                var direction = e.Key is Key.Up or Key.PageUp ? -1 : 1;
                // Only Up and Down fall back to moving the selection: Down on the last page moves
                // it by +1. PageUp or PageDown with no page to turn does nothing but is still
                // marked handled.
                if (!TryTurnPage(direction) && e.Key is Key.Up or Key.Down)
                {
                    MoveSelectionRequested?.Invoke(this, direction);
                }

                e.Handled = true;
                break;
        }
    }

    private bool TryTurnPage(int direction)
    {
        // The view model is tried first; on macOS the first QuickLookHost found in the visual tree
        // is tried next.
        if (DataContext is PreviewPaneViewModel previewPane && previewPane.TryTurnPage(direction))
        {
            return true;
        }
        if (OperatingSystem.IsMacOS())
        {
            var quickLookHost = this.GetVisualDescendants().OfType<QuickLookHost>().FirstOrDefault();
            if (quickLookHost is not null)
            {
                return quickLookHost.TryTurnPage(direction);
            }
        }

        return false;
    }
}
