/*
 * Runs NameConflictResolver.ResolveAsync on a move in its two styles, chosen by the finder flag,
 * with conflicts covering a folder over a folder, a plain file, and a target that holds its own
 * source. The resolver gets a callback listing the conflicts found inside a merged folder and a
 * callback that shows each question. The test helper answers the questions in order from a list,
 * stops on null and records each question. The result maps target paths to choices, or is null
 * after a stop.
 */
using TorleVan.Core.Models;
using TorleVan.ViewModels;

namespace TorleVan.Tests.ViewModels;

public class NameConflictResolverTests
{
    /// <summary>
    /// Folder over folder. The children callback reports Inside beneath it once it is merged.
    /// </summary>
    private static readonly NameConflict Folder = new("/s/a", "/d/a", true, true);
    private static readonly NameConflict Inside = new("/s/a/x", "/d/a/x", false, false);
    private static readonly NameConflict Plain = new("/s/b", "/d/b", false, false);
    /// <summary>
    /// The target /d/c holds the source /d/c/c, so replacing the target would delete what is being
    /// moved.
    /// </summary>
    private static readonly NameConflict Holding = new("/d/c/c", "/d/c", false, true) { TargetHoldsSource = true };

    /// <summary>
    /// answers[asked.Count] picks the reply to the nth question, because each question is added to
    /// asked only after it is answered. A null entry presses Stop instead.
    /// </summary>
    private static Task<NameConflictChoices?> Resolve(bool finder, List<NameConflictViewModel> asked, params NameConflictAnswer?[] answers) =>
        NameConflictResolver.ResolveAsync([Folder, Plain, Holding], move: true, finder,
            conflict => Task.FromResult<IReadOnlyList<NameConflict>>(conflict == Folder ? [Inside] : []),
            question =>
            {
                if (answers[asked.Count] is { } answer) question.ChooseCommand.Execute(answer);
                else question.StopCommand.Execute(null);
                asked.Add(question);
                return Task.CompletedTask;
            });

    [Fact]
    public async Task ExplorerMergesFoldersUnaskedThenAsksOnceForTheRest()
    {
        List<NameConflictViewModel> asked = [];
        // A single Replace answer for the one question asked.
        var choices = await Resolve(false, asked, NameConflictAnswer.Replace);

        Assert.Equal(NameConflictChoice.Merge, choices![Folder.Target]);
        Assert.Equal(NameConflictChoice.Replace, choices[Inside.Target]);
        Assert.Equal(NameConflictChoice.Replace, choices[Plain.Target]);
        // Replacing a folder that holds what is moved would lose it, so that one keeps both.
        Assert.Equal(NameConflictChoice.KeepBoth, choices[Holding.Target]);
        // One question counts three conflicts: Inside, Plain and Holding. The folder itself was
        // merged without asking.
        Assert.Equal([3], asked.Select(question => question.Count));
    }

    [Fact]
    public async Task ExplorerDecidingEachAsksOneByOneAndAStopDropsEveryChoice()
    {
        List<NameConflictViewModel> asked = [];
        // DecideEach first, then Skip and KeepBoth, then a stop at the fourth question.
        var choices = await Resolve(false, asked, NameConflictAnswer.DecideEach, NameConflictAnswer.Skip, NameConflictAnswer.KeepBoth, null);

        Assert.Null(choices);
        // After DecideEach, Inside is asked again on its own, then Plain, then Holding, where the
        // stop discards the answers already given.
        Assert.Equal([Inside, Inside, Plain, Holding], asked.Select(question => question.Conflict));
    }

    [Fact]
    public async Task FinderAsksInOrderGoesIntoMergedFoldersAndReusesAnAnswerForAllWhereItFits()
    {
        List<NameConflictViewModel> asked = [];
        // Merge, Replace, KeepBoth, Skip, in the order the questions come.
        var choices = await Resolve(true, asked, NameConflictAnswer.Merge, NameConflictAnswer.Replace, NameConflictAnswer.KeepBoth, NameConflictAnswer.Skip);
        Assert.Equal([Folder, Inside, Plain, Holding], asked.Select(question => question.Conflict));
        Assert.Equal([NameConflictChoice.Merge, NameConflictChoice.Replace, NameConflictChoice.KeepBoth, NameConflictChoice.Skip],
            asked.Select(question => choices![question.Conflict.Target]));

        asked.Clear();
        // Plain, Inside and Holding with ApplyToAll on. The first Replace also covers Inside, so
        // only two questions are asked.
        choices = await NameConflictResolver.ResolveAsync([Plain, Inside, Holding], true, true,
            _ => Task.FromResult<IReadOnlyList<NameConflict>>([]),
            question =>
            {
                question.ApplyToAll = true;
                // The first question is answered Replace, and any later one Skip.
                question.ChooseCommand.Execute(asked.Count == 0 ? NameConflictAnswer.Replace : NameConflictAnswer.Skip);
                asked.Add(question);
                return Task.CompletedTask;
            });
        // Replace for all does not fit the folder holding the source, which is asked about again.
        Assert.Equal([Plain, Holding], asked.Select(question => question.Conflict));
        Assert.Equal(NameConflictChoice.Replace, choices![Inside.Target]);
    }
}
