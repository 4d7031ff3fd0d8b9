/*
 * A notice window that closes itself through OnOk and moves keyboard focus to OkButton once it has
 * opened.
 */
namespace TorleVan.Desktop.Views
{
    using Avalonia.Controls;
    using Avalonia.Interactivity;

    public partial class NoticeWindow : Window {
        public NoticeWindow()
        {
            this.InitializeComponent();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnOpened(System.EventArgs e)
        {
            base.OnOpened(e);
            // Runs after base.OnOpened, when the window is shown, so the button can take focus.
            this.OkButton.Focus();
        }
    }
}
