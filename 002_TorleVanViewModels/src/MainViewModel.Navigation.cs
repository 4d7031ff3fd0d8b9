using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial CloudInfoViewModel? CurrentCloud { get; private set; }

    [RelayCommand]
    private void EditAddress()
    {
        AddressText = CurrentPath ?? string.Empty;
        IsEditingAddress = true;
    }

    [RelayCommand]
    private async Task CommitAddress()
    {
        string typed = AddressText;

        // Captured before any await so the check after it can tell whether another navigation
        // happened meanwhile.
        string startedIn = CurrentPath;

        string target = Environment.ExpandEnvironmentVariables(typed.Trim());

        // A failed network mount can't navigate anywhere, so the edit stays open for the
        // next attempt.
        if (TryConnectFromAddressBar(target, out string? mounted))
        {
            // A mount was attempted but failed; its error is already shown, and the field stays
            // open for another try.
            if (mounted == null)
                return;
            target = mounted;
        }

        // Leading "~" means the home folder, the way a Unix shell reads it.
        if (target.StartsWith('~'))
            target = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                   + target[1..];
        else if (target.Length > 0 && !Path.IsPathRooted(target) && CurrentPath != null)
        {
            // A relative path is the current folder's child.
            target = Path.Combine(CurrentPath, target);
        }

        // Null here means the text can't be a path at all; it then counts as not found rather than
        // throwing.
        string? full = FullPathOrNull(target);

        // The check runs on a thread of its own: a network path can take a while to
        // answer, and the pane has to stay responsive while it does.
        bool exists = full is not null
            && await Task.Run(() => _fileSystem.DirectoryExists(full));

        // The user may have typed more, cancelled, or moved elsewhere while the existence check
        // ran; acting on the old text would jump away from what they now see, so a stale result is
        // dropped silently.
        if (AddressText != typed || !IsEditingAddress || CurrentPath != startedIn)
            return;

        if (exists)
        {
            IsEditingAddress = false;
            NavigateTo(full!);
            return;
        }

        ShowError($"Can't find \"{typed.Trim()}\". Check the spelling and try again.");
    }

    // The full path, or nothing where the text can't be one at all: GetFullPath throws
    // for those, and a throw in the middle of committing would leave the field stuck open.
    private static string? FullPathOrNull(string path)
    {
        if (path.Length == 0)
            return null;

        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    [RelayCommand]
    private void CancelAddressEdit()
    {
        IsEditingAddress = false;
        if (IsStatusError)
            ClearStatus();
    }

    // `select` lines the list up on a fresh listing before it's awaited.
    public void NavigateTo(string path, IReadOnlyCollection<string>? select = null)
    {
        if (path == CurrentPath)
            return;

        _history.Visit(path);
        ShowFolder(path, select);
    }

    private void ShowFolder(string path, IReadOnlyCollection<string>? select = null)
    {
        // Counts every folder shown, including Back and Forward, which skip NavigateTo.
        _shownFolders++;
        ClearStatus();
        IsEditingAddress = false;

        RootLocation? cloud = _specialFolders.CloudRootFor(path);
        CurrentCloud = cloud is null ? null : _specialFolders.CloudInfoFor(cloud);
        CurrentCloud?.RefreshAsync();

        Breadcrumbs = BreadcrumbBuilder.Build(path, _specialFolders.GetRootDisplayName,
            _specialFolders.GetNamedPlace(path));
        CurrentPath = path;
        ShowFolderInAskPane();

        GoBackCommand.NotifyCanExecuteChanged();
        GoForwardCommand.NotifyCanExecuteChanged();

        SyncTreeSelection(path);
        FileList.LoadAsync(path, select);
        WatchFolder(path);
    }


    public void OnWindowClosed()
    {
        // Set first so work finishing on other threads after closing can see the window is gone.
        _isClosed = true;
        _specialFolders.RootsChanged -= OnRootsChanged;
        _folderWatch?.Dispose();
        _folderWatch = null;
        FileList.StopBackgroundWork();
        _ask?.Dispose();
    }

    private FolderNodeViewModel CreateRootNode(IReadOnlyList<RootLocation> roots, int index)
    {
        CloudInfoViewModel? cloud = SpecialFolders.IsCloud(roots[index].Kind)
            ? _specialFolders.CloudInfoFor(roots[index])
            : null;
        cloud?.EnsureCheckedAsync();

        return new FolderNodeViewModel(
            roots[index].DisplayName,
            roots[index].FullPath,
            FileTypes.GetIcon(roots[index]),
            _fileSystem,
            _specialFolders,
            Options,
            canExpand: roots[index].Kind is not (RootLocationKind.Mtp or RootLocationKind.MtpChild))
        {
            IsSectionStart = index > 0 && Section(roots[index]) != Section(roots[index - 1]),
            IsEjectable = roots[index].IsEjectable,
            IsFavorite = roots[index].Kind == RootLocationKind.Favorite,
            IsMissing = roots[index].IsMissing,
            Cloud = cloud,
        };
    }

    private void OnRootsChanged(object? sender, EventArgs e)
    {
        // The drive watcher raises this from its own thread; the tree needs the UI one.
        OnUiThread(SyncRoots);
        // A vanished drive can take the open folder with it, so the open folder is checked after
        // every roots change.
        CheckOpenFolderIsThere();
    }

    // _checkingOpenFolder keeps a second check from starting while one is still running.
    private void CheckOpenFolderIsThere()
    {
        string? open = CurrentPath;
        // Exchange sets the flag and reports whether it was already set in one step, so two
        // callers can't both start a check.
        if (open == null || Interlocked.Exchange(ref _checkingOpenFolder, 1) == 1)
            return;

        // With no UI context the check runs inline on the caller's thread.
        if (_uiContext == null)
        {
            Check();
            return;
        }

        Task.Run(Check);

        void Check()
        {
            // The flag is cleared however the check ends, so the next roots change checks again.
            try
            {
                if (!_fileSystem.DirectoryExists(open))
                    OnUiThread(() => OnOpenFolderGone(open));
            }
            finally
            {
                Interlocked.Exchange(ref _checkingOpenFolder, 0);
            }
        }
    }

    private void OnOpenFolderGone(string gone)
    {
        // Only act while the gone folder is still the one on show. Only that folder's
        // favorite counts — a place that merely shares the name is reached by a path,
        // never a pin.
        if (CurrentPath != gone)
            return;

        // The favourite is offered for unpinning only when it was opened from its pin, not when
        // the same path was reached by typing or browsing.
        if (_openedFavorite == gone
            && Roots.FirstOrDefault(root => root.IsFavorite && root.FullPath == gone) is { } favorite)
        {
            _openedFavorite = null;

            // Move off the missing folder the way Back would, or else to the first root,
            // then offer to unpin it.
            if (CanGoBack())
                GoBack();
            else if (Roots.FirstOrDefault() is { } first)
                NavigateTo(first.FullPath);

            // The offer is not awaited so navigation finishes first; the dialog then shows over
            // the folder moved to.
            _ = OfferToUnpinMissingCommand.ExecuteAsync(favorite);
            return;
        }

        // Any other gone folder simply falls back to the first root; with no roots at all the view
        // stays put.
        if (Roots.FirstOrDefault() is { } other)
            NavigateTo(other.FullPath);
    }

    private void SyncRoots()
    {
        IReadOnlyList<RootLocation> roots = _specialFolders.Roots;
        HashSet<string> keepPaths = roots.Select(root => root.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Removing from the end keeps the indexes still to be visited valid.
        for (int i = Roots.Count - 1; i >= 0; i--)
        {
            if (!keepPaths.Contains(Roots[i].FullPath))
                Roots.RemoveAt(i);
        }

        // After this pass Roots matches roots position for position: each root is moved to its
        // index, or created there if new.
        for (int i = 0; i < roots.Count; i++)
        {
            int existing = IndexOfRoot(roots[i].FullPath);
            if (existing == i)
                continue;

            if (existing >= 0)
                Roots.Move(existing, i);
            else
                Roots.Insert(i, CreateRootNode(roots, i));
        }

        // After inserting any new roots so this loop is in sync with Roots.
        for (int i = 0; i < roots.Count; i++)
            Roots[i].IsMissing = roots[i].IsMissing;

        OnFavoritesStateChanged();

        if (CurrentPath is { } path)
            SyncTreeSelection(path);
    }

    // The part of the tree a root sits in; a change of part starts a new section.
    private static int Section(RootLocation root) => root.Kind switch
    {
        RootLocationKind.MtpChild => 2,
        _ when root.IsDriveOrVolume => 1,
        _ => 0,
    };

    private int IndexOfRoot(string path)
    {
        for (int i = 0; i < Roots.Count; i++)
        {
            if (string.Equals(Roots[i].FullPath, path, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    private void WatchFolder(string path)
    {
        _folderWatch?.Dispose();
        _folderWatch = null;

        // Where there is a UI thread, the watcher is set up off it; _watchVersion lets a
        // slow setup give up once another folder has been opened since.
        int version = ++_watchVersion;
        // Without a UI context the watcher is made on the calling thread and there is no race to
        // guard against.
        if (_uiContext == null)
        {
            _folderWatch = _fileSystem.WatchFolder(path, ProcessFolderChangeQueue);
            return;
        }

        TimeSpan setUpTook = TimeSpan.Zero;
        Task.Run(() =>
        {
            long start = Stopwatch.GetTimestamp();
            IDisposable watch = _fileSystem.WatchFolder(path, ProcessFolderChangeQueue);
            setUpTook = Stopwatch.GetElapsedTime(start);
            return watch;
        }).ContinueWith(task =>
        {
            // A watcher that started for a folder already left behind is handed to
            // StartFolderWatch with its version, which can then drop it.
            if (task.IsCompletedSuccessfully)
                RunOnUiThreadOrDefault(watch => StartFolderWatch(path, version, (IDisposable)watch!), task.Result);
            else
                System.Diagnostics.Trace.WriteLine($"Folder watching for {path} could not start: {task.Exception}");

            // Only for diagnostics under a debugger: measures how long the UI thread takes to pick
            // up posted work.
            if (CanCancelFolderScan && System.Diagnostics.Debugger.IsAttached)
            {
                long start = Stopwatch.GetTimestamp();
                RunOnUiThreadOrDefault(_ => {}, null);
                System.Diagnostics.Debug.WriteLine($"Waited {Stopwatch.GetElapsedTime(start)} for the UI thread. Folder watch needed {setUpTook}.");
            }
        }, TaskScheduler.Default);
    }

    private void OnUiThread(Action action)
    {
        if (_uiContext is null)
            action();
        else
            _uiContext.Post(_ => action(), null);
    }

    private async Task ApplyFolderChangesAsync(string path)
    {
        if (path != CurrentPath)
            return;

        // A change arriving during a load is remembered and merged once the listing is complete,
        // rather than merged into a half-filled list.
        if (FileList.IsLoading)
        {
            _mergeAfterLoad = path;
            return;
        }

        // While another operation runs, the change is only flagged so it is applied afterwards
        // instead of racing that operation.
        if (IsBusy)
        {
            _folderChangedWhileBusy = true;
            return;
        }

        await FileList.MergeChangesAsync();

        // The open folder's own node in the tree, wherever it's loaded, re-reads its
        // children too.
        foreach (FolderNodeViewModel node in Roots.SelectMany(root => root.LoadedDescendants())
            .Where(node => string.Equals(node.FullPath, path, StringComparison.OrdinalIgnoreCase)))
        {
            await node.ReloadChildrenAsync();
        }
    }

    private void SyncTreeSelection(string path)
    {
        FolderNodeViewModel? node =
            Roots.FirstOrDefault(n => string.Equals(n.FullPath, path, StringComparison.OrdinalIgnoreCase))
            ?? Roots.SelectMany(root => root.LoadedDescendants())
                .FirstOrDefault(n => string.Equals(n.FullPath, path, StringComparison.OrdinalIgnoreCase));

        // The flag lets the SelectedFolder change handler tell this sync apart from a user click,
        // so it doesn't navigate again.
        _isSyncingTreeSelection = true;
        SelectedFolder = node;
        _isSyncingTreeSelection = false;
    }

    private static string? GetParent(string? path)
    {
        if (path is null)
            return null;

        // Trimming first makes "C:\a\b\" give "C:\a" rather than "C:\a\b"; a root such as "C:\"
        // has no parent and gives null.
        string? parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));
        return !string.IsNullOrEmpty(parent) ? parent : null;
    }

    public PreviewPaneViewModel QuickLook { get; }

    // ---------------------------- Undo + rename ----------------------------

    // The stack of reversible actions is this window's, held in memory.

    /// <summary>Whether the last of this window's operations can still be reversed.</summary>
    public bool CanUndo => _undo.CanUndo;

    /// <summary>Whether an undone operation can still be re-done.</summary>
    public bool CanRedo => _undo.CanRedo;

    /// <summary>Whether <see cref="BeginRenameCommand"/> has anything to act on (an inline edit, or a run).</summary>
    public bool CanRename =>
        FileList.SelectedItems is { Count: 1 }
        || (FileList.SelectedItems.Count > 1 && !IsInTrash);

    public string RenameLabel => MenuWording.Rename(FileList.SelectedItems.Count);

    public string RenameWords => MenuWording.RenameItems(FileList.SelectedItems.Count);

    /// <summary>The Edit menu item's header, naming what undoing would do (or just "Undo" when there's nothing to undo).</summary>
    public string UndoText => _undo.Peek is { } step ? "Undo " + step.Name : "Undo";

    /// <summary>The Edit menu item's header, naming what re-doing would do (or just "Redo" when there's nothing undone).</summary>
    public string RedoText => _undo.PeekRedo is { } step ? "Redo " + step.Step.Name : "Redo";

    [RelayCommand]
    private void ToggleQuickLook()
    {
        if (QuickLook.IsOpen)
            QuickLook.IsOpen = false;
        else if (FileList.HasSelection)
            QuickLook.IsOpen = true;
    }

    [RelayCommand]
    private void BeginRename(FileItemViewModel? item = null)
    {
        // Any run left from an earlier, unfinished edit is forgotten before a new edit begins.
        _renamingMany = null;

        // No item named and a run selected: rename them together. A caller that names
        // an item (a single-click edit, renaming the item just created) means just that one.
        if (item is null && FileList.SelectedItems.Count > 1 && CanRename && !IsBusy)
        {
            List<FileItemViewModel> run = SelectedInListOrder();

            if (RenamesManyInWindow)
            {
                _ = RenameInWindowAsync(run);
                return;
            }

            _renamingMany = [.. run.Select(RenameSource.For)];
            item = run[0];
        }

        // Called with no item and one selected item, that item is edited; with none selected
        // nothing happens.
        item ??= FileList.SelectedItems is [var single] ? single : null;

        if (item is null || IsBusy)
            return;

        // Only one inline edit is open at a time.
        foreach (FileItemViewModel other in FileList.Items.Where(i => i.IsRenaming))
            other.IsRenaming = false;

        item.EditName = item.Name;
        item.IsRenaming = true;
    }

    /// <summary>
    /// Commits an inline edit, or renames the run the edit was begun for. On failure an
    /// error is shown.
    /// </summary>
    public async Task CommitRenameAsync(FileItemViewModel item)
    {
        if (!item.IsRenaming)
            return;

        item.IsRenaming = false;
        IReadOnlyList<RenameSource>? run = _renamingMany;
        _renamingMany = null;

        string newName = item.EditName.Trim();
        // An unchanged or blank name is a quiet cancel, not an error.
        if (newName == item.Name || newName.Length == 0)
            return;

        // Renaming a run: the name typed first, the rest its own name plus a number.
        if (run is not null && run.Any(source => string.Equals(source.Path, item.FullPath, StringComparison.OrdinalIgnoreCase)))
        {
            IReadOnlyList<string> names = RenameMany.Numbered(newName, RenameSource.For(item), run, IsTaken);
            if (RenameMany.Problem(run, names, IsTaken) is { } problem)
                ShowError(problem);
            else
                await RenameManyAsync(run, names);
            return;
        }

        try
        {
            string newPath = await _fileOperations.RenameAsync(item.FullPath, newName);
            // The recorded step uses the path the rename actually produced, which undo moves back
            // from.
            _undo.Record(new RenamedStep(item.FullPath, newPath));
            OnUndoChanged();
            ClearStatus();
            await RefreshFoldersAsync([Path.GetDirectoryName(newPath)!], [newPath]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ShowError(ex.Message);
        }
    }

    public void CancelRename(FileItemViewModel item)
    {
        item.IsRenaming = false;
        _renamingMany = null;
    }

    /// <summary>The selected items, in the folder's own order.</summary>
    private List<FileItemViewModel> SelectedInListOrder()
    {
        HashSet<FileItemViewModel> selected = [.. FileList.SelectedItems];
        return [.. FileList.Items.Where(selected.Contains)];
    }

    /// <summary>Whether some item in the folder already has that path.</summary>
    private bool IsTaken(string path) =>
        FileList.Items.Any(item => string.Equals(item.FullPath, path, StringComparison.OrdinalIgnoreCase));

    private async Task RenameInWindowAsync(IReadOnlyList<FileItemViewModel> items)
    {
        List<RenameSource> sources = [.. items.Select(RenameSource.For)];
        var window = new RenameItemsViewModel(sources, IsTaken);
        await _dialogs.RenameItemsAsync(window);

        if (window.Result is { } names)
            await RenameManyAsync(sources, names);
    }

    /// <summary>
    /// Renames each source to its new name, in an order that never renames onto a name still
    /// held, and records it as one undo step. A failure part-way puts back what it can;
    /// whatever stays renamed is recorded for Undo and reported.
    /// </summary>
    private async Task RenameManyAsync(
        IReadOnlyList<RenameSource> sources,
        IReadOnlyList<string> names)
    {
        // Order may add temporary hops so a swap such as a→b, b→a goes through a free name; an
        // empty result means nothing changes.
        IReadOnlyList<RenameHop> hops = RenameMany.Order(sources, names);
        if (hops.Count == 0)
            return;

        IsBusy = true;
        ShowProgress("Renaming…");

        bool renamed = false;

        try
        {
            (Exception? failure, IReadOnlyList<RenameHop> left) = await RunHopsAsync(hops);

            // What an Undo would put back: everything on success, or on failure whatever
            // couldn't be put back already.
            if (failure is null)
            {
                _undo.Record(new RenamedManyStep(hops));
                renamed = true;
                ClearStatus();
            }
            else
            {
                // With nothing left renamed there is nothing to undo, so no step is recorded.
                if (left.Count > 0)
                    _undo.Record(new RenamedManyStep(left));

                ShowError(left.Count > 0
                    ? $"Couldn't rename every item: {failure.Message}{WhereAside(left)}"
                      + " Choose Undo to give the others their names back."
                    : $"Couldn't rename the items: {failure.Message} No name was changed.");
            }
        }
        finally
        {
            IsBusy = false;
            OnUndoChanged();
        }

        // Refresh either way; select the new names only if the rename went through.
        await RefreshFoldersAsync(
            [.. hops.Select(hop => Path.GetDirectoryName(hop.From)).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)],
            renamed ? [.. sources.Select((source, index) => Path.Combine(Path.GetDirectoryName(source.Path)!, names[index].Trim()))] : [.. sources.Select(s => s.Path)]);
    }

    /// <summary>
    /// Renames each hop, stopping at the first problem and putting back what was done.
    /// Returns the problem and whatever couldn't be put back, for an Undo to reverse.
    /// </summary>
    private async Task<(Exception? Failure, IReadOnlyList<RenameHop> Done)> RunHopsAsync(
        IReadOnlyList<RenameHop> hops)
    {
        // Only hops that succeeded are listed, so a put-back never renames something that never
        // moved.
        List<RenameHop> done = new(hops.Count);

        try
        {
            foreach (RenameHop hop in hops)
            {
                await _fileOperations.RenameAsync(hop.From, Path.GetFileName(hop.To));
                done.Add(hop);
            }

            return (null, []);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (e, await PutBackAsync(done));
        }
    }

    /// <summary>Where the items left under a temporary name are for now, for the error message.</summary>
    private static string WhereAside(IReadOnlyList<RenameHop> left)
    {
        // A temporary name another left hop moves on from is only a waypoint, so only the last
        // stop of each chain is reported as where an item now sits.
        List<RenameHop> asides = left.Where(hop => RenameMany.IsTemporary(hop.To))
            .Where(hop => !left.Any(other => string.Equals(other.From, hop.To, StringComparison.Ordinal)))
            .ToList();

        return asides.Count == 0 ? ""
            : " " + string.Join(" ", asides.Select(hop =>
                $"“{Path.GetFileName(hop.From)}” is at “{hop.To}” for now."));
    }

    /// <summary>
    /// Renames back what's been done, in reverse: each hop's target then holds its
    /// source, so reversed in order nothing takes a name that's still held. Returns
    /// what couldn't be put back.
    /// </summary>
    private async Task<IReadOnlyList<RenameHop>> PutBackAsync(IReadOnlyList<RenameHop> done)
    {
        for (int i = done.Count - 1; i >= 0; i--)
        {
            try
            {
                await _fileOperations.RenameAsync(done[i].To, Path.GetFileName(done[i].From));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Hop i failed to go back, so hops 0 through i are still renamed; an Undo reverses
                // those, later ones are already restored.
                return done.Take(i + 1).ToList();
            }
        }

        return [];
    }

    [RelayCommand(CanExecute = nameof(CanCreateHere))]
    private Task NewFolder() => CreateAsync(
        folder => _fileOperations.CreateFolderAsync(folder),
        isFolder: true);

    [RelayCommand(CanExecute = nameof(CanCreateHere))]
    private Task NewFile(NewFileType type) => CreateAsync(
        folder => _fileOperations.CreateFileAsync(folder, type ?? NewFileType.Text),
        isFolder: false);

    private async Task CreateAsync(Func<string, Task<string>> create, bool isFolder)
    {
        if (CurrentPath is null)
            return;

        try
        {
            string path = await create(CurrentPath);
            _undo.Record(new CreatedItemStep(path, isFolder));
            OnUndoChanged();

            await RefreshFoldersAsync([CurrentPath], [path]);

            // A newly created item goes straight into an inline rename, as the item named here
            // rather than any selected run.
            if (FileList.Items.FirstOrDefault(i => string.Equals(i.FullPath, path, StringComparison.OrdinalIgnoreCase)) is { } item)
                BeginRename(item);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanUndoNow))]
    private async Task Undo()
    {
        UndoStep? step = _undo.Pop();
        if (step is null)
            return;

        IsBusy = true;
        ShowProgress($"Undoing {step.Name.ToLowerInvariant()}…");

        try
        {
            IReadOnlyList<TrashedItem> newlyTrashed = step switch
            {
                CopiedStep copied => await UndoCopyAsync(copied),
                MovedStep move => await Done(UndoMovesAsync(move)),
                RenamedStep rename => await Done(_fileOperations.MoveItemAsync(rename.To, rename.From, null)),
                RenamedManyStep renamedMany => await Done(UndoRenamesAsync(renamedMany)),
                CreatedItemStep created => await _platform.MoveToTrashAsync([created.Path]),
                CompressedStep compressed => await _platform.MoveToTrashAsync([compressed.ZipPath]),
                ExtractedStep extracted => await _platform.MoveToTrashAsync([extracted.Path]),
                TrashedStep trashed => await Done(UndoTrashAsync(trashed)),
                ReplacedStep replaced => await UndoReplacedAsync(replaced),
                _ => Array.Empty<TrashedItem>(),
            };
            // Items the undo sent to the trash are passed on so Redo can bring them back.
            _undo.Undone(step, newlyTrashed);
            ClearStatus();
        }
        catch (PartlyDoneException e)
        {
            // A step partly undone still records the part that went through, so its Redo can
            // match.
            if (e.Done is not null)
                _undo.Undone(e.Done, e.DoneTrashed);

            // AfterProgress keeps only what the failed undo did not yet reverse, and the undo
            // stack decides whether that remainder stays undoable.
            bool keep = e.Left is null || _undo.KeepAfterFailedUndo(AfterProgress(e, e.Left));
            if (e.Above is { } above)
                _undo.Redone(above);

            ShowError(MenuWording.UndoFailed(false, step.Name, e.Message,
                e.Done is not null, !keep));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A replaced-item step is never kept after a plain failure; other steps may stay for
            // another try.
            bool keep = step is not ReplacedStep && _undo.KeepAfterFailedUndo(step);
            ShowError(MenuWording.UndoFailed(false, step.Name, ex.Message, false, !keep));
        }
        finally
        {
            IsBusy = false;
            OnUndoChanged();
        }

        // Folders are refreshed whether or not the undo succeeded, since a failure may still have
        // changed some of them.
        await RefreshFoldersAsync([.. step.AffectedFolders.Distinct(StringComparer.OrdinalIgnoreCase)], RestoredPaths(step));
    }
}
