/*
 * Code-behind for a window that closes when its rename view model raises CloseRequested or when
 * Meta+W is pressed, and focuses the find box once opened.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

public partial class RenameItemsWindow : Window
{
    public RenameItemsWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is RenameItemsViewModel vm)
        {
            vm.CloseRequested += (_, _) => Close();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Modifiers must equal Meta exactly, so Meta+Shift+W does not close the window.
        if (e.Key == Key.W && e.KeyModifiers == KeyModifiers.Meta)
        {
            Close();
            // Marking the key handled stops it from bubbling further.
            e.Handled = true;
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        FindBox.Focus();
    }
}
