/*
 * Turns a DocumentPreview set as DataContext into a scrollable white page. Each block becomes
 * either a wrapping paragraph or a bordered grid, stacked in one column, and an ellipsis is added
 * when the preview is truncated. The content is rebuilt from scratch whenever the DataContext
 * changes, and the static builders share only the brushes and heading sizes.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using TorleVan.Core.Models;

namespace TorleVan.Desktop.Views.Previews;

/// <summary>
/// Renders an Office document's extracted text on a white page. Formatting is
/// best-effort, but the necessities survive: bullets stay attached to their
/// text, and tables keep their rows and columns instead of flattening into a
/// paragraph of pipes.
/// </summary>
public sealed class DocumentView : UserControl
{
    private static readonly IBrush Paper = Brushes.White;
    private static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#1F1F1F"));
    private static readonly IBrush TableLine = new SolidColorBrush(Color.Parse("#BFBFBF"));
    /// <summary>
    /// Indexed by HeadingLevel, so slot 0 is a placeholder for body text and levels 1 to 6 map
    /// directly; for example, level 2 gets 18.
    /// </summary>
    private static readonly double[] HeadingSizes = [0, 22, 18, 16, 14, 13, 13];

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other DataContext, null included, clears the page.
        Content = DataContext is DocumentPreview document ? Build(document) : null;
    }

    private static Control Build(DocumentPreview document)
    {
        var column = new StackPanel { Spacing = 6 };

        foreach (var block in document.Blocks)
        {
            // Every block that is not a TableBlock is cast to ParagraphBlock.
            column.Children.Add(block is TableBlock table ? BuildTable(table) : BuildParagraph((ParagraphBlock)block));
        }

        if (document.IsTruncated)
        {
            column.Children.Add(new TextBlock { Text = "…", Foreground = Ink, Margin = new Thickness(0, 8, 0, 0) });
        }

        var page = new Border
        {
            Background = Paper,
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(28, 24),
            Margin = new Thickness(2, 2, 2, 8),
            BoxShadow = BoxShadows.Parse("0 1 4 0 #40000000"),
            Child = column
        };

        // With horizontal scrolling disabled, the page takes the viewer's width, so long lines
        // wrap instead of widening the page.
        return new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = page };
    }

    private static Control BuildParagraph(ParagraphBlock paragraph)
    {
        if (paragraph.Spans.Count == 0)
        {
            // An empty paragraph becomes a 6-pixel spacer, so blank lines in the document still
            // show as gaps.
            return new Border { Height = 6 };
        }

        var text = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ink,
            FontSize = paragraph.HeadingLevel > 0 ? HeadingSizes[paragraph.HeadingLevel] : 12,
            FontWeight = paragraph.HeadingLevel > 0 ? FontWeight.SemiBold : FontWeight.Normal,
            Margin = paragraph.HeadingLevel > 0 ? new Thickness(0, 8, 0, 2) : default
        };

        if (paragraph.IsListItem)
        {
            // The bullet is the first run of the same text block, so it wraps together with its
            // text and cannot be separated from it.
            text.Inlines!.Add(new Run("•  "));
        }

        foreach (var span in paragraph.Spans)
        {
            var run = new Run(span.Text);
            if (span.Bold) run.FontWeight = FontWeight.Bold;
            if (span.Italic) run.FontStyle = FontStyle.Italic;
            if (span.Underline) run.TextDecorations = TextDecorations.Underline;
            text.Inlines!.Add(run);
        }

        if (paragraph.IsListItem)
        {
            // This is set after construction, so it replaces the heading margin if a paragraph is
            // both a heading and a list item.
            text.Margin = new Thickness(14, 0, 0, 0);
        }

        return text;
    }

    private static Control BuildTable(TableBlock table)
    {
        // The column count comes from the widest row, so ragged rows are padded with empty cells
        // below. A table with no rows yields an empty grid.
        var columns = table.Rows.Count == 0 ? 0 : table.Rows.Max(row => row.Count);
        var grid = new Grid { Margin = new Thickness(0, 4) };

        for (var column = 0; column < columns; column++)
        {
            // Star columns split the page width equally, whatever the cell contents.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        for (var row = 0; row < table.Rows.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var column = 0; column < columns; column++)
            {
                var cell = new Border
                {
                    BorderBrush = TableLine,
                    BorderThickness = new Thickness(column == 0 ? 1 : 0, row == 0 ? 1 : 0, 1, 1),
                    Padding = new Thickness(5, 3),
                    Child = new SelectableTextBlock
                    {
                        Text = column < table.Rows[row].Count ? table.Rows[row][column] : string.Empty,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Ink,
                        FontSize = 11,
                        FontWeight = row == 0 ? FontWeight.SemiBold : FontWeight.Normal,
                        VerticalAlignment = VerticalAlignment.Top
                    }
                };

                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, column);
                grid.Children.Add(cell);
            }
        }

        return grid;
    }
}
