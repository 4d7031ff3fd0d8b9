/*
 * Code-behind for a settings window that moves keyboard focus in response to view-model changes
 * and closes on keyboard shortcuts. When a SettingsViewModel becomes the DataContext, the window
 * gives it a confirmation callback backed by a modal dialog. It also subscribes to account connect
 * and disconnect events and to folder removals. Every focus move goes through FocusIn, which
 * defers the control search to the dispatcher.
 */
using System.Collections.Specialized;
using TorleVan.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Linq;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TorleVan.Desktop.Views
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow() => InitializeComponent();
       

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);

            if (DataContext is not SettingsViewModel settings)
                return;

            settings.Confirm = async confirmation =>
            {
                ConfirmWindow dialog = new() { DataContext = confirmation };
                // A null dialog result, such as closing the dialog without choosing, counts as
                // false.
                return await dialog.ShowDialog<bool?>(this) == true;
            };

            foreach (AiAccountViewModel account in settings.Accounts)
            {
                // After connecting, focus moves to that account's model picker; after
                // disconnecting, it returns to the key entry.
                account.Connected += (_, _) => FocusIn(account, "ModelBox");
                account.Disconnected += (_, _) => FocusIn(account, "KeyBox");
            }

            settings.AllowedFolders.CollectionChanged += (_, change) =>
            {
                // Only removals made while this window is active move focus.
                if (change.Action != NotifyCollectionChangedAction.Remove || !IsActive)
                    return;

                // Removing index 2 of three folders leaves Count 2, so next = min(2, 1) = 1, the
                // new last row; removing the only folder gives -1, so focus falls back to the
                // first account.
                int next = Math.Min(change.OldStartingIndex, settings.AllowedFolders.Count - 1);
                if (next >= 0)
                    FocusIn(settings.AllowedFolders[next], "ForgetButton", AllowedFolderList);
                else if (settings.Accounts.Count > 0)
                    FocusIn(settings.Accounts[0], settings.Accounts[0].IsConnected ? "ModelBox" : "KeyBox");
            };
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            // The first account that still needs a key gets focus, not account 1.
            if (DataContext is SettingsViewModel settings &&
                settings.FirstNotConnected is { } account)
                FocusIn(account, "KeyBox");
            else if (DataContext is SettingsViewModel fallback &&
                     fallback.Accounts is [var first, ..])
                FocusIn(first, "ModelBox");
        }

        // Focus a control by its name and its row's DataContext. Runs after the
        // panel's Binding to IsVisible has been applied, which otherwise wins.
        private void FocusIn(object item, string name, Control? list = null) =>
            Dispatcher.UIThread.Post(() =>
            {
                // Searches AccountList unless another list is passed, matching the row by
                // DataContext reference and skipping hidden controls, so a collapsed KeyBox is
                // never chosen.
                Control? control = (list ?? AccountList).GetVisualDescendants()
                    .OfType<Control>()
                    .FirstOrDefault(control => control.Name == name &&
                                               control.DataContext == item &&
                                               control.IsEffectivelyVisible);

                control?.Focus();
            }, DispatcherPriority.Loaded);

        private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

        private void OnKeyBoxKeyDown(object? sender, KeyEventArgs e)
        {
            // Only a bare Enter counts. The event is marked handled even when the command cannot
            // run, so the key goes no further.
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None &&
                (sender as Control)?.DataContext is AiAccountViewModel account)
            {
                if (account.ConnectCommand.CanExecute(null))
                    account.ConnectCommand.Execute(null);

                e.Handled = true;
            }
        }

        // The models are loaded only when the list is opened.
        private void OnModelsOpened(object? sender, EventArgs e)
        {
            if ((sender as Control)?.DataContext is AiAccountViewModel account)
                account.LoadModelsAsync();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Meta+W always closes; Escape closes only when PlatformUi.SettingsCloseOnEscape is
            // true.
            if ((e.Key == Key.W && e.KeyModifiers == KeyModifiers.Meta) ||
                (e.Key == Key.Escape && PlatformUi.SettingsCloseOnEscape))
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
