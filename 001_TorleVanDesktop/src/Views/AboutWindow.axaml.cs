/*
 * Avalonia dialog window that closes when its OK button handler runs, when Escape is pressed, or
 * when Meta+W is pressed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TorleVan.Desktop.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void OnOkClick(object? sender, RoutedEventArgs e) => Close();

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Because && binds tighter than ||, Escape closes the window with any modifiers held,
            // while W closes it only when Meta is the sole modifier.
            if (e.Key == Key.W && e.KeyModifiers == KeyModifiers.Meta ||
                e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
