using System.Diagnostics;
using TorleVan.Core.Models;
using TorleVan.Infrastructure.FileSystem;
using TorleVan.Infrastructure.Tags;

namespace TorleVan.Tests.Files;

/// <summary>The rules the file jobs rest on: merging by answer, what a failure reports, and what a walk leaves out.</summary>
public sealed class FileServiceRulesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torlevan-fs-").FullName;
    private readonly FileOperationService _operations = new();

    private string At(string relative, string? text = null)
    {
        string path = Path.Combine(_folder, relative);
        if (text is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        return path;
    }

    [Fact]
    public async Task AMergedMoveTakesEachItemByItsAnswerAndKeepsWhatWasSkipped()
    {
        At("from/x/new.txt", "new");
        At("from/x/same.txt", "mine");
        At("from/x/kept.txt", "skipped");
        At("to/x/same.txt", "theirs");
        At("to/x/kept.txt", "theirs");
        NameConflict folder = Assert.Single(_operations.FindNameConflicts([At("from/x")], At("to"), move: true));
        var choices = new NameConflictChoices { [folder.Target] = NameConflictChoice.Merge };
        choices[At("to/x/same.txt")] = NameConflictChoice.Replace;
        choices[At("to/x/kept.txt")] = NameConflictChoice.Skip;
        Assert.Equal(2, _operations.FindNameConflictsInside(folder).Count);

        var done = await _operations.TransferAsync([At("from/x")], At("to"), true, choices);

        Assert.Equivalent(new[] { (At("from/x/new.txt"), At("to/x/new.txt")), (At("from/x/same.txt"), At("to/x/same.txt")) }, done);
        Assert.Equal("mine", File.ReadAllText(At("to/x/same.txt")));
        Assert.Equal("skipped", File.ReadAllText(At("from/x/kept.txt")));
    }

    [Fact]
    public async Task AFailureReportsWhatWasAlreadyDone()
    {
        string first = At("a.txt", "a");
        Directory.CreateDirectory(At("to"));

        var failure = await Assert.ThrowsAsync<FileOperationFailedException>(
            () => _operations.TransferAsync([first, At("missing.txt")], At("to"), false, NameConflictChoices.None));

        Assert.Equal([(first, At("to/a.txt"))], failure.Completed);
    }

    [Fact]
    public async Task ACopyOfAReadOnlyTaggedFileOrFolderKeepsItsTagsAndMode()
    {
        if (Environment.UserName == "root")
        {
            // Root writes to any item whatever its mode, so the copy is tried as nobody.
            using var child = Process.Start(new ProcessStartInfo("setpriv", ["--reuid=65534", "--regid=65534", "--clear-groups",
                Path.ChangeExtension(GetType().Assembly.Location, null), "-method", $"{GetType().FullName}.{nameof(ACopyOfAReadOnlyTaggedFileOrFolderKeepsItsTagsAndMode)}"])
                { RedirectStandardOutput = true })!;
            Assert.Contains("Total: 1, Errors: 0, Failed: 0", await child.StandardOutput.ReadToEndAsync());
            return;
        }
        var tags = new LinuxTagService();
        var items = new[] { (Path: At("from/file.txt", "x"), Mode: (UnixFileMode)0b100_100_100), (Path: At("from/folder"), Mode: (UnixFileMode)0b101_101_101) };
        Directory.CreateDirectory(At("from/folder"));
        foreach (var (path, mode) in items)
        {
            tags.SetTags(path, [tags.ColorTag(TagColor.Red)]);
            File.SetUnixFileMode(path, mode);
        }

        var copies = await new FileOperationService(tags).CopyAsync([.. items.Select(item => item.Path)], Directory.CreateDirectory(At("to")).FullName);

        Assert.All(copies, copy => Assert.Equal([tags.ColorTag(TagColor.Red)], tags.GetTags(copy)));
        Assert.Equal(items.Select(item => item.Mode), copies.Select(File.GetUnixFileMode));
    }

    [Fact]
    public async Task AnArchiveThatIsNoZipFailsAsAnIOErrorAndLeavesNoFolder()
    {
        await Assert.ThrowsAsync<IOException>(() => _operations.ExtractAsync(At("broken.zip", "not a zip")));

        Assert.False(Directory.Exists(At("broken")));
    }

    [Fact]
    public async Task ListingAndSearchLeaveHiddenItemsOutAndNeverFollowALink()
    {
        At("top/.secret/deep.txt", "x");
        At("top/sub/deep.txt", "x");
        Directory.CreateSymbolicLink(At("top/loop"), At("top"));
        var files = new FileSystemService();

        var found = new List<string>();
        await foreach (var batch in files.SearchSubfoldersAsync(At("top"), new NameSearch("deep")))
            found.AddRange(batch.Select(entry => entry.FullPath));

        Assert.Equal([At("top/sub/deep.txt")], found);
        Assert.DoesNotContain(await files.GetEntriesAsync(At("top")), entry => entry.Name == ".secret");
        Assert.Contains(await files.GetEntriesAsync(At("top"), includeHidden: true), entry => entry.Name == ".secret" && entry.IsHidden);
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
