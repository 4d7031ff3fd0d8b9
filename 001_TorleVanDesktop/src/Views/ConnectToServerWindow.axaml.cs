/*
 * Code-behind for a dialog that takes a server address. The view model's events close the window
 * or refocus the address box, Meta+W also closes it, and double-tapping a recent entry passes that
 * address to the view model's connect command.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

public partial class ConnectToServerWindow : Window
{
    public ConnectToServerWindow()
    {
        InitializeComponent();
        PlatformUi.OrderDialogButtons(Buttons);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ConnectToServerViewModel vm)
        {
            vm.CloseRequested += (_, _) => Close();
            vm.RecentServersCleared += (_, _) => AddressBox.Focus();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Exact equality means Meta+W with any other modifier held is ignored.
        if (e.Key == Key.W && e.KeyModifiers == KeyModifiers.Meta)
        {
            Close();
            e.Handled = true;
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        AddressBox.Focus();
        // Selecting all lets typing replace any text already in the box.
        AddressBox.SelectAll();
    }

    private void OnRecentDoubleTapped(object? sender, TappedEventArgs e)
    {
        // No selection or a non-string item fails the pattern match, so nothing runs.
        if (DataContext is ConnectToServerViewModel vm &&
            RecentList.SelectedItem is string address)
        {
            vm.ConnectToCommand.Execute(address);
        }
    }
}
