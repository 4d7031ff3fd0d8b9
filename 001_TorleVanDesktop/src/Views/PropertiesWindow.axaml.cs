/*
 * Avalonia window showing an item's properties; it titles itself from the bound view model's name
 * and closes on OK, Escape, or Command+W on macOS.
 */
using System;
using Avalonia.Controls;

namespace TorleVan.Desktop.Views;

public partial class PropertiesWindow : Window
{
    public PropertiesWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Only a PropertiesViewModel context updates the title; null or any other value keeps the
        // previous one.
        if (DataContext is TorleVan.ViewModels.PropertiesViewModel vm)
        {
            Title = $"{vm.Name} {PlatformUi.PropertiesTitleSuffix}";
        }
    }

    private void OnOkClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Avalonia.Input.Key.Escape ||
            (OperatingSystem.IsMacOS() && e.Key == Avalonia.Input.Key.W && e.KeyModifiers == Avalonia.Input.KeyModifiers.Meta))
        {
            Close();
            // Marking the key handled stops later routed-event handlers from acting on it.
            e.Handled = true;
        }
    }
}
