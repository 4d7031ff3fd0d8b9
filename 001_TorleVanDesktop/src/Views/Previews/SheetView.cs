using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TorleVan.Core.Models;

namespace TorleVan.Desktop.Views.Previews;

/// <summary>One sheet of a spreadsheet as a read-only grid, its first row of names as the column headers.</summary>
public sealed class SheetView : UserControl
{
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other data context leaves the view empty.
        Content = DataContext is SheetPreview sheet ? Build(sheet) : null;
    }

    private static Control Build(SheetPreview sheet)
    {
        var grid = new DataGrid
        {
            ItemsSource = sheet.Rows,
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserSortColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
        };
        grid.Classes.Add("sheet");
        for (var i = 0; i < sheet.Columns.Count; i++)
        {
            // A for loop shares one variable across iterations, so without this copy every
            // template would read the final value, Columns.Count, and show only empty cells.
            var column = i;
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = sheet.Columns[column],
                // Rows may be shorter than the header; the missing cells stay empty.
                CellTemplate = new FuncDataTemplate<IReadOnlyList<string>>((row, _) => new TextBlock
                {
                    Text = row is not null && column < row.Count ? row[column] : "",
                    Margin = new Thickness(6, 0),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                }),
            });
        }
        var note = new TextBlock { Text = "Showing the first rows of this sheet.", FontSize = 11, Margin = new Thickness(0, 6, 0, 0), IsVisible = sheet.IsTruncated };
        note.Classes.Add("secondary");
        // The note is added before the grid so it docks to the bottom, while the grid, as the last
        // child, fills the rest.
        DockPanel.SetDock(note, Dock.Bottom);
        return new DockPanel { Children = { note, grid } };
    }
}
