/*
 * Builds the file pane's sort menu in code as a flyout whose entries run commands on the FileList
 * object of the window's data context. Each column entry sends a SortColumn value to one shared
 * sort command and shows a check icon only while its matching IsSortedBy flag is true. The two
 * direction entries send a boolean to a separate direction command. Labels, shortcut hints and the
 * position of the type entry come from PlatformUi, so these can change without editing this code.
 */
using TorleVan.Core.Models;
using TorleVan.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorleVan.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the pane's sort flyout. Every binding resolves against FileList on the window's
    /// data context, so the commands and check marks follow whichever tab is on screen when the menu
    /// is used.
    /// </summary>
    private MenuFlyout CreateColumnMenu()
    {
        // The flyout opens below the control it is attached to, with their left edges lined up.
        // Each call builds a new flyout with its own items, so every caller gets an independent
        // menu.
        var columnMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };

        // The header grid gives the label a star-sized first column and the shortcut text an
        // auto-sized second column, so shortcuts line up at the right edge while labels fill the
        // rest. The "shortcut" class lets styles treat the hint apart from the label. The other
        // column entries repeat this layout.
        var sortNameMenu = new MenuItem
        {
            [!MenuItem.CommandProperty] = new Binding("FileList.SortByCommand"),
            CommandParameter = SortColumn.Name,
            Icon = new PathIcon
            {
                Data = (Geometry?)this.FindResource("Icon.Check"),
                [!PathIcon.IsVisibleProperty] = new Binding("FileList.IsSortedByName")
            },
            Header = new Grid
            {
                ColumnDefinitions = [new (GridLength.Star), new (GridLength.Auto)],
                Children = {
                    new TextBlock { Text = PlatformUi.SortNameHeader, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = PlatformUi.SortNameKeys, Classes = { "shortcut" }, [Grid.ColumnProperty] = 1 },
                }
            }
        };

        // Shown only when PlatformUi.SortTypeBeforeDate is true. Together with
        // sortTypeAfterDateMenu, this lets the type entry appear above or below the modified entry
        // without changing the order of Items.
        var sortTypeBeforeDateMenu = new MenuItem
        {
            [!MenuItem.CommandProperty] = new Binding("FileList.SortByCommand"),
            CommandParameter = SortColumn.Type,
            Icon = new PathIcon
            {
                Data = (Geometry?)this.FindResource("Icon.Check"),
                [!PathIcon.IsVisibleProperty] = new Binding("FileList.IsSortedByType")
            },
            IsVisible = PlatformUi.SortTypeBeforeDate,
            Header = new Grid
            {
                ColumnDefinitions = [new (GridLength.Star), new (GridLength.Auto)],
                Children = {
                    new TextBlock { Text = PlatformUi.SortTypeHeader, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = PlatformUi.SortTypeKeys, Classes = { "shortcut" }, [Grid.ColumnProperty] = 1 },
                }
            }
        };

        // Like the name entry, this has no IsVisible setting, so it is always shown.
        var sortModifiedMenu = new MenuItem
        {
            [!MenuItem.CommandProperty] = new Binding("FileList.SortByCommand"),
            CommandParameter = SortColumn.Modified,
            Icon = new PathIcon
            {
                Data = (Geometry?)this.FindResource("Icon.Check"),
                [!PathIcon.IsVisibleProperty] = new Binding("FileList.IsSortedByModified")
            },
            Header = new Grid
            {
                ColumnDefinitions = [new (GridLength.Star), new (GridLength.Auto)],
                Children = {
                    new TextBlock { Text = PlatformUi.SortModifiedHeader, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = PlatformUi.SortModifiedKeys, Classes = { "shortcut" }, [Grid.ColumnProperty] = 1 },
                }
            }
        };

        // Second copy of the type entry, bound to the same command, parameter and check binding as
        // sortTypeBeforeDateMenu. Only its visibility differs, so any change to one must be made to the
        // other or the two positions will behave differently.
        var sortTypeAfterDateMenu = new MenuItem
        {
            [!MenuItem.CommandProperty] = new Binding("FileList.SortByCommand"),
            CommandParameter = SortColumn.Type,
            Icon = new PathIcon
            {
                Data = (Geometry?)this.FindResource("Icon.Check"),
                [!PathIcon.IsVisibleProperty] = new Binding("FileList.IsSortedByType")
            },
            IsVisible = PlatformUi.SortTypeAfterDate,
            Header = new Grid
            {
                ColumnDefinitions = [new (GridLength.Star), new (GridLength.Auto)],
                Children = {
                    new TextBlock { Text = PlatformUi.SortTypeHeader, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = PlatformUi.SortTypeKeys, Classes = { "shortcut" }, [Grid.ColumnProperty] = 1 },
                }
            }
        };

        // Size is the last column entry and sits directly above the separator.
        var sortSizeMenu = new MenuItem
        {
            [!MenuItem.CommandProperty] = new Binding("FileList.SortByCommand"),
            CommandParameter = SortColumn.Size,
            Icon = new PathIcon
            {
                Data = (Geometry?)this.FindResource("Icon.Check"),
                [!PathIcon.IsVisibleProperty] = new Binding("FileList.IsSortedBySize")
            },
            Header = new Grid
            {
                ColumnDefinitions = [new (GridLength.Star), new (GridLength.Auto)],
                Children = {
                    new TextBlock { Text = PlatformUi.SortSizeHeader, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = PlatformUi.SortSizeKeys, Classes = { "shortcut" }, [Grid.ColumnProperty] = 1 },
                }
            }
        };

        // The direction entries pass a boolean in which true asks for descending order, so
        // ascending sends false. Their headers are plain strings with no shortcut column.
        var sortAscendingMenu = new MenuItem
        {
            [!MenuItem.CommandProperty] = new Binding("FileList.SortDirectionCommand"),
            CommandParameter = false,
            Header = "Ascending",
            Icon = new PathIcon
            {
                Data = (Geometry?)this.FindResource("Icon.Check"),
                [!PathIcon.IsVisibleProperty] = new Binding("FileList.IsSortedAscending")
            }
        };

        // The check here follows FileList.SortDescending, while the ascending check follows
        // IsSortedAscending. The two values must stay opposite for one direction mark to show at a
        // time.
        var sortDescendingMenu = new MenuItem
        {
            [!MenuItem.CommandProperty] = new Binding("FileList.SortDirectionCommand"),
            CommandParameter = true,
            Header = "Descending",
            Icon = new PathIcon
            {
                Data = (Geometry?)this.FindResource("Icon.Check"),
                [!PathIcon.IsVisibleProperty] = new Binding("FileList.SortDescending")
            }
        };

        // Items are added in display order. Both type slots are always in the collection, and
        // their visibility decides which one the user sees. The separator keeps the column choices
        // apart from the direction choices.
        columnMenu.Items.Add(sortNameMenu);
        columnMenu.Items.Add(sortTypeBeforeDateMenu);
        columnMenu.Items.Add(sortModifiedMenu);
        columnMenu.Items.Add(sortTypeAfterDateMenu);
        columnMenu.Items.Add(sortSizeMenu);
        columnMenu.Items.Add(new Separator());
        columnMenu.Items.Add(sortAscendingMenu);
        columnMenu.Items.Add(sortDescendingMenu);

        return columnMenu;
    }
}
