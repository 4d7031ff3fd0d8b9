using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

public partial class PreviewPaneView : UserControl
{
    private PreviewPaneViewModel? _viewModel;
    private (int Start, int End)? _pendingSelection;

    public PreviewPaneView()
    {
        InitializeComponent();
        // Tunnel routing lets save and Escape reach this handler before the TextBox consumes the
        // keys itself.
        Editor.AddHandler(KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Tunnel);
        // handledEventsToo is true because the read-only TextBox and selectable text blocks mark
        // pointer release as handled, which would otherwise hide the click.
        PreviewContent.AddHandler(PointerReleasedEvent, OnPreviewPointerReleased, RoutingStrategies.Bubble, true);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribe from the previous view model so a replaced DataContext no longer drives this
        // view.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as PreviewPaneViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    // A left click in an editable preview enters edit mode and carries the
    // text box selection over to the editor. Links inside the preview keep
    // their own click behavior, a release on a scroll bar is no click in the
    // text, and a selection made in a read-only text block is left alone.
    private void OnPreviewPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_viewModel is not { CanEdit: true } ||
            e.InitialPressMouseButton != MouseButton.Left ||
            e.Source is not Visual source)
        {
            return;
        }

        var visuals = source.GetSelfAndVisualAncestors().ToList();
        if (visuals.OfType<StyledElement>().Any(e => e.Classes.Contains("link") || e is ScrollBar))
        {
            return;
        }

        var textContainer = visuals.FirstOrDefault(v => v is TextBox or SelectableTextBlock);
        switch (textContainer)
        {
            case TextBox selectableBox:
                _pendingSelection = (selectableBox.SelectionStart, selectableBox.SelectionEnd);
                break;
            // A SelectableTextBlock only blocks edit mode while it holds a non-empty selection; a
            // plain click there still enters editing.
            case SelectableTextBlock block when !string.IsNullOrEmpty(block.SelectedText):
                return;
            default:
                _pendingSelection = null;
                break;
        }

        _viewModel.EditCommand.Execute(null);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PreviewPaneViewModel.IsEditing) || _viewModel?.IsEditing != true)
        {
            return;
        }

        // With no selection carried over, the editor opens with the caret at the start.
        var (start, end) = _pendingSelection ?? (0, 0);
        _pendingSelection = null;

        // Runs after the editor's Bind has applied the preview text, so the
        // selection is not clobbered by that assignment.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var length = Editor.Text?.Length ?? 0;
            // Clamping guards against a selection taken from preview text longer than the edit
            // text; the caret goes to the selection end before the range is set.
            Editor.CaretIndex = Math.Clamp(end, 0, length);
            Editor.SelectionStart = Math.Clamp(start, 0, length);
            Editor.SelectionEnd = Math.Clamp(end, 0, length);
            Editor.Focus();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        if (PlatformUi.SaveGesture.Matches(e))
        {
            _viewModel.SaveCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            _viewModel.CancelEditCommand.Execute(null);
            e.Handled = true;
        }
    }
}
