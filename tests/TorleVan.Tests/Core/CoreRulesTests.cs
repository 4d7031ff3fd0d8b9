using TorleVan.Core.Models;

namespace TorleVan.Tests.Core;

public class CoreRulesTests
{
    [Fact]
    public void TagFoldersRoundTripColourNamesAndRefuseOthers()
    {
        Assert.Equal("tags:Red", TagFolders.PathFor(TagColor.Red));
        Assert.True(TagFolders.TryGetColor("tags:Orange", out TagColor orange));
        Assert.Equal(TagColor.Orange, orange);
        Assert.False(TagFolders.IsTagFolder("Tags:Red"));
        Assert.False(TagFolders.IsTagFolder("tags:None"));
        Assert.False(TagFolders.IsTagFolder("tags:99"));
        Assert.Equal(6, (int)TagColor.Red);
    }

    [Fact]
    public void TagNamesMapToColoursButNumbersStayPlainNames()
    {
        Assert.Equal(TagColor.Gray, FileTag.FromName("Grey").Color);
        Assert.Equal(TagColor.Blue, FileTag.FromName("blue").Color);
        Assert.Equal(TagColor.None, FileTag.FromName("3").Color);
        Assert.Equal(TagColor.None, FileTag.FromName("Work").Color);
    }

    [Fact]
    public void NameSearchMatchesLooselyByWildcardAndByContentWords()
    {
        Assert.True(new NameSearch("resume").Matches("Résumé.docx"));
        Assert.True(new NameSearch("*.cs").Matches("Program.CS"));
        Assert.False(new NameSearch("*.cs").Matches("Program.csproj"));
        Assert.True(new NameSearch("  ").Matches("anything"));

        var words = new NameSearch("alpha \"beta\"", inContents: true);
        Assert.True(words.MatchesContents("Beta comes after ALPHA"));
        Assert.False(words.MatchesContents("only alpha here"));
        Assert.False(new NameSearch("*.txt", inContents: true).SearchesContents);
    }

    [Fact]
    public void NameConflictChoicesDefaultToKeepBothAndListReplaced()
    {
        var choices = NameConflictChoices.None;
        Assert.Equal(NameConflictChoice.KeepBoth, choices["/a/b.txt"]);
        choices["/a/b.txt/"] = NameConflictChoice.Replace;
        choices["/a/c.txt"] = NameConflictChoice.Skip;
        Assert.Equal(NameConflictChoice.Replace, choices["/a/b.txt"]);
        Assert.Equal(["/a/b.txt"], choices.Replaced);
        Assert.Equal(0, NameConflictChoices.None.Count);
    }

    [Fact]
    public void VolumesSortBeforeCloudFoldersAndTrash()
    {
        Assert.True(RootLocationKind.Applications < RootLocationKind.Drive);
        Assert.True(RootLocationKind.Volume < RootLocationKind.ICloudDrive);
        Assert.True(RootLocationKind.Volume < RootLocationKind.Trash);
    }
}
