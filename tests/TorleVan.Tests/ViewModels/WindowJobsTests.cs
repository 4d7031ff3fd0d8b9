/*
 * Drives the main view model through a temporary Window. It covers navigation breadcrumbs, rename
 * and move with undo and redo checked on disk, refusals in the trash, a partly failed undo, and a
 * stop at a name conflict. Each test makes files with Window.File and acts through MainViewModel's
 * methods and commands. It then checks both the disk and the view model's undo, redo, status and
 * busy state. Disposing the window closes it and deletes the temporary tree.
 */
using TorleVan.Core.Models;
using TorleVan.ViewModels;

namespace TorleVan.Tests.ViewModels;

public class WindowJobsTests
{
    [Fact]
    public void NavigatingLaysTheCrumbsFromTheRootOrFromTheNamedPlaceAround()
    {
        using var window = new Window();

        // File creates docs/a.txt along with its folder, so this navigates into docs.
        window.Main.NavigateTo(Path.GetDirectoryName(window.File("docs/a.txt"))!);
        var crumbs = window.Main.Breadcrumbs;
        Assert.Equal(("File System", "/"), (crumbs[0].Name, crumbs[0].FullPath));
        Assert.Equal(["home", "work", "docs"], crumbs.TakeLast(3).Select(crumb => crumb.Name));
        // Each crumb's path is its previous crumb's path joined with its own name, so the chain
        // has no gaps.
        Assert.All(crumbs.Skip(1).Zip(crumbs), pair => Assert.Equal(Path.Combine(pair.Second.FullPath, pair.First.Name), pair.First.FullPath));
        // Exactly one crumb is marked last, and it is the final crumb.
        Assert.Equal([true], crumbs.Where(crumb => crumb.IsLast).Select(crumb => crumb == crumbs[^1]));
        Assert.Equal("docs", window.Main.CurrentFolderName);

        // Inside the trash's files folder, the crumbs start at Trash rather than at the root.
        window.Main.NavigateTo(Directory.CreateDirectory(Path.Combine(window.Trash, "old")).FullName);
        Assert.Equal([("Trash", window.Trash), ("old", Path.Combine(window.Trash, "old"))],
            window.Main.Breadcrumbs.Select(crumb => (crumb.Name, crumb.FullPath)));
    }

    [Fact]
    public async Task ARenameIsUndoneAndRedoneOnDisk()
    {
        using var window = new Window();
        string a = window.File("a.txt"), b = Path.Combine(window.Folder, "b.txt");
        // The padded edit name still ends up as b.txt on disk, so the spaces are trimmed.
        var item = new FileItemViewModel(new FileSystemEntry("a.txt", a, false, 5, DateTime.Now), FileIcon.Document)
        {
            IsRenaming = true,
            EditName = " b.txt ",
        };

        await window.Main.CommitRenameAsync(item);
        Assert.True(File.Exists(b));
        Assert.Equal("Undo Rename", window.Main.UndoText);

        await window.Main.UndoCommand.ExecuteAsync(null);
        Assert.True(File.Exists(a));
        Assert.False(File.Exists(b));
        Assert.Equal("Redo Rename", window.Main.RedoText);

        await window.Main.RedoCommand.ExecuteAsync(null);
        Assert.True(File.Exists(b));
        // After the redo, nothing is left to redo.
        Assert.False(window.Main.CanRedo);
    }

    [Fact]
    public async Task AMoveDroppedOnAFolderIsUndoneAndRedone()
    {
        using var window = new Window();
        // into is the folder made for into/keep, and keep is the only file there once the move is
        // undone.
        string a = window.File("a.txt"), b = window.File("b.txt"), into = window.File("into/keep") is var keep ? Path.GetDirectoryName(keep)! : "";

        await window.Main.DropAsync([a, b], into, DropAction.Move);
        Assert.False(File.Exists(a));
        Assert.True(File.Exists(Path.Combine(into, "b.txt")));
        Assert.Equal("Undo Move", window.Main.UndoText);

        await window.Main.UndoCommand.ExecuteAsync(null);
        Assert.True(File.Exists(a) && File.Exists(b));
        Assert.Equal([keep], Directory.GetFiles(into));

        await window.Main.RedoCommand.ExecuteAsync(null);
        // Redo puts a.txt and b.txt back beside keep, making three files.
        Assert.Equal(3, Directory.GetFiles(into).Length);
        Assert.Equal("Undo Move", window.Main.UndoText);
    }

    [Fact]
    public async Task TheTrashTakesNoDropAndNothingIsMadeInIt()
    {
        using var window = new Window();
        string a = window.File("a.txt"), zip = Path.Combine(Directory.CreateDirectory(window.Trash).FullName, "old.zip");
        System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create).Dispose();

        // The trash offers no drop action, and a move forced onto it leaves a.txt where it was.
        Assert.Equal(DropAction.None, window.Main.GetDropAction([a], window.Trash, false, false));
        await window.Main.DropAsync([a], window.Trash, DropAction.Move);
        Assert.True(File.Exists(a));

        window.Main.NavigateTo(window.Trash);
        await window.Main.FileList.LoadAsync(window.Trash);
        window.Main.FileList.SelectedItems = window.Main.FileList.Items.ToList();
        // Compress is unavailable in the trash, and extract leaves only the zip there.
        Assert.False(window.Main.CompressCommand.CanExecute(null));
        await window.Main.ExtractCommand.ExecuteAsync(null);
        Assert.Equal([zip], Directory.GetFileSystemEntries(window.Trash));
    }

    [Fact]
    public async Task AMoveUndonePartlyKeepsWhatCouldNotGoBackAndRedoesWhatDid()
    {
        using var window = new Window();
        string a = window.File("a.txt"), b = window.File("b.txt"), into = Directory.CreateDirectory(Path.Combine(window.Folder, "into")).FullName;
        await window.Main.DropAsync([a, b], into, DropAction.Move);
        window.File("a.txt");   // something new now stands where a.txt came from

        await window.Main.UndoCommand.ExecuteAsync(null);

        // b.txt went back, a.txt could not: the error says why, a.txt's move can still be undone
        // and b.txt's redone.
        Assert.True(File.Exists(b));
        Assert.True(File.Exists(Path.Combine(into, "a.txt")));
        // The status shows an error naming a.txt.
        Assert.True(window.Main.IsStatusError);
        Assert.Contains("a.txt", window.Main.StatusMessage);
        Assert.True(window.Main.CanUndo && window.Main.CanRedo);
    }

    [Fact]
    public async Task StoppingAtANameConflictLeavesEverythingWhereItWas()
    {
        using var window = new Window();
        string a = window.File("a.txt"), there = window.File("into/a.txt");

        // The name conflict ends in a stop, so nothing moves, no undo is recorded and the window
        // is not left busy.
        await window.Main.DropAsync([a], Path.GetDirectoryName(there)!, DropAction.Move);

        Assert.True(File.Exists(a));
        Assert.Equal("into/a.txt", File.ReadAllText(there));
        Assert.False(window.Main.CanUndo);
        Assert.False(window.Main.IsBusy);
    }
}
