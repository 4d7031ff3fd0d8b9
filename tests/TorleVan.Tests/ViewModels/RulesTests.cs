/*
 * Checks two view-model rules. One is the bulk rename preview, where ModeIndex 0 replaces found
 * text, 1 adds text and 2 numbers a format name, and where any Problem text turns renaming off.
 * The other is UpdateState deciding whether a release is required or overdue, measured against a
 * fixed clock. The rename test changes one setting at a time and reads the preview or problem
 * after each change. The update test builds releases with an optional minimum version and
 * deadline.
 */
using TorleVan.Core.Models;
using TorleVan.ViewModels;

namespace TorleVan.Tests.ViewModels;

public class RulesTests
{
    [Fact]
    public void RenameItemsPreviewShowsTheNewNamesAndRefusesWhatCannotBe()
    {
        HashSet<string> taken = ["/f/c.txt"];
        // Names in use are checked through taken.Contains, so /f/c.txt counts as taken.
        var rename = new RenameItemsViewModel([new("/f/a.txt", "a.txt", 1), new("/f/b.txt", "b.txt", 1)], taken.Contains);
        // Before any setting is entered, renaming is not allowed.
        Assert.False(rename.CanRename);

        rename.ModeIndex = 1;
        // Added text goes before the extension: a.txt becomes a-old.txt.
        rename.AddedText = "-old";
        Assert.Equal(["a-old.txt", "b-old.txt"], rename.Preview.Select(line => line.NewName));
        Assert.True(rename.CanRename);

        rename.ModeIndex = 0;
        // Replacing a with b turns a.txt into b.txt, which collides with the untouched b.txt.
        rename.Find = "a";
        rename.ReplaceWith = "b";
        Assert.StartsWith("More than one item would be named “b.txt”", rename.Problem);
        rename.ReplaceWith = "c";
        Assert.Equal("“c.txt” is already taken. Choose a different name.", rename.Problem);
        rename.ReplaceWith = "x/";
        Assert.Equal("A name can't contain “/”.", rename.Problem);
        Assert.False(rename.CanRename);

        rename.ModeIndex = 2;
        rename.FormatName = "Trip";
        Assert.Equal(["Trip 1.txt", "Trip 2.txt"], rename.Preview.Select(line => line.NewName));
        // A negative start number is refused, and the rename command's CanExecute follows Problem.
        rename.StartAt = "-3";
        Assert.StartsWith("Enter a whole number", rename.Problem);
        Assert.False(rename.RenameCommand.CanExecute(null));
    }

    /// <summary>
    /// The clock is fixed and in UTC, so deadlines are compared against a known today.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    private static UpdateInfo Release(string version, string? minimum = null, DateOnly? by = null) =>
        new(new Version(version), new Uri("https://fileapp.example/notes"), new Uri("https://fileapp.example/download"),
            minimum is null ? null : new Version(minimum), by);

    [Fact]
    public void AnUpdateIsRequiredBelowItsMinimumAndOverdueOnlyAfterItsDate()
    {
        var state = new UpdateState(new Version(1, 2), new Clock(new DateTimeOffset(2026, 6, 30, 12, 0, 0, TimeSpan.Zero)));

        // The running version 1.2 is below the minimum 1.2.1, so that release is required. A
        // minimum equal to 1.2 is not required.
        Assert.True(state.IsRequiredBy(Release("1.3.0", "1.2.1")));
        Assert.False(state.IsRequiredBy(Release("1.3.0", "1.2")));
        // A minimum carried by a release that is not newer demands nothing.
        Assert.False(state.IsRequiredBy(Release("1.2.0.9", "1.3")));
        // A deadline of today is not overdue yet. A past deadline whose minimum the running
        // version already meets is not overdue either.
        Assert.False(state.IsOverdueBy(Release("1.3.0", "1.3.0", new DateOnly(2026, 6, 30))));
        Assert.False(state.IsOverdueBy(Release("1.3.0", "1.2", new DateOnly(2026, 1, 1))));

        // Latest has a minimum above 1.2 and a deadline one day earlier, which makes the state
        // overdue with a message.
        state.Latest = Release("1.3.0", "1.3.0", new DateOnly(2026, 6, 29));
        Assert.True(state.IsOverdue);
        Assert.NotEmpty(state.OverdueText);
    }
}
