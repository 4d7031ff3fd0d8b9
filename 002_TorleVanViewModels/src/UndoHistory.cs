using System.Collections.Generic;
using System.Linq;
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

/// <summary>
/// A transfer that replaced existing items, which went to the recycle bin on the way.
/// </summary>
public sealed record ReplacedStep (UndoStep Transfer, IReadOnlyList<TrashedItem> Replaced) : UndoStep
{
    public override string Name => Transfer.Name;

    /// <summary>
    /// Folders of the replaced items count as affected as well; a path with no parent is skipped,
    /// because OfType drops the nulls.
    /// </summary>
    public override IEnumerable<string> AffectedFolders =>
        Transfer.AffectedFolders.Concat(Replaced.Select(i => Parent(i.OriginalPath)).OfType<string>());
}

/// <summary>
/// One undone step, together with the items its undoing moved to the recycle bin, if any.
/// </summary>
public sealed record UndoneStep (UndoStep Step, IReadOnlyList<TrashedItem> Trashed);

/// <summary>
/// The steps that can be undone and the undone steps that can be redone, each holding at most
/// <see cref="Capacity"/> of them. A step that fails is kept for one more try.
/// </summary>
public sealed class UndoHistory
{
    private const int Capacity = 50;

    private readonly LinkedList<UndoStep> _steps = new();
    private readonly LinkedList<UndoneStep> _undone = new();

    public bool CanUndo => _steps.Count > 0;

    public bool CanRedo => _undone.Count > 0;

    public UndoStep? Peek => _steps.Last?.Value;

    public UndoneStep? PeekRedo => _undone.Last?.Value;

    /// <summary>Records a new step; what was undone can no longer be redone.</summary>
    public void Record (UndoStep step)
    {
        // A new step branches the history, so the redo list no longer fits and is cleared before
        // the push.
        _undone.Clear();
        // Every retry held back by an earlier failure is granted afresh once the user acts again,
        // so a step that failed may be tried once more.
        for (var node = _steps.First; node != null; node = node.Next)
        {
            if (node.Value.Failures > 0)
                node.Value = node.Value with { Failures = 0 };
        }
        Push(_steps, step);
    }

    public UndoStep? Pop() => Pop(_steps);

    public void Undone (UndoStep step, IReadOnlyList<TrashedItem> trashed)
    {
        // The step goes on the redo list without its failure count, so a later failure gets its
        // one retry again.
        Push(_undone, new UndoneStep(Succeeded(step), trashed));
    }

    public UndoneStep? PopRedo() => Pop(_undone);

    public void Redone (UndoStep step)
    {
        Push(_steps, Succeeded(step));
    }

    /// <summary>A copy without the failures, for a step that worked.</summary>
    private static UndoStep Succeeded (UndoStep step)
    {
        return step.Failures is 0 ? step : step with { Failures = 0 };
    }

    /// <summary>Puts a step whose undo failed back for one more try.</summary>
    /// <returns>Whether the step was kept.</returns>
    public bool KeepAfterFailedUndo (UndoStep step)
    {
        // Only one retry is allowed: a step that has already failed once is dropped, and the
        // caller learns so from the false result.
        if (step.Failures >= 1)
            return false;

        Push(_steps, step with { Failures = step.Failures + 1 });
        return true;
    }

    /// <summary>Puts a step whose redo failed back for one more try.</summary>
    /// <returns>Whether the step was kept.</returns>
    public bool KeepAfterFailedRedo (UndoneStep undone)
    {
        if (undone.Step.Failures >= 1)
            return false;

        Push(_undone, undone with { Step = undone.Step with { Failures = undone.Step.Failures + 1 } });
        return true;
    }

    private static void Push<T> (LinkedList<T> list, T item)
    {
        list.AddLast(item);
        // Past fifty steps the oldest one, at the front, is dropped, so each list holds at most
        // Capacity.
        if (list.Count > Capacity)
            list.RemoveFirst();
    }

    private static T? Pop<T> (LinkedList<T> list) where T : class
    {
        // An empty list returns null rather than throwing.
        var value = list.Last?.Value;
        if (value is not null)
            list.RemoveLast();
        return value;
    }

    /// <summary>Drops every undone step whose undoing left items in the recycle bin.</summary>
    public void ForgetUndoneInTrash()
    {
        LinkedListNode<UndoneStep>? next;
        for (var node = _undone.First; node != null; node = next)
        {
            // The next node is taken before a possible Remove, since a removed node no longer
            // links onward.
            next = node.Next;
            if (node.Value.Trashed.Count > 0)
                _undone.Remove(node);
        }
    }

    /// <summary>
    /// Forgets the items at <paramref name="originalPaths"/>, which have left the recycle bin: steps
    /// that trashed them no longer undo them, and undone steps that trashed them are dropped.
    /// </summary>
    public void ForgetTrashed (IReadOnlyCollection<string> originalPaths)
    {
        // Paths match regardless of case, so "C:\A" and "c:\a" count as the same item.
        var restored = originalPaths.ToHashSet(System.StringComparer.OrdinalIgnoreCase);

        LinkedListNode<UndoStep>? nextStep;
        for (var node = _steps.First; node != null; node = nextStep)
        {
            nextStep = node.Next;
            if (node.Value is TrashedStep trashed)
            {
                var left = trashed.Items.Where(item => !restored.Contains(item.OriginalPath)).ToList();
                // A trashed step with nothing left to restore is removed; one with only some items
                // left keeps just those.
                if (left.Count == 0)
                    _steps.Remove(node);
                else if (left.Count < trashed.Items.Count)
                    node.Value = new TrashedStep(left);
            }
            else if (node.Value is ReplacedStep replaced)
            {
                var left = replaced.Replaced.Where(item => !restored.Contains(item.OriginalPath)).ToList();
                if (left.Count < replaced.Replaced.Count)
                    node.Value = left.Count != 0 ? replaced with { Replaced = left } : replaced.Transfer;
            }
        }

        LinkedListNode<UndoneStep>? nextUndone;
        for (var node = _undone.First; node != null; node = nextUndone)
        {
            nextUndone = node.Next;
            // An undone step is dropped whole, since its redo would need every item it trashed.
            if (node.Value.Trashed.Any(item => restored.Contains(item.OriginalPath)))
                _undone.Remove(node);
        }
    }
}
