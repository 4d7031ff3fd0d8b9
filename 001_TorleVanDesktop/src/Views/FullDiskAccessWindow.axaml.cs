/*
 * Closes the window when its view-model raises CloseRequested or when the user presses Meta+W.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

public partial class FullDiskAccessWindow : Window
{
    public FullDiskAccessWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The handler is attached each time the data context is set to this view-model type; any
        // other context attaches none.
        if (DataContext is FullDiskAccessViewModel vm)
            // the view-model can't Close() us itself (it has no window reference)
            vm.CloseRequested += (_, _) => Close();
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The modifiers must equal Meta exactly, so Meta+Shift+W does not close the window.
        if (e.Key == Avalonia.Input.Key.W && e.KeyModifiers == Avalonia.Input.KeyModifiers.Meta)
        {
            Close();
            e.Handled = true;
        }
    }
}
