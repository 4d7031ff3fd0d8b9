/*
 * Shows an error dialog bound to an ErrorViewModel, where Continue just closes it and Quit closes
 * it and then raises QuitRequested for a subscriber to act on.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

public partial class ErrorWindow : Window
{
    public ErrorWindow()
    {
        InitializeComponent();
    }

    public event System.EventHandler? QuitRequested;

    private void OnContinue(object? sender, RoutedEventArgs e) => Close();

    private void OnQuit(object? sender, RoutedEventArgs e)
    {
        Close();
        // Raised after Close, so handlers run once the window is closed.
        QuitRequested?.Invoke(this, System.EventArgs.Empty);
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        // A null or other DataContext focuses ContinueButton.
        var vm = DataContext as ErrorViewModel;
        (vm is { AppQuit: true } ? OkButton! : ContinueButton!).Focus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Cmd+W closes the window
        if (e.Key == Key.W && e.KeyModifiers == KeyModifiers.Meta)
        {
            Close();
            e.Handled = true;
        }
    }
}
