using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using System.Reflection;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TorleVan.Core.Models;
using TorleVan.Desktop;
using TorleVan.Desktop.Controls;
using TorleVan.Desktop.Services;
using TorleVan.Desktop.Views;
using TorleVan.Infrastructure;
using TorleVan.Infrastructure.FileSystem;
using TorleVan.Infrastructure.Platform;
using TorleVan.Infrastructure.Previews;
using TorleVan.ViewModels;

namespace TorleVan.Tests.Windows;

/// <summary>The main window on the real view models, over a temporary folder of its own.</summary>
public sealed class MainWindowTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("mainwindow").FullName;
    private readonly string _folder;

    public MainWindowTests()
    {
        _folder = Directory.CreateDirectory(Path.Combine(_root, "listed")).FullName;
        Directory.CreateDirectory(Path.Combine(_folder, "sub"));
        File.WriteAllText(Path.Combine(_folder, "alpha.txt"), "a");
        File.WriteAllText(Path.Combine(_folder, "beta.txt"), "bb");
    }

    public void Dispose() => Directory.Delete(_root, true);

    private (MainWindow Window, WindowViewModel Tabs) Open(int listed = 3)
    {
        var settings = new JsonSettingsService(Path.Combine(_root, "settings.json"));
        var platform = new PlatformService(new TrashRecord(Path.Combine(_root, "trash.json")));
        var fileSystem = new FileSystemService();
        var places = new SpecialFolders(platform, settings: settings);
        var dialogs = new DialogService(() => null, _ => { }, _ => { }, null!, null!, null!, null!, null!, null!);
        MainViewModel CreateTab() => new(fileSystem, platform, new ThemeService(), settings, places,
            new FileOperationService(), new FileClipboard(new ClipboardService(() => null)), dialogs, new FileListViewModel(fileSystem, places),
            new PreviewPaneViewModel(new PreviewService(), new TextFileService()),
            new PreviewPaneViewModel(new PreviewService(), new TextFileService()));
        var tabs = new WindowViewModel(CreateTab, _folder);
        var window = new MainWindow { Tabs = tabs };
        window.Show();
        Until(() => tabs.SelectedTab!.FileList.Items.Count == listed);
        return (window, tabs);
    }

    // f001.txt … f200.txt, in the folder or the given subfolder of it.
    private void AddFiles(string prefix, string? under = null)
    {
        foreach (var number in Enumerable.Range(1, 200))
            File.WriteAllText(Path.Combine(_folder, under ?? "", $"{prefix}{number:000}.txt"), "");
    }

    // Whether a view has laid out the named item inside its visible part.
    private static bool IsShown(Control view, string name) =>
        view.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(text => text.Text == name && text.IsEffectivelyVisible)
            is { } label && label.TranslatePoint(default, view) is { } at && at.Y >= 0 && at.Y < view.Bounds.Height;

    private static void Until(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(done());
    }

    private static string[] Names(Control view) =>
        view.GetVisualDescendants().OfType<TextBlock>()
            .Where(text => text.IsEffectivelyVisible && text.Text is "alpha.txt" or "beta.txt" or "sub")
            .Select(text => text.Text!).Order().ToArray();

    [AvaloniaFact]
    public void ListsTheFolderInBothViews()
    {
        var (window, tabs) = Open();

        Assert.Equal(["alpha.txt", "beta.txt", "sub"], Names(window.FilesGrid));
        tabs.SelectedTab!.ShowIconsCommand.Execute(null);
        Until(() => window.FilesIcons.IsVisible);
        Assert.Equal(["alpha.txt", "beta.txt", "sub"], Names(window.FilesIcons));
        Assert.False(window.FilesGrid.IsVisible);
    }

    [AvaloniaFact]
    public void RenameKeyStartsRenamingTheSelectedItem()
    {
        var (window, tabs) = Open();
        var list = tabs.SelectedTab!.FileList;
        var alpha = list.Items.Single(item => item.Name == "alpha.txt");

        list.SelectedItems = [alpha];
        Until(() => window.FilesGrid.SelectedItem == alpha);
        window.FilesGrid.Focus();
        window.KeyPress(Key.F2, RawInputModifiers.None, PhysicalKey.F2, null);

        Until(() => alpha.IsRenaming);
    }

    [AvaloniaFact]
    public void AClickInsideTheRenameBoxLeavesTheRenameGoingOn()
    {
        var (window, tabs) = Open();
        var list = tabs.SelectedTab!.FileList;
        var alpha = list.Items.Single(item => item.Name == "alpha.txt");
        list.SelectedItems = [alpha];
        tabs.SelectedTab.BeginRenameCommand.Execute(null);
        Until(() => window.FilesGrid.GetVisualDescendants().OfType<RenameBox>().Any(box => box.IsFocused));
        var inside = window.FilesGrid.GetVisualDescendants().OfType<Avalonia.Controls.Presenters.TextPresenter>().First(text => text.IsEffectivelyVisible);
        var on = inside.TranslatePoint(new Point(inside.Bounds.Width / 2, inside.Bounds.Height / 2), window)!.Value;

        window.MouseDown(on, MouseButton.Left);
        window.MouseUp(on, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        Assert.True(alpha.IsRenaming);
    }

    [AvaloniaFact]
    public void TheDetailsViewScrollsToASelectionMadeByTypingOrByOpeningAFolder()
    {
        AddFiles("f");
        var (window, tabs) = Open(203);
        var list = tabs.SelectedTab!.FileList;
        list.SelectedItems = [list.Items.Single(item => item.Name == "f001.txt")];
        window.FilesGrid.Focus();

        window.KeyTextInput("f170");

        Until(() => IsShown(window.FilesGrid, "f170.txt"));

        // A folder opened with an item to select, as Show in enclosing folder does.
        AddFiles("d", "sub");
        tabs.SelectedTab.NavigateTo(Path.Combine(_folder, "sub"), [Path.Combine(_folder, "sub", "d150.txt")]);
        Until(() => IsShown(window.FilesGrid, "d150.txt"));
    }

    [AvaloniaFact]
    public void TheIconsViewKeysMoveOnFromTheTileChosenByTypingAndByPages()
    {
        AddFiles("f");
        var (window, tabs) = Open(203);
        var list = tabs.SelectedTab!.FileList;
        tabs.SelectedTab.ShowIconsCommand.Execute(null);
        list.SelectedItems = [list.Items.Single(item => item.Name == "f001.txt")];
        Until(() => window.FilesIcons.IsVisible && window.FocusManager!.GetFocusedElement() is ListBoxItem);

        window.KeyTextInput("f020");
        Dispatcher.UIThread.RunJobs();
        window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);

        var below = list.Items.IndexOf(list.Items.Single(item => item.Name == "f020.txt")) + ((VirtualizingTilePanel)window.FilesIcons.ItemsPanelRoot!).Columns;
        Until(() => list.SelectedItem == list.Items[below]);

        window.KeyPress(Key.PageDown, RawInputModifiers.None, PhysicalKey.PageDown, null);
        Until(() => list.Items.IndexOf(list.SelectedItem!) > below && IsShown(window.FilesIcons, list.SelectedItem!.Name));
    }

    [AvaloniaFact]
    public void TabKeysOpenAndCloseATab()
    {
        var (window, tabs) = Open();
        var first = tabs.SelectedTab;

        window.KeyPress(Key.T, RawInputModifiers.Control, PhysicalKey.T, "t");
        Until(() => tabs.Tabs.Count == 2 && window.DataContext == tabs.SelectedTab && tabs.SelectedTab != first);
        Assert.Equal(2, window.TabStrip.GetVisualDescendants().OfType<Border>().Count(border => border.Classes.Contains("tab")));

        window.KeyPress(Key.W, RawInputModifiers.Control, PhysicalKey.W, "w");
        Until(() => tabs.Tabs.Count == 1 && window.DataContext == first);
    }

    [AvaloniaFact]
    public void EachTabKeepsItsSidebarHighlightAcrossSwitches()
    {
        var (window, tabs) = Open();
        var first = tabs.SelectedTab!;
        var one = first.Roots.First(node => Directory.Exists(node.FullPath));
        first.SelectedFolder = one;
        Until(() => first.CurrentPath == one.FullPath);
        window.KeyPress(Key.T, RawInputModifiers.Control, PhysicalKey.T, "t");
        Until(() => tabs.Tabs.Count == 2 && window.DataContext == tabs.SelectedTab && tabs.SelectedTab != first);
        var second = tabs.SelectedTab!;
        var other = second.Roots.Last(node => Directory.Exists(node.FullPath) && node.FullPath != one.FullPath);
        second.SelectedFolder = other;
        Until(() => second.CurrentPath == other.FullPath);

        foreach (var (tab, node) in new[] { (first, one), (second, other), (first, one) })
        {
            tabs.SelectedTab = tab;
            Until(() => window.DataContext == tab && window.FolderTree.SelectedItem == node && tab.SelectedFolder == node);
        }
    }

    [AvaloniaFact]
    public void AShortDragOfATabOnTheScrolledStripKeepsItInTheStrip()
    {
        var (window, tabs) = Open();
        while (tabs.Tabs.Count < 7)
            tabs.NewTabCommand.Execute(null);
        var scroller = window.TabStrip.FindAncestorOfType<ScrollViewer>()!;
        Until(() => scroller.Extent.Width > scroller.Viewport.Width);
        scroller.Offset = new Vector(scroller.Extent.Width, 0);
        Until(() => scroller.Offset.X > 0);
        var last = window.TabStrip.ContainerFromIndex(6)!;
        // Near the top: the strip's scroll bar lies over the tabs' lower part.
        var press = last.TranslatePoint(new Point(last.Bounds.Width / 2, 4), window)!.Value;

        window.MouseDown(press, MouseButton.Left);
        window.MouseMove(press - new Point(10, 0), RawInputModifiers.LeftMouseButton);
        window.MouseMove(press - new Point(30, 0), RawInputModifiers.LeftMouseButton);
        Assert.Equal(1, window.TabStrip.ContainerFromItem(tabs.SelectedTab!)!.Opacity);
        window.MouseMove(press + new Point(0, 100), RawInputModifiers.LeftMouseButton);
        Assert.Equal(0.5, window.TabStrip.ContainerFromItem(tabs.SelectedTab!)!.Opacity);
        window.MouseMove(press - new Point(30, 0), RawInputModifiers.LeftMouseButton);
        window.MouseUp(press - new Point(30, 0), MouseButton.Left);

        Assert.Equal(7, tabs.Tabs.Count);
    }

    [AvaloniaFact]
    public void HeaderClickSortsTheListAndShowsItInTheGrid()
    {
        var (window, tabs) = Open();
        var list = tabs.SelectedTab!.FileList;
        var header = window.FilesGrid.GetVisualDescendants().OfType<DataGridColumnHeader>()
            .Single(header => Equals(header.Content, PlatformUi.SortSizeHeader));
        var middle = header.TranslatePoint(new Point(header.Bounds.Width / 2, header.Bounds.Height / 2), window)!.Value;

        window.MouseDown(middle, MouseButton.Left);
        window.MouseUp(middle, MouseButton.Left);

        Until(() => list.SortColumn == SortColumn.Size);
        Until(() => header.Classes.Contains(list.SortDescending ? ":sortdescending" : ":sortascending"));
        Assert.Equal(list.Items.Select(item => item.Name),
            window.FilesGrid.CollectionView!.Cast<FileItemViewModel>().Select(item => item.Name));
    }

    [AvaloniaFact]
    public void AFileDroppedOnAFolderRowMovesIntoIt()
    {
        var (window, _) = Open();
        var sub = window.FilesGrid.GetVisualDescendants().OfType<TextBlock>().First(text => text.Text == "sub");
        var over = sub.TranslatePoint(new Point(sub.Bounds.Width / 2, sub.Bounds.Height / 2), window)!.Value;
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(DroppedFile.At(Path.Combine(_folder, "alpha.txt"))));

        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            window.DragDrop(over, step, data, DragDropEffects.Copy | DragDropEffects.Move, RawInputModifiers.None);

        Until(() => File.Exists(Path.Combine(_folder, "sub", "alpha.txt")));
    }

    [AvaloniaFact]
    public void APressAndReleaseOnOneOfSeveralSelectedItemsLeavesItAloneSelectedInBothViews()
    {
        var (window, tabs) = Open();
        var list = tabs.SelectedTab!.FileList;
        var alpha = list.Items.Single(item => item.Name == "alpha.txt");
        list.SelectedItems = [alpha, list.Items.Single(item => item.Name == "beta.txt")];
        Until(() => window.FilesGrid.SelectedItems.Count == 2 && window.FilesGrid.SelectedItem == alpha);
        var name = window.FilesGrid.GetVisualDescendants().OfType<TextBlock>().First(text => text.Text == "alpha.txt");
        var on = name.TranslatePoint(new Point(name.DesiredSize.Width / 2, name.Bounds.Height / 2), window)!.Value;

        window.MouseDown(on, MouseButton.Left);
        window.MouseUp(on, MouseButton.Left);

        Until(() => list.SelectedItems.SequenceEqual([alpha]));
        Assert.Equal([alpha], window.FilesGrid.SelectedItems.Cast<object>());
        Assert.Equal([alpha], window.FilesIcons.SelectedItems!.Cast<object>());
    }

    [AvaloniaFact]
    public void ASearchShowsTheFolderOfMatchesInSubfolders()
    {
        File.WriteAllText(Path.Combine(_folder, "sub", "alpha-deep.txt"), "c");
        var (window, tabs) = Open();
        var folderColumn = window.FilesGrid.Columns.First(column => column.SortMemberPath == "Folder");

        tabs.SelectedTab!.FileList.SearchText = "alpha";
        Until(() => tabs.SelectedTab.FileList.Items.Any(item => item.Folder == "sub"));
        Assert.True(folderColumn.IsVisible);

        tabs.SelectedTab.FileList.SearchText = "";
        Until(() => !folderColumn.IsVisible);
    }

    [AvaloniaFact]
    public void AnEditInThePreviewStaysOnWhenItsFileChangesOnDisk()
    {
        var (window, tabs) = Open();
        var tab = tabs.SelectedTab!;
        tab.Preview.IsOpen = true;
        tab.FileList.SelectedItems = [tab.FileList.Items.Single(item => item.Name == "alpha.txt")];
        Until(() => tab.Preview.EditCommand.CanExecute(null));
        tab.Preview.EditCommand.Execute(null);
        Until(() => tab.Preview.IsEditing);

        File.AppendAllText(Path.Combine(_folder, "alpha.txt"), "more");
        var merge = tab.FileList.MergeChangesAsync();
        Until(() => merge.IsCompleted);

        Assert.True(tab.Preview.IsEditing);
        Assert.Equal(["alpha.txt"], tab.FileList.SelectedItems.Select(item => item.Name));
    }

    [AvaloniaFact]
    public void AClickOnARowsIconSelectsIt()
    {
        var (window, tabs) = Open();
        var icon = window.FilesGrid.GetVisualDescendants().OfType<TextBlock>().First(text => text.Text == "beta.txt")
            .FindAncestorOfType<DockPanel>()!.Children.OfType<Panel>().First();
        var on = icon.TranslatePoint(new Point(icon.Bounds.Width / 2, icon.Bounds.Height / 2), window)!.Value;

        window.MouseDown(on, MouseButton.Left);
        window.MouseUp(on, MouseButton.Left);

        Until(() => tabs.SelectedTab!.FileList.SelectedItems.Select(item => item.Name).SequenceEqual(["beta.txt"]));
    }

    /// <summary>A file dragged in from outside: only its path is read.</summary>
    public class DroppedFile : DispatchProxy
    {
        private string _path = "";

        public static IStorageFile At(string path)
        {
            var file = Create<IStorageFile, DroppedFile>();
            ((DroppedFile)(object)file)._path = path;
            return file;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "get_Path" ? new Uri(_path) : method.Name == "get_Name" ? Path.GetFileName(_path) : null;
    }
}
