/*
 * Closes the window when its UpdateViewModel raises CloseRequested, or when exactly Meta+W is
 * pressed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using TorleVan.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TorleVan.Desktop.Views;

public partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        InitializeComponent();
        PlatformUi.OrderDialogButtons(UpdateButtons);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is UpdateViewModel viewModel)
            viewModel.CloseRequested += (_, _) => Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // An exact equality test rather than a flag check, so Meta+Shift+W or other added
        // modifiers do not close the window.
        if (e.Key == Key.W && e.KeyModifiers == KeyModifiers.Meta)
        {
            Close();
            // Marks the key as consumed so later handlers skip it.
            e.Handled = true;
        }
    }
}
