/*
 * Copies the Alt key state into a name-conflict view model, moves keyboard focus between its
 * buttons as that state changes, and sets the starting focus when the window opens.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views
{
    /// <summary>
    /// The modal window a conflict prompt appears in. It closes when the view model raises
    /// <c>CloseRequested</c>.
    /// </summary>
    public partial class NameConflictWindow : Window
    {
        public NameConflictWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This is null whenever the data context is not a NameConflictViewModel.
        /// </summary>
        private NameConflictViewModel? Question => DataContext as NameConflictViewModel;

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);

            if (Question is { } question)
            {
                // The handler is attached to whichever view model is assigned, so its close
                // request closes this window.
                question.CloseRequested += (_, _) => Close();
            }
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            // A null view model counts as false here, so Cancel gets focus.
            if (Question?.IsFinder == true)
            {
                KeepBothButton.Focus();
            }
            else
            {
                CancelButton.Focus();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            UpdateOption(e.KeyModifiers);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Key release runs the same check, so modifier changes are noticed on release too.
            UpdateOption(e.KeyModifiers);
        }

        private void UpdateOption(KeyModifiers modifiers)
        {
            // Without merging, the Alt state is never written.
            if (Question is not { CanMerge: true } question)
            {
                return;
            }

            var down = modifiers.HasFlag(KeyModifiers.Alt);
            // Returning when nothing changed keeps repeated key-down events from moving focus
            // again.
            if (question.IsOptionDown == down)
            {
                return;
            }

            question.IsOptionDown = down;

            // ShowMerge is read after IsOptionDown is set.
            if (question.ShowMerge)
            {
                MergeButton.Focus();
            }
            else
            {
                KeepBothButton.Focus();
            }
        }
    }
}
