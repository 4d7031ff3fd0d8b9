/*
 * Avalonia window whose constructor loads the controls declared in its paired markup.
 */
using Avalonia.Controls;
namespace TorleVan.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Must run before any of the window's named controls are used.
        InitializeComponent();
    }
}
