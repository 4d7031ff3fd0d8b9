using System;
using TorleVan.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace TorleVan.Desktop.Views;

/// <summary>
/// The modal question shown before anything is sent: which level of detail
/// may go, with a view of exactly what goes. This window knows only the view
/// model's contract.
/// </summary>
public partial class WhatWillBeSentWindow : Window
{
    public WhatWillBeSentWindow()
    {
        InitializeComponent();

        if (!PlatformUi.AllowForFolderOnTheLeft)
        {
            // The folder action joins the other buttons on the right.
            ((Panel)AllowForFolderButton.Parent!).Children.Remove(AllowForFolderButton);
            // Clearing first lets Cancel and Allow Once be re-added in a new order: Allow Once,
            // then the folder action, then Cancel.
            Buttons.Children.Clear();
            Buttons.Children.AddRange(new Control[] { AllowOnceButton, AllowForFolderButton, CancelButton });
        }

        // Sets the button's starting label before any view model reports ShowsExactText.
        ShowExactButtonText(showsExact: false);
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is WhatWillBeSentViewModel screen)
        {
            screen.CloseRequested += (_, _) => Close();
            screen.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(WhatWillBeSentViewModel.ShowsExactText))
                {
                    ShowExactButtonText(screen.ShowsExactText);
                }
                else if (args.PropertyName == nameof(WhatWillBeSentViewModel.Context) && screen.Context is not null)
                {
                    // Once the context has arrived, give the default action
                    // the focus unless something usable in this window
                    // already holds it.
                    Dispatcher.UIThread.Post(() =>
                    {
                        var focused = (FocusManager?.GetFocusedElement()) as Control;
                        // Focus that is on a disabled control or in another top-level window
                        // counts as no focus.
                        var noFocus = focused is null || !focused.IsEffectivelyEnabled
                            || TopLevel.GetTopLevel(focused) != this;
                        if (noFocus)
                        {
                            AllowOnceButton.Focus();
                        }
                    });
                }
            };
        }
    }

    private void ShowExactButtonText(bool showsExact)
    {
        ExactButton.Content = showsExact ? PlatformUi.BackToSummaryText : PlatformUi.ViewExactlyWhatIsSentText;
    }

    protected override async void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);

        // Focus starts on whichever level is chosen.
        (TextRadio.IsChecked == true ? TextRadio : NamesOnlyRadio).Focus();

        if (DataContext is WhatWillBeSentViewModel screen)
        {
            // Loading starts only after the focus is set, so the window can be used by keyboard
            // while the context arrives.
            await screen.LoadAsync();
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        // While saving, and before a choice has been made (Choice is still its unset Cancel), the window stays
        // open; the window's X and Esc do not get past it.
        if (DataContext is WhatWillBeSentViewModel screen
            && screen.IsSaving
            && screen.Choice == WhatWillBeSentChoice.Cancel)
        {
            // Cancelling here also stops closes that come from the view model's CloseRequested.
            e.Cancel = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Cmd+W closes the window; on a Mac Cmd+. does too.
        if ((e.Key == Key.W || (e.Key == Key.OemPeriod && OperatingSystem.IsMacOS()))
            && e.KeyModifiers == KeyModifiers.Meta)
        {
            Close();
            // Marks the key as handled so it is not processed any further.
            e.Handled = true;
        }
    }
}
