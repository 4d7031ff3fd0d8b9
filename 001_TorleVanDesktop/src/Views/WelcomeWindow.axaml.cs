/*
 * Shows the welcome screen and closes it on the close-tab gesture or when the view model raises
 * CloseRequested. Welcome hot keys become an index passed to the view model's Try. Full disk
 * access is checked on open and again on each visible activation.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

public partial class WelcomeWindow : Window
{
    public WelcomeWindow()
    {
        InitializeComponent();
        // Hot keys are handled while tunnelling, before a focused control can consume them.
        AddHandler(KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel);
        // Repeats the check whenever the shown window is activated again, not only at first open.
        Activated += (_, _) => { if (IsVisible) { ViewModel?.CheckFullDiskAccessAsync(); } };
    }

    WelcomeViewModel? ViewModel => DataContext as WelcomeViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (ViewModel is { } viewModel) { viewModel.CloseRequested += (_, _) => Close(); }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        ViewModel?.CheckFullDiskAccessAsync();
    }

    void OnKeyDownTunnel(object? sender, KeyEventArgs e)
    {
        if (PlatformUi.IsPressed(PlatformUi.CloseTabGesture, e)) {
            Close();
            e.Handled = true;
            return;
        }
        // A null index leaves the key unhandled for other handlers.
        if (ViewModel is { } viewModel && WelcomeKeyFor(e, FocusManager?.GetFocusedElement()) is { } index) {
            viewModel.Try(index);
            e.Handled = true;
        }
    }

    internal static int? WelcomeKeyFor(KeyEventArgs e, object? focused)
    {
        // A plain Enter or Space on a button showing keyboard focus is left to press that button
        // instead of firing a hot key.
        if (e.KeyModifiers == KeyModifiers.None && e.Key is Key.Enter or Key.Space && focused is Button { Classes: { } buttonClasses } && buttonClasses.Contains(":focus-visible")) {
            return null;
        }
        // Entries are tested in order, so a gesture shared by two entries yields the lower index.
        for (var index = 0; index < PlatformUi.WelcomeKeys.Length; index++) {
            if (PlatformUi.WelcomeKeys[index].Item1.Any(gesture => PlatformUi.IsPressed(gesture, e))) {
                return index;
            }
        }
        return null;
    }
}
