using System;
using Avalonia.Controls;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views
{
    /// <summary>
    /// Progress window for one running batch — shows the live counters of
    /// the shared FileOperationViewModel.
    /// </summary>
    public partial class FileOperationWindow : Window
    {
        public FileOperationWindow() { InitializeComponent(); }

        /// <summary>
        /// The close is never vetoed here; the window always goes away, and only a manual close may
        /// also send a cancel request to the batch.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);
            // Closing the window mid-op should request cancellation rather
            // than yank the floor by throwing inside the worker task. Allow
            // ApplicationShutdown unconditionally — the user is explicitly
            // quitting the app and would otherwise be trapped behind a
            // cancel-then-retry loop.
            if (e.CloseReason == WindowCloseReason.OwnerWindowClosing ||
                e.CloseReason == WindowCloseReason.ApplicationShutdown ||
                e.CloseReason == WindowCloseReason.OSShutdown) return;

            // A finished batch, or one whose cancel command cannot run, is left alone, so closing
            // after completion issues no cancel.
            if (DataContext is FileOperationViewModel vm
                && !vm.IsFinished
                && vm.CancelCommand.CanExecute(null))
                vm.CancelCommand.Execute(null);
        }
    }
}
