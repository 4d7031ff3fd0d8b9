using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

/// <summary>
/// The Ask AI pane: the questions asked about the folder and their answers, with the files they cite as links.
/// </summary>
public partial class AskPaneView : UserControl
{
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Menlo, SF Mono, monospace");

    private AskPaneViewModel? _viewModel;

    public AskPaneView()
    {
        InitializeComponent();
        QuestionBox.AddHandler(KeyDownEvent, OnQuestionKeyDown, RoutingStrategies.Tunnel);
        // While a question is answered, its turn and the words arriving stay in view.
        Answers.ScrollChanged += (_, e) => { if (e.ExtentDelta.Y > 0 && _viewModel?.IsBusy == true) Answers.ScrollToEnd(); };
    }

    /// <summary>Raised when the keyboard should go back to the file list.</summary>
    public event EventHandler? LeaveRequested;

    public static readonly IValueConverter FolderLine =
        new FuncValueConverter<string?, string>(name => PlatformUi.AskFolderLine(name ?? ""));

    public static readonly IValueConverter BlocksView =
        new FuncValueConverter<IReadOnlyList<AskBlock>?, Control?>(blocks => blocks is null ? null : Build(blocks));

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_viewModel is not null) _viewModel.QuestionFocusRequested -= OnQuestionFocusRequested;
        _viewModel = DataContext as AskPaneViewModel;
        if (_viewModel is not null) _viewModel.QuestionFocusRequested += OnQuestionFocusRequested;
    }

    private void OnQuestionFocusRequested(object? sender, EventArgs e)
    {
        QuestionBox.Focus();
        QuestionBox.CaretIndex = QuestionBox.Text?.Length ?? 0;
    }

    private void OnQuestionKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel is not { } ask) return;
        if (ask.IsBusy && PlatformUi.AskStopGestures.Any(gesture => gesture.Matches(e)))
        {
            ask.StopCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            LeaveRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        // Enter asks; Shift+Enter goes on to the text box, which starts a new line.
        else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            if (ask.AskCommand.CanExecute(null)) ask.AskCommand.Execute(null);
            e.Handled = true;
        }
    }

    private static Control Build(IReadOnlyList<AskBlock> blocks)
    {
        var column = new StackPanel { Spacing = 6 };
        foreach (var block in blocks)
        {
            var text = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
            foreach (var inline in block.Inlines) text.Inlines!.Add(Inline(inline));
            switch (block.Kind)
            {
                case AskBlockKind.Heading:
                    text.FontWeight = FontWeight.SemiBold;
                    text.FontSize = 15;
                    break;
                case AskBlockKind.ListItem:
                    text.Inlines!.Insert(0, new Run("•  "));
                    text.Margin = new Thickness(8, 0, 0, 0);
                    break;
                case AskBlockKind.Code:
                    text.FontFamily = Mono;
                    text.TextWrapping = TextWrapping.NoWrap;
                    var code = new Border { Child = text, Padding = new Thickness(8), CornerRadius = new CornerRadius(4) };
                    code.Bind(Border.BackgroundProperty, code.GetResourceObservable("CodeBackgroundBrush"));
                    column.Children.Add(code);
                    continue;
            }
            column.Children.Add(text);
        }
        return column;
    }

    private static Inline Inline(AskInline inline)
    {
        if (inline is { Kind: AskInlineKind.File, File: { } file })
        {
            var link = new HyperlinkButton { Content = inline.Text, Padding = new Thickness(0) };
            link.Classes.Add("link");
            ToolTip.SetTip(link, PlatformUi.AskFileLinkTip);
            link.Click += (_, _) =>
                (link.FindLogicalAncestorOfType<AskPaneView>()?.DataContext as AskPaneViewModel)?.ChooseFileCommand.Execute(file);
            return new InlineUIContainer(link) { BaselineAlignment = BaselineAlignment.TextBottom };
        }
        var run = new Run(inline.Text) { FontWeight = inline.IsBold ? FontWeight.Bold : FontWeight.Normal };
        if (inline.Kind == AskInlineKind.Code) run.FontFamily = Mono;
        return run;
    }
}
