/*
 * Avalonia window for reporting a problem, which closes when its ReportProblemViewModel raises
 * Done, on Cancel, or on Meta+W, and focuses the description box once open.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

public partial class ReportProblemWindow : Window
{
    public ReportProblemWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ReportProblemViewModel vm)
        {
            vm.Done += (_, _) => Close();
        }
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        DescriptionBox.Focus();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The modifiers must equal Meta exactly, so Meta+Shift+W does not close the window.
        if (e.Key == Key.W && e.KeyModifiers == KeyModifiers.Meta)
        {
            Close();
            // Marks the key as consumed so it goes no further.
            e.Handled = true;
        }
    }
}
