/*
 * Builds the window's view-options dropdown, in which each entry is a MenuItem whose command and
 * check mark are bound by path strings to the view model. CreateViewOptionsFlyout lays out the
 * entries and a Sort By submenu. CreateCheckMenuItem gives each entry its command binding and
 * optional parameter, and CreateCheckIcon adds a check icon that is visible only while the bound
 * value is true. CreateShortcutHeader pairs a label with its key hint. The "Icon.Check" and
 * "Stroke.Sort" resources must be reachable from the window.
 */
using System;
using System.Collections.Concurrent;
using TorleVan.Core.Models;
using TorleVan.Desktop.Controls;
using TorleVan.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using Markdig;

namespace TorleVan.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a new flyout on each call. Dotted paths such as "Preview.ToggleCommand" resolve
        /// step by step from the binding source, first to Preview and then to its ToggleCommand.
        /// </summary>
        private MenuFlyout CreateViewOptionsFlyout()
        {
            var flyout = new MenuFlyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight
            };

            flyout.Items.Add(CreateCheckMenuItem(
                CreateShortcutHeader(PlatformUi.IconsHeader, PlatformUi.IconsKeys),
                "ShowIconsCommand", "IsIconsView"));
            flyout.Items.Add(CreateCheckMenuItem(
                CreateShortcutHeader(PlatformUi.DetailsHeader, PlatformUi.DetailsKeys),
                "ShowDetailsCommand", "IsDetailsView"));
            flyout.Items.Add(new Separator());
            flyout.Items.Add(CreateCheckMenuItem(
                CreateShortcutHeader(PlatformUi.HiddenItemsHeader, PlatformUi.HiddenItemsKeys),
                "ToggleHiddenItemsCommand", "ShowHiddenItems"));
            flyout.Items.Add(CreateCheckMenuItem(
                CreateShortcutHeader(PlatformUi.PreviewHeader, PlatformUi.PreviewKeys),
                "Preview.ToggleCommand", "Preview.IsOpen"));

            var askItem = CreateCheckMenuItem(
                CreateShortcutHeader(PlatformUi.AskHeader, PlatformUi.AskKeys),
                "ToggleAskPaneCommand", "ShowAskPane");
            // The Ask entry stays in the menu but is only shown while CanAskAi is true.
            askItem.Bind(Visual.IsVisibleProperty, new Binding("CanAskAi"));
            flyout.Items.Add(askItem);

            // The Tags column entry passes a plain string as its header, so it shows no shortcut
            // text beside its label.
            flyout.Items.Add(CreateCheckMenuItem(
                PlatformUi.TagsColumnMenuHeader,
                "ToggleTagsColumnCommand", "ShowTagsColumn"));
            flyout.Items.Add(CreateCheckMenuItem(
                CreateShortcutHeader(PlatformUi.ToolbarHeader, PlatformUi.ToolbarKeys),
                "ToggleToolbarCommand", "ShowToolbar"));
            flyout.Items.Add(new Separator());

            var reopenItem = CreateCheckMenuItem(
                PlatformUi.ReopenWindowsHeader,
                "Session.ToggleReopenWindowsCommand", "Session.ReopenWindows");
            // The command and check paths of this entry both go through Session. IsNotNull turns a
            // null Session into false, which hides the entry, and any other value into true, which
            // shows it.
            reopenItem.Bind(Visual.IsVisibleProperty, new Binding("Session") { Converter = ObjectConverters.IsNotNull });
            flyout.Items.Add(reopenItem);
            flyout.Items.Add(new Separator());

            // The submenu header uses a StrokeIcon drawn from the "Stroke.Sort" resource, while
            // the entries inside it use check icons.
            var sortByItem = new MenuItem { Header = PlatformUi.SortByHeader };
            var sortIcon = new StrokeIcon();
            sortIcon.SetValue(StrokeIcon.DataProperty, this.FindResource("Stroke.Sort"));
            sortByItem.Icon = sortIcon;

            sortByItem.Items.Add(CreateCheckMenuItem(
                CreateShortcutHeader(PlatformUi.SortNameHeader, PlatformUi.SortNameKeys),
                "FileList.SortByCommand", "FileList.IsSortedByName", SortColumn.Name));

            // Type is added twice with identical bindings so it can sit either before or after
            // Modified. The PlatformUi flags set which copy is visible, and each copy shows only
            // while its flag is true.
            var typeBeforeDateItem = CreateCheckMenuItem(
                CreateShortcutHeader(PlatformUi.SortTypeHeader, PlatformUi.SortTypeKeys),
                "FileList.SortByCommand", "FileList.IsSortedByType", SortColumn.Type);
            typeBeforeDateItem.IsVisible = PlatformUi.SortTypeBeforeDate;
            sortByItem.Items.Add(typeBeforeDateItem);

            sortByItem.Items.Add(CreateCheckMenuItem(
                CreateShortcutHeader(PlatformUi.SortModifiedHeader, PlatformUi.SortModifiedKeys),
                "FileList.SortByCommand", "FileList.IsSortedByModified", SortColumn.Modified));

            var typeAfterDateItem = CreateCheckMenuItem(
                CreateShortcutHeader(PlatformUi.SortTypeHeader, PlatformUi.SortTypeKeys),
                "FileList.SortByCommand", "FileList.IsSortedByType", SortColumn.Type);
            typeAfterDateItem.IsVisible = PlatformUi.SortTypeAfterDate;
            sortByItem.Items.Add(typeAfterDateItem);

            sortByItem.Items.Add(CreateCheckMenuItem(
                CreateShortcutHeader(PlatformUi.SortSizeHeader, PlatformUi.SortSizeKeys),
                "FileList.SortByCommand", "FileList.IsSortedBySize", SortColumn.Size));
            sortByItem.Items.Add(new Separator());
            // The parameter is the value passed to SortDirectionCommand, so Ascending sends
            // false and Descending sends true. Swapping them would invert the direction while the
            // check marks still follow IsSortedAscending and SortDescending.
            sortByItem.Items.Add(CreateCheckMenuItem(
                "Ascending", "FileList.SortDirectionCommand", "FileList.IsSortedAscending", false));
            sortByItem.Items.Add(CreateCheckMenuItem(
                "Descending", "FileList.SortDirectionCommand", "FileList.SortDescending", true));
            flyout.Items.Add(sortByItem);

            return flyout;
        }

        /// <summary>
        /// Every entry made here gets a check icon, so checkedPath must bind to a bool. Both the
        /// command binding and the check binding stay live, so the menu tracks the view model while
        /// it is open.
        /// </summary>
        private MenuItem CreateCheckMenuItem(object header, string commandPath, string checkedPath, object? commandParameter = null)
        {
            var item = new MenuItem { Header = header };
            item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
            // The test is for null, not for falsy values. The Ascending entry's boxed false passes
            // the test and is sent as its parameter, while entries that leave the argument out
            // keep the default null parameter.
            if (commandParameter != null)
                item.CommandParameter = commandParameter;
            item.Icon = CreateCheckIcon(checkedPath);
            return item;
        }

        private PathIcon CreateCheckIcon(string checkedPath)
        {
            var icon = new PathIcon();
            // The icon geometry is looked up from the window's resources when the icon is built.
            icon.SetValue(PathIcon.DataProperty, this.FindResource("Icon.Check"));
            icon.Bind(Visual.IsVisibleProperty, new Binding(checkedPath));
            return icon;
        }

        /// <summary>
        /// This method is static because it needs no window state, only the two strings.
        /// </summary>
        private static Grid CreateShortcutHeader(string text, string keys)
        {
            // The star column takes the remaining width and the Auto column fits the key text.
            // This pushes the shortcut to the right edge, so hints line up across entries.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });

            var shortcut = new TextBlock();
            Grid.SetColumn(shortcut, 1);
            // The "shortcut" class lets styles treat the key hint apart from the label.
            shortcut.Classes.Add("shortcut");
            shortcut.Text = keys;
            grid.Children.Add(shortcut);
            return grid;
        }
    }
}
