using System.ComponentModel;
using System.Runtime.ExceptionServices;
using TorleVan.Core;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

public partial class MainViewModel : ViewModelBase
{
	/// <summary>
	/// Is the undoable step still usable: the Edit ▶ Undo menu runs through this.
	/// </summary>
	private bool CanUndoNow() => _undo.CanUndo && !IsBusy;

	/// <summary>
	/// Waits for a step that trashes nothing, and reports nothing trashed.
	/// </summary>
	private static async Task<IReadOnlyList<TrashedItem>> Done(Task task)
	{
		// Only the failure of the step matters here, so the result is an empty list of trashed
		// items.
		await task;
		return [];
	}

	/// <summary>
	/// What is left of a step once part of it went through: its earlier failures no longer count.
	/// </summary>
	private static UndoStep AfterProgress(PartlyDoneException partly, UndoStep left) =>
		partly.Done is not null && left.Failures > 0 ? left with { Failures = 0 } : left;

	/// <summary>
	/// Is this a failure of the file system that the undo or redo can report and carry on from?
	/// </summary>
	private static bool IsFileFailure(Exception ex) => ex is IOException or UnauthorizedAccessException or InvalidOperationException;

	/// <summary>
	/// Puts each trashed item back: each restores on its own, so one that can't get back leaves the rest put back.
	/// </summary>
	private async Task UndoTrashAsync(TrashedStep trashed)
	{
		List<TrashedItem> back = [];
		List<TrashedItem> stuck = [];
		Exception? failure = null;
		foreach (TrashedItem item in trashed.Items)
		{
			try
			{
				await _platform.RestoreFromTrashAsync([item]);
				back.Add(item);
			}
			catch (Exception ex) when (IsFileFailure(ex))
			{
				stuck.Add(item);
				failure ??= ex;
			}
		}

		// Nothing failed, so every item is back and there is nothing to report.
		if (failure is null)
			return;
		// Nothing came back at all, so the first failure is thrown as it stood, with its original
		// stack trace.
		if (back.Count == 0)
			ExceptionDispatchInfo.Throw(failure);

		// Some items came back: that part counts as done and only the stuck items stay to be
		// undone again.
		throw new PartlyDoneException(
			new TrashedStep(back),
			[],
			trashed with { Items = stuck },
			[],
			failure);
	}

	/// <summary>
	/// Undoes the transfer that replaced files, then puts the replaced files back from the trash.
	/// </summary>
	private async Task<IReadOnlyList<TrashedItem>> UndoReplacedAsync(ReplacedStep replaced)
	{
		IReadOnlyList<TrashedItem> trashed;
		try
		{
			trashed = replaced.Transfer switch
			{
				CopiedStep copied => await _platform.MoveToTrashAsync(copied.Created),
				MovedStep moved => await Done(UndoMovesAsync(moved)),
				_ => []
			};
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
		{
			// When the transfer can't be undone, the replaced files are put back one by one, each
			// on its own, so they are not left in the trash; errors from this are dropped so the
			// first failure is the one reported.
			foreach (TrashedItem item in replaced.Replaced)
				try { await _platform.RestoreFromTrashAsync([item]); }
				catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException or InvalidOperationException) { }
			// A partly undone transfer is reported as a plain IOException, so Undo sees no part as
			// done and does not try to keep a remainder that was already rolled back.
			if (ex is PartlyDoneException doneAlready)
				throw new IOException(doneAlready.Message, doneAlready.InnerException);
			throw;
		}

		// Runs only after the transfer was undone, so the replaced files return to free paths;
		// those that stay in the trash are reported, by name when there is just one.
		List<TrashedItem> left = await PutBackAsync(replaced.Replaced);
		if (left.Count > 0)
			throw new IOException(MenuWording.ReplacedLeftInTrash(
				left.Count == 1 ? Path.GetFileName(left[0].OriginalPath) : null, TrashName));

		return trashed;
	}

	/// <summary>
	/// Restores each rename step over again, this time in the order they were performed.
	/// </summary>
	private async Task RedoRenamesAsync(RenamedManyStep many)
	{
		(Exception? failure, IReadOnlyList<RenameHop> left) = await RunHopsAsync(many.Hops);
		if (failure is null)
			return;

		// Whatever hops are left over become the step that is still to be redone; with none left,
		// nothing is kept.
		throw new PartlyDoneException(
			left.Count > 0 ? new RenamedManyStep(left) : null,
			[],
			many,
			[],
			new IOException(failure.Message + WhereAside(left), failure));
	}

	/// <summary>
	/// Puts back each rename step in the opposite order they were performed.
	/// </summary>
	private async Task UndoRenamesAsync(RenamedManyStep many)
	{
		// Undoing runs the hops backwards with each one's ends swapped, so a path taken aside by a
		// later hop is freed before an earlier hop needs it; for hops A→T, B→A, T→B the undo runs
		// B→T, A→B, T→A.
		List<RenameHop> reversed = [.. many.Hops.Reverse().Select(hop => new RenameHop(hop.To, hop.From))];
		(Exception? failure, IReadOnlyList<RenameHop> left) = await RunHopsAsync(reversed);
		if (failure is null)
			return;

		// Nothing of an undo counts as done; the hops left unrun are handed on as Above so they
		// can still be run.
		throw new PartlyDoneException(
			null, [], many, [],
			new IOException(failure.Message + WhereAside(left), failure))
		{ Above = left.Count > 0 ? new RenamedManyStep(left) : null };
	}

	/// <summary>
	/// Gives back the paths an undone step put back in place.
	/// </summary>
	private static IReadOnlyCollection<string> RestoredPaths(UndoStep step) => step switch
	{
		RenamedManyStep many => many.Hops.Select(h => h.From).Where(path => !RenameMany.IsTemporary(path)).ToList(),
		MovedStep moved => moved.Moves.Select(m => m.Source).ToList(),
		RenamedStep renamed => [renamed.From],
		TrashedStep trashed => trashed.Items.Select(i => i.OriginalPath).ToList(),
		ReplacedStep replaced => [.. RestoredPaths(replaced.Transfer), .. replaced.Replaced.Select(i => i.OriginalPath)],
		_ => []
	};

	/// <summary>
	/// Performs the most recently undone step again.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanRedoNow))]
	private async Task Redo()
	{
		UndoneStep? undone = _undo.PopRedo();
		if (undone is null)
			return;

		UndoStep step = undone.Step;
		// Busy blocks undo, redo and drops until the finally block clears it.
		IsBusy = true;
		ShowProgress("Redoing " + step.Name.ToLowerInvariant() + "…");
		try
		{
			switch (step)
			{
				case MovedStep moved:
					await RedoMovesAsync(moved);
					break;
				case RenamedStep renamed:
					await _fileOperations.MoveItemAsync(renamed.From, renamed.To);
					break;
				case RenamedManyStep manyRenamed:
					await RedoRenamesAsync(manyRenamed);
					break;
				case ReplacedStep replaced:
					{
						// The replaced files go to the trash before the transfer runs again, so
						// the moved or restored items do not land on top of them; the fresh trash
						// entries replace the old ones in the step.
						IReadOnlyList<TrashedItem> replacedAgain = await _platform.MoveToTrashAsync(replaced.Replaced.Select(i => i.OriginalPath).ToList());
						if (replaced.Transfer is MovedStep moving)
							foreach ((string from, string to) in moving.Moves)
								await _fileOperations.MoveItemAsync(from, to);
						else
							await _platform.RestoreFromTrashAsync(undone.Trashed);
						// The step must carry the new trash entries, since undoing it later
						// restores from exactly these items and the old ones were already put
						// back.
						step = replaced with { Replaced = replacedAgain };
					}
					break;
				case TrashedStep trashed:
					step = new TrashedStep(await RedoTrashAsync(trashed));
					break;
				default:
					await RestoreUndoneAsync(undone);
					break;
			}

			// Only a redo that went through in full is put back on the undo list as one whole
			// step.
			_undo.Redone(step);
			ClearStatus();
		}
		catch (PartlyDoneException partial)
		{
			if (partial.Done is { } done)
				_undo.Redone(done);
			// A failed redo is kept only for what is left of it; with no Left there is nothing to
			// keep, so the flag counts as kept and the error does not say the step was dropped.
			bool kept = partial.Left is null || _undo.KeepAfterFailedRedo(new UndoneStep(AfterProgress(partial, partial.Left), partial.LeftTrashed));
			ShowError(MenuWording.UndoFailed(true, step.Name, partial.Message, partial.Done is not null, !kept));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
		{
			// Trashing the replaced files has nothing left to redo, so it is never put back in the list
			bool kept = step is not ReplacedStep && _undo.KeepAfterFailedRedo(undone);
			ShowError(MenuWording.UndoFailed(true, step.Name, ex.Message, false, !kept));
		}
		finally
		{
			IsBusy = false;
			OnUndoChanged();
		}

		// Refreshing runs after the finally block, so the busy flag is already clear and the undo
		// list updated even when the redo failed.
		await RefreshFoldersAsync([.. step.AffectedFolders.Distinct(StringComparer.OrdinalIgnoreCase)], RedonePaths(step));
	}

	private bool CanRedoNow() => _undo.CanRedo && !IsBusy;

	/// <summary>
	/// The paths a redone step created or put in place again.
	/// </summary>
	private static IReadOnlyCollection<string> RedonePaths(UndoStep step) => step switch
	{
		CopiedStep copied => copied.Created,
		ReplacedStep replaced => RedonePaths(replaced.Transfer),
		MovedStep moved => moved.Moves.Select(m => m.Dest).ToList(),
		RenamedStep renamed => [renamed.To],
		RenamedManyStep many => many.Hops.Select(h => h.To).Where(path => !RenameMany.IsTemporary(path)).ToList(),
		CreatedItemStep created => [created.Path],
		CompressedStep compressed => [compressed.ZipPath],
		ExtractedStep extracted => [extracted.Path],
		_ => []
	};

	private void OnUndoChanged()
	{
		// The menu texts and both commands' CanExecute depend on the undo list and the busy flag,
		// so all of them are raised together.
		OnPropertyChanged(nameof(CanUndo));
		OnPropertyChanged(nameof(UndoText));
		OnPropertyChanged(nameof(CanRedo));
		OnPropertyChanged(nameof(RedoText));
		UndoCommand.NotifyCanExecuteChanged();
		RedoCommand.NotifyCanExecuteChanged();
	}

	/// <summary>
	/// Asks which action dropping these paths onto a folder would run, for the cursor's tooltip while a drag is in progress.
	/// </summary>
	public DropAction GetDropAction(IReadOnlyList<string> sources, string destination, bool forceCopy, bool forceMove)
	{
		if (sources.Count == 0 || IsBusy)
			return DropAction.None;

		if (TagFolders.IsTagFolder(destination))
			return FileList.TagService != null ? DropAction.Copy : DropAction.None;

		return DropOnDisk(sources, destination, forceCopy, forceMove);
	}

	/// <summary>
	/// The action a drop is taken to run, waiting a moment for the disk it points at; a Move that was
	/// answered without that wait is turned into a Copy.
	/// </summary>
	public DropAction DecideDropAction(IReadOnlyList<string> sources, string destination, bool forceCopy, bool forceMove)
	{
		if (sources.Count == 0 || IsBusy)
			return DropAction.None;

		if (TagFolders.IsTagFolder(destination))
			return FileList.TagService != null ? DropAction.Copy : DropAction.None;

		DropAction action = _dropAnswer.Decide(DropKey(sources, destination, forceCopy, forceMove),
			() => DropOnDisk(sources, destination, forceCopy, forceMove), DropWait, out bool waited);
		// A None answer is not kept, so the next drop over the same place works it out afresh.
		if (action == DropAction.None)
			_dropAnswer.Forget();
		// A Move worked out without waiting on the disk may rest on a guess, so it is offered as
		// the less harmful Copy.
		return !waited && action == DropAction.Move ? DropAction.Copy : action;
	}

	/// <summary>
	/// The parts are joined with NUL characters, which can't occur in a path, so two different
	/// drops never share a key.
	/// </summary>
	private static string DropKey(IReadOnlyList<string> sources, string destination, bool forceCopy, bool forceMove) =>
		$"{destination}\0{forceCopy}\0{forceMove}\0{string.Join('\0', sources)}";

	/// <summary>
	/// What dropping would do, as far as it has been worked out already, without waiting on the disk.
	/// </summary>
	public DropAction PeekDropAction(IReadOnlyList<string> sources, string destination, bool forceCopy, bool forceMove)
	{
		if (sources.Count == 0 || IsBusy)
			return DropAction.None;

		if (TagFolders.IsTagFolder(destination))
			return FileList.TagService != null ? DropAction.Copy : DropAction.None;

		return _dropAnswer.Peek(DropKey(sources, destination, forceCopy, forceMove),
			() => DropOnDisk(sources, destination, forceCopy, forceMove));
	}

	private DropAction DropOnDisk(IReadOnlyList<string> sources, string destination, bool forceCopy, bool forceMove)
	{
		// A destination that does not exist or is not a folder takes no drop, nor does the trash,
		// which is a view, not a real folder.
		if (!_fileSystem.DirectoryExists(destination) || IsTrash(destination))
			return DropAction.None;

		// Both sides are made full and lose any trailing separator, so "C:\a\" and "C:\a" compare
		// as equal.
		string target = Normalize(destination);
		foreach (string source in sources.Select(Normalize))
		{
			// A folder dropped onto its own subfolder would move it inside itself:
			if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase) ||
				target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				return DropAction.None;
		}

		// The forced choices are checked only after the folder-into-itself test, so a forced drop
		// still can't move a folder inside itself.
		if (forceCopy)
			return DropAction.Copy;
		if (forceMove)
			return DropAction.Move;

		// Dropping everything back where it came from achieves nothing:
		if (sources.All(s => string.Equals(Path.GetDirectoryName(Normalize(s)), target, StringComparison.OrdinalIgnoreCase)))
			return DropAction.None;

		// A move is only offered when every source is on the destination's volume; any other mix
		// becomes a copy.
		return sources.All(s => _fileOperations.AreOnSameVolume(s, destination)) ? DropAction.Move : DropAction.Copy;
	}

	private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

	/// <summary>
	/// Refreshes the affected folders after a drag that ended outside the window: it may have moved items
	/// from the currently opened folder, or it cancelled before reaching a handler inside the window.
	/// </summary>
	public Task RefreshAfterDragOutAsync() =>
		CurrentPath is { } current ? RefreshFoldersAsync([current]) : Task.CompletedTask;

	/// <summary>
	/// What Pin to Favorites would pin: the current folder when nothing is selected, or the selected folders
	/// when all of them are plain folders; nothing while the Recycle Bin is showing.
	/// </summary>
	private IReadOnlyList<string> FoldersToPin
	{
		get
		{
			if (IsInTrash)
				return [];
			if (!FileList.HasSelection)
				return CurrentPath is { } current ? [current] : [];
			// A mixed selection, or one holding files or packages, gives nothing to pin rather
			// than just its folders.
			return FileList.SelectedItems.All(item => item.IsFolder && !item.IsPackage)
				? SelectedPaths : [];
		}
	}

	/// <summary>
	/// Is there anything among those folders that can be pinned?
	/// </summary>
	public bool CanPinToFavorites => FoldersToPin.Any(_specialFolders.CanPin);

	/// <summary>
	/// Does the command point at exactly one folder that is already a favorite?
	/// </summary>
	public bool CanUnpinFromFavorites => FoldersToPin is { Count: 1 } pointed && _specialFolders.IsFavorite(pointed[0]);

	/// <summary>
	/// Can the folder the context menu points at be pinned: one that is not a favorite yet and can be pinned.
	/// </summary>
	public bool CanPinContextFolder => ContextFolder is { IsFavorite: false } context && _specialFolders.CanPin(context.FullPath);

	public bool IsContextFolderFavorite => ContextFolder?.IsFavorite == true;

	/// <summary>
	/// Pins what the command points at.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanPinToFavorites))]
	private void PinToFavorites() => _specialFolders.Pin(FoldersToPin);

	/// <summary>
	/// Stops the single folder the command points at being a favorite.
	/// </summary>
	[RelayCommand]
	private void UnpinFromFavorites()
	{
		// Unpinning only acts when the command points at exactly one folder.
		if (FoldersToPin is [var pointed])
			_specialFolders.Unpin(pointed);
	}

	[RelayCommand]
	private void PinContextFolder()
	{
		if (ContextFolder is { } context)
			_specialFolders.Pin(new[] { context.FullPath });
	}

	[RelayCommand]
	private void UnpinContextFolder()
	{
		if (ContextFolder is { IsFavorite: true } context)
			_specialFolders.Unpin(context.FullPath);
	}

	/// <summary>
	/// Are the dropped items all existing folders that could be added to favorites?
	/// </summary>
	public bool CanPinDropped(IReadOnlyList<string> paths) => paths.Count > 0 &&
		paths.Select(p => Path.TrimEndingDirectorySeparator(p)).All(path => _fileSystem.DirectoryExists(path) && _specialFolders.CanPin(path));

	/// <summary>
	/// The verdict of CanPinDropped for these paths, as far as it has been worked out already.
	/// </summary>
	public bool PeekCanPinDropped(IReadOnlyList<string> paths) => paths.Count > 0
		&& _pinAnswer.Peek(string.Join('\0', paths), () => CanPinDropped(paths));

	/// <summary>
	/// Pins the dropped folders if all of them can be pinned.
	/// </summary>
	public bool PinDropped(IReadOnlyList<string> paths) => CanPinDropped(paths) && _specialFolders.Pin(paths);

	/// <summary>
	/// Puts the dragged favorite in the place of the favorite it was dropped on.
	/// </summary>
	public void MoveFavorite(FolderNodeViewModel? dragged, FolderNodeViewModel? target)
	{
		// Dropping a favorite on itself would leave the order as it is, so nothing is done.
		if (dragged is { IsFavorite: true } && target is { IsFavorite: true } && !ReferenceEquals(dragged, target))
			_specialFolders.MoveFavorite(dragged.FullPath, target.FullPath);
	}

	/// <summary>
	/// Is this a favorite whose folder can no longer be found?
	/// </summary>
	public bool IsMissingFavorite(FolderNodeViewModel? node) => node is { IsFavorite: true, IsMissing: true };

	private void ShowMissingFavorite(FolderNodeViewModel node) =>
		ShowError($"“{node.Name}” can't be found. It may have been moved, renamed or deleted, or its disk isn't connected.");

	/// <summary>
	/// For a favorite whose folder can't be found: opens it if it has come back since, otherwise offers to remove it.
	/// </summary>
	[RelayCommand]
	private async Task OfferToUnpinMissing(FolderNodeViewModel? node)
	{
		if (node is not { IsFavorite: true, IsMissing: true })
			return;

		// The folder is looked for again first, since its disk may have come back since it was
		// marked missing.
		await _specialFolders.RecheckFavorites();
		if (!_specialFolders.IsMissingFavorite(node.FullPath))
		{
			NavigateTo(node.FullPath);
			return;
		}

		Confirmation missing = new(
			"Folder can't be found",
			$"“{node.Name}” can't be found. It may have been moved, renamed or deleted, or its disk isn't connected.\n\n{node.FullPath}",
			"Remove",
			false);
		if (await _dialogs.ConfirmAsync(missing))
		{
			_specialFolders.Unpin(node.FullPath);
			ClearStatus();
		}
	}

	/// <summary>
	/// Updates what depends on the context folder when it goes missing or comes back.
	/// </summary>
	private void OnContextFolderPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(FolderNodeViewModel.IsMissing))
			OnContextFolderStateChanged();
	}

	private void OnContextFolderStateChanged()
	{
		OnPropertyChanged(nameof(IsContextFolderOnDisk));
		OnPropertyChanged(nameof(CanAskAboutContextFolder));
		CopyContextFolderCommand.NotifyCanExecuteChanged();
		PasteIntoContextFolderCommand.NotifyCanExecuteChanged();
	}

	private void OnFavoritesStateChanged()
	{
		OnPropertyChanged(nameof(CanPinToFavorites));
		OnPropertyChanged(nameof(CanUnpinFromFavorites));
		OnPropertyChanged(nameof(CanPinContextFolder));
		OnPropertyChanged(nameof(IsContextFolderFavorite));
		PinToFavoritesCommand.NotifyCanExecuteChanged();
	}

	/// <summary>
	/// Can 'Show in Enclosing Folder…' be used on what is being viewed: the program must be showing the listing of a search's results, or a
	/// tag folder, with something selected there.
	/// </summary>
	public bool CanShowInEnclosingFolder =>
		(FileList.IsSearchActive || IsInTagFolder) && FileList.HasSelection && (IsMacTrash || FileList.SelectedItems.All(item => item.OriginalPath == null));
}
