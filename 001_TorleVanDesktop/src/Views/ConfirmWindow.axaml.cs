using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TorleVan.Desktop.Views;

/// <summary>
/// The app's owned modal. An <see cref="Window"/> (never a bare message
/// box) that says what's about to happen and what the consequences are,
/// using the same tokens and warning idiom as the binary-file open gate —
/// so permanent deletion is at least as deliberate as looking at a hex
/// dump. Closes with true on confirm and false on cancel.
/// </summary>
public partial class ConfirmWindow : Window
{
    public ConfirmWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Closing with a bool lets a caller awaiting ShowDialog&lt;bool&gt; tell confirm from cancel;
    /// the Escape key (IsCancel) and the Cancel button both yield false.
    /// </summary>
    private void OnConfirm(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    protected override void OnOpened(EventArgs e)
    {
        // Focus is taken only after the base handler has run, once the window is open.
        base.OnOpened(e);
        // Default is Cancel (IsDefault on the button, and focus begins
        // there) — Enter never confirms a destructive act.
        CancelButton.Focus();
    }
}
