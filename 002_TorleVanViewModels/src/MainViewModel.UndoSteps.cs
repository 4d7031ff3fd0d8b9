using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private async Task PerformDropAsync(
        DropAction action, IReadOnlyList<string> sources, string destination)
    {
        // Done before the early returns, so it also happens when the drop is ignored.
        _dropAnswer.Forget();
        // The trash is a view, not a real folder, so nothing is dropped into it.
        if (action == DropAction.None || IsBusy || IsTrash(destination)) return;

        // A tag drop: stamping a color is not a file operation.
        if (TagFolders.TryGetColor(destination, out var tagColor))
        {
            await AddTagAsync(sources, tagColor);
            return;
        }

        await TransferAsync(sources, destination, move: action == DropAction.Move);
    }

    // Brings back what an undo sent to the trash. The files a copy created are
    // restored one at a time, so that those that did come back can be told
    // apart from those that did not.
    private async Task RestoreUndoneAsync(UndoneStep undone)
    {
        // A single item or a non-copy step is restored in one call, and any failure propagates as
        // is.
        if (undone.Step is not CopiedStep copied || undone.Trashed.Count < 2)
        {
            await _platform.RestoreFromTrashAsync(undone.Trashed);
            return;
        }

        var restored = new List<TrashedItem>();
        var failed = new List<TrashedItem>();
        Exception? firstFailure = null;

        foreach (var item in undone.Trashed)
        {
            try
            {
                await _platform.RestoreFromTrashAsync([item]);
                restored.Add(item);
            }
            catch (Exception e) when (IsFileFailure(e))
            {
                failed.Add(item);
                firstFailure ??= e;
            }
        }

        if (firstFailure is null) return;

        // If nothing came back, the step is unchanged, so the first failure is rethrown with its
        // original stack.
        if (restored.Count == 0)
            ExceptionDispatchInfo.Throw(firstFailure);

        // Paths must match exactly. Created entries are split into restored and still-trashed
        // parts by this set.
        var returned = restored
            .Select(item => item.OriginalPath)
            .ToHashSet(StringComparer.Ordinal);

        throw new PartlyDoneException(
            copied with { Created = [.. copied.Created.Where(returned.Contains)] },
            [],
            copied with { Created = [.. copied.Created.Where(path => !returned.Contains(path))] },
            failed,
            firstFailure);
    }

    // Repeats the moves of a step in their original order.
    private async Task RedoMovesAsync(MovedStep moved)
    {
        var moves = moved.Moves;
        for (var i = 0; i < moves.Count; i++)
        {
            try
            {
                await _fileOperations.MoveItemAsync(moves[i].Item1, moves[i].Item2, null);
            }
            catch (Exception e) when (IsFileFailure(e) && i > 0)
            {
                // Example: for moves A, B, C, a failure on C (i=2) gives done [A, B] and remaining
                // [C].
                throw new PartlyDoneException(
                    moved with { Moves = [.. moves.Take(i)] },
                    [],
                    moved with { Moves = [.. moves.Skip(i)] },
                    [],
                    e);
            }
        }
    }

    // Sends the items of a trashing step to the trash again.
    private async Task<IReadOnlyList<TrashedItem>> RedoTrashAsync(TrashedStep trashed)
    {
        try
        {
            return await _platform.MoveToTrashAsync(
                [.. trashed.Items.Select(i => i.OriginalPath)]);
        }
        catch (TrashFailedException e) when (e.Trashed.Count > 0)
        {
            var gone = e.Trashed
                .Select(item => item.OriginalPath)
                .ToHashSet(StringComparer.Ordinal);

            throw new PartlyDoneException(
                new TrashedStep(e.Trashed),
                [],
                trashed with { Items = [.. trashed.Items.Where(item => !gone.Contains(item.OriginalPath))] },
                [],
                e);
        }
    }

    // Undoes a copy by sending the files it created to the trash.
    private async Task<IReadOnlyList<TrashedItem>> UndoCopyAsync(CopiedStep copied)
    {
        try
        {
            return await _platform.MoveToTrashAsync(copied.Created);
        }
        catch (TrashFailedException e) when (e.Trashed.Count > 0)
        {
            var gone = e.Trashed
                .Select(item => item.OriginalPath)
                .ToHashSet(StringComparer.Ordinal);

            throw new PartlyDoneException(
                copied with { Created = [.. copied.Created.Where(gone.Contains)] },
                e.Trashed,
                copied with { Created = [.. copied.Created.Where(path => !gone.Contains(path))] },
                [],
                e);
        }
    }

    // Undoes the moves of a step, last one first, putting each item back
    // where it came from.
    private async Task UndoMovesAsync(MovedStep moved)
    {
        var moves = moved.Moves;
        for (var i = moves.Count - 1; i >= 0; i--)
        {
            var (from, to) = moves[i];
            try
            {
                await _fileOperations.MoveItemAsync(
                    to,
                    from,
                    moved.SourceFolders.FirstOrDefault(folder => PathText.IsSameOrInside(
                        Path.GetDirectoryName(from) ?? from, folder)));
            }
            catch (Exception e) when (IsFileFailure(e) && i < moves.Count - 1)
            {
                // Moves after i were already undone, so they form the done part, and moves 0..i
                // remain. Example: for moves A, B, C, a failure on B (i=1) gives done [C] and
                // remaining [A, B].
                throw new PartlyDoneException(
                    moved with { Moves = [.. moves.Skip(i + 1)] },
                    [],
                    moved with { Moves = [.. moves.Take(i + 1)] },
                    [],
                    e);
            }
        }
    }
}
