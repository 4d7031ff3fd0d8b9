/*
 * Avalonia window whose constructor loads the controls declared in its markup.
 */
using Avalonia.Controls;

namespace TorleVan.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
