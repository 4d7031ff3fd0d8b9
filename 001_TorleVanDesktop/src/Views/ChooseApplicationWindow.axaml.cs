/*
 * Avalonia window for choosing an application. The constructor orders the dialog buttons for the
 * platform. The window closes when its view model raises CloseRequested, or on Cmd+W. A double-tap
 * runs the view model's JustOnce command. On open, the Apps control takes focus and scrolls to any
 * selected entry.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

public partial class ChooseApplicationWindow : Window
{
    public ChooseApplicationWindow()
    {
        InitializeComponent();
        PlatformUi.OrderDialogButtons(ChoiceButtons);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is ChooseApplicationViewModel vm)
        {
            vm.CloseRequested += (_, _) => Close();
        }
    }

    private void OnAppDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing when the view model is missing, the command is null or CanExecute returns
        // false.
        if (DataContext is ChooseApplicationViewModel vm &&
            vm.JustOnceCommand is { } cmd &&
            cmd.CanExecute(null))
        {
            cmd.Execute(null);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Cmd+W dismisses just this window — keep main window alive.
        if (e.Key == Key.W && e.KeyModifiers == KeyModifiers.Meta)
        {
            // The modifier check above is an exact match, so Cmd+Shift+W does not close the
            // window.
            Close();
            e.Handled = true;
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Arrow keys work immediately without click-through focus transfer.
        Apps.Focus();
        if (Apps.SelectedItem is { } selected)
        {
            Apps.ScrollIntoView(selected);
        }
    }
}
