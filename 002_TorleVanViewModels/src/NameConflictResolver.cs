using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

/// <summary>
/// Decides how naming conflicts are handled, and in what order. Explorer merges conflicting folders
/// without asking, walking them in pre-order, and then asks about the remaining conflicts, first all at
/// once and, if wanted, one by one; Finder asks about the conflicts in the order they are given, going
/// into each folder the answer merges.
/// </summary>
public static class NameConflictResolver {
  /// <summary>
  /// Asks <paramref name="ask"/> about each conflict that nothing else has already decided.
  /// </summary>
  /// <param name="inside">Returns the conflicts met inside a folder that a previous answer merges.</param>
  /// <returns>The decisions, or <see langword="null"/> when the user asks to stop.</returns>
  public static async Task<NameConflictChoices?> ResolveAsync(
      IReadOnlyList<NameConflict> conflicts, bool move, bool finder,
      Func<NameConflict, Task<IReadOnlyList<NameConflict>>> inside,
      Func<NameConflictViewModel, Task> ask) {
    NameConflictChoices choices = new NameConflictChoices();
    return finder
        ? await AskLikeFinderAsync(conflicts, move, inside, ask, choices)
        : await AskLikeExplorerAsync(conflicts, move, inside, ask, choices);
  }

  private static async Task<NameConflictChoices?> AskLikeFinderAsync(
      IReadOnlyList<NameConflict> conflicts,
      bool move,
      Func<NameConflict, Task<IReadOnlyList<NameConflict>>> inside,
      Func<NameConflictViewModel, Task> ask,
      NameConflictChoices choices) {
    // Copied because merged folders splice their inner conflicts in right after themselves, so the
    // list grows while it is walked.
    List<NameConflict> pending = conflicts.ToList();
    NameConflictChoice? forAll = null;
    for (int i = 0; i < pending.Count; i++) {
      NameConflict conflict = pending[i];
      // A target already decided, for example reached twice through merges, is never asked about
      // again.
      if (choices.Contains(conflict.Target))
        continue;

      // An "apply to all" answer is reused only where it fits: Merge needs a mergeable conflict,
      // and Replace is refused when the target holds the source; otherwise the user is asked
      // afresh.
      if (forAll is { } choice && (choice != NameConflictChoice.Merge || conflict.CanMerge)
      && (choice != NameConflictChoice.Replace || !conflict.TargetHoldsSource)) {
        choices[conflict.Target] = choice;
      } else {
        NameConflictViewModel question = new NameConflictViewModel(conflict, move,
            finder: true, count: 1, mayFollow: i < pending.Count - 1 || conflict.CanMerge);
        await ask(question);
        // A missing answer means the user asked to stop, so no partial decisions are returned.
        if (question.Answer is not { } answer)
          return null;

        NameConflictChoice decided = ToChoice(answer);
        if (question.ApplyToAll)
          forAll = decided;
        choices[conflict.Target] = decided;
      }

      // The conflicts inside a merged folder are asked about right after it.
      if (choices[conflict.Target] == NameConflictChoice.Merge)
        pending.InsertRange(i + 1, await inside(conflict));
    }
    return choices;
  }

  private static async Task<NameConflictChoices?> AskLikeExplorerAsync(
      IReadOnlyList<NameConflict> conflicts,
      bool move,
      Func<NameConflict, Task<IReadOnlyList<NameConflict>>> inside,
      Func<NameConflictViewModel, Task> ask,
      NameConflictChoices choices) {
    List<NameConflict> asked = new List<NameConflict>();

    // Reversed so that popping yields the conflicts in their given order, giving a pre-order walk.
    Stack<NameConflict> pending = new Stack<NameConflict>(conflicts.Reverse());
    while (pending.TryPop(out NameConflict? conflict)) {
      // Skips targets already decided and ones that the choices treat as the same target as a
      // conflict already queued for asking.
      if (choices.Contains(conflict.Target)
      || asked.Any(a => choices.SameTarget(a.Target, conflict.Target)))
        continue;

      if (!conflict.CanMerge) {
        asked.Add(conflict);
        continue;
      }

      // Mergeable folders are merged without asking, and their inner conflicts are pushed reversed
      // so the first one is visited next.
      choices[conflict.Target] = NameConflictChoice.Merge;
      foreach (var below in (await inside(conflict)).Reverse())
        pending.Push(below);
    }

    // Nothing left to ask when every conflict was a mergeable folder.
    if (asked.Count == 0)
      return choices;

    // A single remaining conflict goes straight to the one-by-one question.
    if (asked.Count > 1) {
      NameConflictViewModel question = new NameConflictViewModel(asked[0], move, finder: false, count: asked.Count, mayFollow: false,
          allFiles: asked.All(c => !c.SourceIsFolder && !c.TargetIsFolder));
      await ask(question);
      if (question.Answer is not { } answer)
        return null;

      if (answer != NameConflictAnswer.DecideEach) {
        foreach (NameConflict conflict in asked)
          choices[conflict.Target] = answer == NameConflictAnswer.Replace && conflict.TargetHoldsSource
              ? NameConflictChoice.KeepBoth
              : ToChoice(answer);
        return choices;
      }
    }

    foreach (NameConflict conflict in asked) {
      NameConflictViewModel question = new NameConflictViewModel(conflict, move, finder: false, count: 1, mayFollow: false);
      await ask(question);
      if (question.Answer is not { } answer)
        return null;
      choices[conflict.Target] = ToChoice(answer);
    }
    return choices;
  }

  private static NameConflictChoice ToChoice(NameConflictAnswer answer) {
    return answer switch {
      NameConflictAnswer.Replace => NameConflictChoice.Replace,
      NameConflictAnswer.Skip => NameConflictChoice.Skip,
      NameConflictAnswer.Merge => NameConflictChoice.Merge,
      _ => NameConflictChoice.KeepBoth
    };
  }
}
