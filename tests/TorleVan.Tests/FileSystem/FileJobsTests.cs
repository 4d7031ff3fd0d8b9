using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Tests.ViewModels;
using TorleVan.ViewModels;

namespace TorleVan.Tests.Files;

/// <summary>The file jobs as a window runs them, on real files.</summary>
public sealed class FileJobsTests
{
    [Fact]
    public async Task PasteOntoATakenNameKeepsBoth()
    {
        using var window = new FileWindow { Answer = NameConflictAnswer.KeepBoth };
        window.Clipboard.Add(window.File("a/note.txt", "new"));
        window.File("b/note.txt", "old");
        await window.OpenAsync("b");

        await window.Main.PasteCommand.ExecuteAsync(null);

        Assert.Equal("old", File.ReadAllText(window.Path("b/note.txt")));
        Assert.Equal("new", File.ReadAllText(window.Path("b/note 2.txt")));
        Assert.True(File.Exists(window.Path("a/note.txt")));
    }

    [Fact]
    public async Task AReplaceOfWhatCantGoToTheTrashIsAskedFirstAndRefusedLeavesBoth()
    {
        using var window = new FileWindow { Answer = NameConflictAnswer.Replace, Confirms = false };
        window.Clipboard.Add(window.File("a/note.txt", "new"));
        window.File("b/note.txt", "old");
        await window.OpenAsync("b");

        await window.Main.PasteCommand.ExecuteAsync(null);

        Assert.Equal(MenuWording.ReplaceForGood(["note.txt"], window.Main.TrashName), Assert.Single(window.Asked));
        Assert.Equal("old", File.ReadAllText(window.Path("b/note.txt")));
        Assert.Equal("new", File.ReadAllText(window.Path("a/note.txt")));
    }

    [Fact]
    public async Task AStoppedCopyNamesTheUnfinishedItemItCouldNotRemove()
    {
        using var window = new FileWindow(Fake<IFileOperationService>.Of(("TransferAsync", _ => Task.FromException<IReadOnlyList<(string, string)>>(
            new FileOperationCanceledException([], new CancellationToken(true)) { LeftBehind = "/to/half.bin" }))));
        window.Clipboard.Add(window.File("a/half.bin"));
        await window.OpenAsync("b");

        await window.Main.PasteCommand.ExecuteAsync(null);

        Assert.Equal(MenuWording.UnfinishedCopyLeft(false, "half.bin"), window.Main.StatusMessage);
    }

    [Fact]
    public async Task DropOntoAFolderOnTheSameDiskMoves()
    {
        using var window = new FileWindow();
        string file = window.File("a/x.txt");
        await window.OpenAsync("a");
        Directory.CreateDirectory(window.Path("a/b"));

        DropAction action = window.Main.GetDropAction([file], window.Path("a/b"), false, false);
        await window.Main.DropAsync([file], window.Path("a/b"), action);

        Assert.Equal(DropAction.Move, action);
        Assert.False(File.Exists(file));
        Assert.True(File.Exists(window.Path("a/b/x.txt")));
    }

    [Fact]
    public async Task UndoPutsAMovedItemBack()
    {
        using var window = new FileWindow { Cut = true };
        window.Clipboard.Add(window.File("a/x.txt"));
        await window.OpenAsync("b");
        await window.Main.PasteCommand.ExecuteAsync(null);
        Assert.True(File.Exists(window.Path("b/x.txt")));

        await window.Main.UndoCommand.ExecuteAsync(null);

        Assert.True(File.Exists(window.Path("a/x.txt")));
        Assert.False(File.Exists(window.Path("b/x.txt")));
    }

    [Fact]
    public async Task UndoOfAMergedMoveLeavesTheDestinationsOwnItems()
    {
        using var window = new FileWindow { Cut = true, Answer = NameConflictAnswer.Merge };
        window.File("a/x/moved.txt");
        window.File("b/x/own.txt");
        window.Clipboard.Add(window.Path("a/x"));
        await window.OpenAsync("b");
        await window.Main.PasteCommand.ExecuteAsync(null);
        Assert.True(File.Exists(window.Path("b/x/moved.txt")));

        await window.Main.UndoCommand.ExecuteAsync(null);

        Assert.True(File.Exists(window.Path("a/x/moved.txt")));
        Assert.True(File.Exists(window.Path("b/x/own.txt")));
        Assert.False(File.Exists(window.Path("a/x/own.txt")));
    }

    [Fact]
    public async Task RenameRefusesANameAlreadyTaken()
    {
        using var window = new FileWindow();
        window.File("a.txt", "a");
        window.File("b.txt", "b");
        await window.OpenAsync("");
        var item = window.Item("a.txt");
        window.Main.BeginRenameCommand.Execute(item);
        item.EditName = "b.txt";

        await window.Main.CommitRenameAsync(item);

        Assert.True(window.Main.IsStatusError);
        Assert.Equal("a", File.ReadAllText(window.Path("a.txt")));
        Assert.Equal("b", File.ReadAllText(window.Path("b.txt")));
    }

    [Fact]
    public async Task NewFoldersTakeTheNextFreeName()
    {
        using var window = new FileWindow();
        await window.OpenAsync("");

        await window.Main.NewFolderCommand.ExecuteAsync(null);
        await window.Main.NewFolderCommand.ExecuteAsync(null);

        string name = OperatingSystem.IsWindows() ? "New folder (2)" : "untitled folder 2";
        Assert.True(Directory.Exists(window.Path(name)));
        Assert.True(window.Item(name).IsRenaming);
    }

    [Fact]
    public async Task CompressedItemsExtractIntoAFolderBesideTheArchive()
    {
        using var window = new FileWindow();
        window.File("docs/a.txt", "a");
        window.File("docs/sub/b.txt", "b");
        await window.OpenAsync("docs", "docs/a.txt", "docs/sub");

        await window.Main.CompressCommand.ExecuteAsync(null);
        await window.Main.ExtractCommand.ExecuteAsync(window.Main.FileList.Items.Single(item => item.IsZip));

        string folder = window.Path(OperatingSystem.IsWindows() ? "docs/a" : "docs/Archive");
        Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "sub/b.txt")));
    }

    [Fact]
    public async Task DeleteRemovesForGoodWhatCantGoToTheTrash()
    {
        using var window = new FileWindow();
        window.File("old/inner.txt");
        await window.OpenAsync("", "old");

        await window.Main.DeleteCommand.ExecuteAsync(null);

        Assert.False(Directory.Exists(window.Path("old")));
    }

    [Theory]
    [InlineData("deep", false)]
    [InlineData("brown fox", true)]
    public async Task SearchFindsItemsInSubfoldersByNameAndByContent(string text, bool inContents)
    {
        using var window = new FileWindow();
        window.File("top/sub/deep.md", "the quick brown fox");
        window.File("top/sub/other.md", "a lazy dog");
        await window.OpenAsync("top");

        var list = window.Main.FileList;
        // The match's tags are read only once the search has ended, as on a busy window.
        window.Tags = _ => SpinWait.SpinUntil(() => !list.IsSearching, 5000) ? [FileTag.For(TagColor.Red)] : [];
        list.SearchInContents = inContents;
        list.SearchText = text;
        for (int wait = 0; wait < 100 && (list.IsSearching || list.Items.Count == 0); wait++)
            await Task.Delay(50);
        await list.TagsLoading;

        Assert.Equal(["deep.md"], list.Items.Select(item => item.Name));
        Assert.Equal([FileTag.For(TagColor.Red)], list.Items[0].Tags);
    }

    [Fact]
    public async Task SearchListsAMatchOfTheFolderItselfOnce()
    {
        using var window = new FileWindow();
        window.File("top/alpha.txt");
        window.File("top/sub/alpha.md");
        await window.OpenAsync("top");
        var list = window.Main.FileList;

        list.SearchText = "alpha";
        for (int wait = 0; wait < 100 && (list.IsSearching || list.Items.Count < 2); wait++)
            await Task.Delay(50);
        Assert.Equal(["alpha.md", "alpha.txt"], list.Items.Select(item => item.Name).Order());
        // Sorting again lists the name matches and the search's results afresh.
        list.SortByCommand.Execute(SortColumn.Name);
        Assert.Equal(["alpha.md", "alpha.txt"], list.Items.Select(item => item.Name).Order());
    }
}
