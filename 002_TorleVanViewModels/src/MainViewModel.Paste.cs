using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

/// <summary>
/// The window: the folder tree on the left, the selected folder's files on
/// the right, and a text box for jumping to any typed path.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    private async Task PasteIntoAsync(string? destination)
    {
        // Tag lists and the trash are views, not real folders, so nothing is pasted into them.
        if (destination == null || IsBusy || TagFolders.IsTagFolder(destination) || IsTrash(destination))
        {
            return;
        }

        var (copying, isCut) = await _clipboard.GetAsync();
        if (copying.Count == 0)
        {
            return;
        }

        // A window that was already open may be pointing at a folder that
        // has since moved or gone — say so instead of failing silently.
        if (!await Task.Run(() => _fileSystem.DirectoryExists(destination)))
        {
            ShowError(
                $"“{Path.GetFileName(Path.TrimEndingDirectorySeparator(destination))}” can't be found. It may have been moved, renamed or deleted.");
            return;
        }

        // IsBusy is checked again because the await above lets another operation start.
        if (IsBusy)
        {
            return;     // something else started while we were checking
        }

        var (failed, done) = await TransferAsync(copying, destination, move: isCut);

        // Wrap up the cut: what did not move stays cut, unless the
        // transfer failed, which ends the cut as a whole.
        if (!isCut || done.Count == 0)
        {
            return;
        }

        // DoneSources returns the same strings it was given, so an ordinal match is enough to pick
        // out the sources that did not move. Those stay cut, so a second paste moves only the
        // rest.
        var stillThere = copying.Where(
            source => !done.Contains(source, StringComparer.Ordinal)).ToList();
        if (failed || stillThere.Count == 0)
        {
            await _clipboard.CompleteCutAsync();
        }
        else
        {
            await _clipboard.CutAsync(stillThere);
        }
    }

    private IReadOnlyList<string> DoneSources(
        IReadOnlyList<string> sources,
        IReadOnlyList<(string From, string To)> pairs)
    {
        // Linux file names are case-sensitive; elsewhere the file systems usually are not, so
        // "A.txt" and "a.txt" are one item there.
        var comparison = OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;

        var done = new List<string>();
        done.AddRange(sources.Where(
            source =>
            {
                var trimmed = Path.TrimEndingDirectorySeparator(source);
                // `&&` binds tighter than `||`. A source counts as done when a pair moved it as a
                // whole. It also counts when a pair moved something inside it and the folder
                // itself no longer exists, as when a folder was moved piece by piece and then
                // removed. A folder with something moved out of it that still exists is not done.
                return pairs.Any(pair => string.Equals(pair.From, trimmed, comparison))
                    || pairs.Any(pair => PathText.IsSameOrInside(pair.From, trimmed))
                        && !_fileSystem.DirectoryExists(trimmed);
            }));
        return done;
    }

    private async Task<NameConflictChoices?> AskAboutNameConflictsAsync(
        IReadOnlyList<string> sources,
        string destination,
        bool move)
    {
        // Finding conflicts walks the disk, so it runs off the calling thread.
        var conflicts = await Task.Run(
            () => _fileOperations.FindNameConflicts(sources, destination, move));
        if (conflicts.Count == 0)
        {
            return NameConflictChoices.None;
        }

        return await NameConflictResolver.ResolveAsync(
            conflicts,
            move,
            MenuWording.IsFinder,
            conflict => Task.Run(() => _fileOperations.FindNameConflictsInside(conflict)),
            question => _dialogs.AskNameConflictAsync(question));
    }

    /// <summary>
    /// Puts back the items a transfer's Replace moved into the trash, except
    /// those whose original path the transfer arrived at, and brings the
    /// set-aside folders back under their own names (or deletes those that
    /// were replaced). Returns the trashed items that stay and a note on
    /// what could not be put back.
    /// </summary>
    private async Task<(IReadOnlyList<TrashedItem> Kept, string? Note)> KeepReplacedAsync(
        IReadOnlyList<TrashedItem> replaced,
        IReadOnlyList<SetAsideItem> setAside,
        IReadOnlyList<string> arrived,
        IReadOnlyList<string>? partly = null)
    {
        var comparison = OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        string? note = null;
        // A trashed item whose original path the transfer arrived at has been replaced for good.
        // Putting it back would collide with the new item, so it stays in the trash and is
        // returned as kept.
        var kept = replaced.Where(
            item => arrived is not null &&
                arrived.Any(name => string.Equals(
                    name, item.OriginalPath, comparison))).ToList();
        if (replaced.Count > 0)
        {
            // Items are put back one at a time, so a single failure leaves only that item stuck
            // rather than all of them.
            var stuck = await PutBackAsync(replaced.Except(kept));
            if (stuck.Count > 0)
            {
                note = MenuWording.ReplacedLeftInTrash(
                    stuck.Count == 1 ? Path.GetFileName(stuck[0].OriginalPath) : null,
                    TrashName);
            }
        }
        var left = new List<SetAsideItem>();
        var leftReplaced = new List<SetAsideItem>();
        foreach (var item in setAside)
        {
            // Still a parent to something the transfer only partly
            // finished: it stays set aside.
            if (partly?.Any(folder => IsInside(folder, item.OriginalPath)) == true)
            {
                left.Add(item);
                continue;
            }
            // Something now sits at the original path, so the set-aside copy is the replaced one
            // and is deleted, not renamed back.
            var replacedNow = arrived.Contains(
                item.OriginalPath, StringComparer.Ordinal);
            try
            {
                if (replacedNow)
                {
                    await _fileOperations.DeletePermanentlyAsync([item.AsidePath]);
                    continue;
                }
                // Only the name changes, so the folder goes back to its own place beside the
                // arrived items.
                await _fileOperations.RenameAsync(
                    item.AsidePath, Path.GetFileName(item.OriginalPath));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                (replacedNow ? leftReplaced : left).Add(item);
            }
        }

        // Folders left set aside are reported before the replaced ones that could not be deleted.
        // The two go into separate sentences because the wording differs.
        foreach (var (stuckSet, isReplaced) in new[] { (left, false), (leftReplaced, true) })
        {
            if (stuckSet.Count == 0)
            {
                continue;
            }
            note = Sentences(note, MenuWording.ReplacedSetAside(
                stuckSet.Count == 1 ? Path.GetFileName(stuckSet[0].OriginalPath) : null,
                stuckSet.Count == 1 ? Path.GetFileName(stuckSet[0].AsidePath) : null,
                isReplaced));
        }
        return (kept, note);
    }

    /// <summary>
    /// Renames the folders a Replace is about to overwrite to a hidden
    /// set-aside name each, leaving the copy or move free to arrive with
    /// exactly the name it would take.
    /// </summary>
    private async Task<IReadOnlyList<SetAsideItem>> SetAsideForReplacingAsync(
        IReadOnlyList<string> paths)
    {
        var aside = new List<SetAsideItem>();
        foreach (var path in paths)
        {
            try
            {
                var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
                // The prefix is always 20 characters: ".replacing-", 8 hex digits and "-". With at
                // most 200 characters of the name, the result stays at 220 or fewer. The leading
                // dot hides it on Unix-like systems. The random part keeps two set-aside folders
                // from clashing.
                var prefix = ".replacing-" + Guid.NewGuid().ToString("N")[..8] + "-";
                // Keeps the new name within the usual 255-character limit
                // without cutting a surrogate pair in half.
                var keep = name.Length > 200 && char.IsHighSurrogate(name[199])
                    ? 199
                    : Math.Min(name.Length, 200);
                var asideName = prefix + name[..keep];
                var moved = await _fileOperations.RenameAsync(path, asideName);
                aside.Add(new SetAsideItem(path, moved));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Bring back what was already set aside; the message says
                // what could not be.
                var note = (await KeepReplacedAsync([], aside, [])).Note;
                if (note != null)
                {
                    throw new IOException(
                        Sentences(ex.Message, note),
                        ex);
                }
                // Nothing was left stuck, so the original exception goes on unchanged with its own
                // type and stack.
                throw;
            }
        }
        return aside;
    }

    private async Task<List<TrashedItem>> PutBackAsync(IEnumerable<TrashedItem> items)
    {
        var stuck = new List<TrashedItem>();
        foreach (var item in items)
        {
            try
            {
                await _platform.RestoreFromTrashAsync([item]);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                stuck.Add(item);
            }
        }
        return stuck;
    }

    private async Task<IReadOnlyList<TrashedItem>> TrashForReplacingAsync(
        IReadOnlyList<string> paths)
    {
        var trashed = new List<TrashedItem>();
        foreach (var path in paths)
        {
            try
            {
                // Paths go to the trash one by one so that on failure the list holds exactly those
                // already trashed.
                trashed.AddRange(await _platform.MoveToTrashAsync([path]));
            }
            catch (Exception ex)
            {
                // Some of them are already in the trash. Put those back
                // first; the note names any that would not go back.
                var stuck = await PutBackAsync(trashed);
                var note = stuck.Count == 0
                    ? null
                    : MenuWording.ReplacedLeftInTrash(
                        stuck.Count == 1 ? Path.GetFileName(stuck[0].OriginalPath) : null,
                        TrashName);
                if (note is not null &&
                    ex is IOException or UnauthorizedAccessException)
                {
                    throw new IOException(Sentences(ex.Message, note), ex);
                }
                // A cancellation becomes an IOException only when there are stuck items to report.
                // With nothing stuck it is rethrown as a cancellation.
                if (note is not null && ex is OperationCanceledException)
                {
                    throw new IOException(note, ex);
                }
                throw;
            }
        }
        return trashed;
    }

    /// <summary>
    /// Two sentences onto one line, joined by a space; either may be
    /// missing.
    /// </summary>
    private static string Sentences(string? first, string? second) =>
        first == null ? second!
        : second == null ? first
        : first.TrimEnd() + " " + second;

    /// <summary>
    /// Records a finished copy or move so that it can be undone.
    /// </summary>
    private void RecordTransfer(
        IReadOnlyList<(string From, string To)> done,
        bool move,
        bool duplicate,
        IReadOnlyList<TrashedItem>? replaced = null,
        IReadOnlyList<string>? sources = null)
    {
        UndoStep? step = null;
        if (move)
        {
            // Onto itself is done too — nothing changed, so nothing to put
            // back later.
            var moved = done.Where(m => !string.Equals(m.From, m.To, StringComparison.Ordinal)).ToList();
            if (moved.Count > 0)
            {
                step = new MovedStep(moved)
                {
                    SourceFolders = [..(sources ?? [])
                        .Select(Path.TrimEndingDirectorySeparator)
                        .Select(Path.GetDirectoryName)
                        .OfType<string>()
                        .Distinct()],
                };
            }
        }
        else if (done.Count > 0)
        {
            // Undoing a copy only needs the new paths; the sources were never touched.
            step = new CopiedStep([..done.Select(item => item.To)])
            {
                IsDuplicate = duplicate,
            };
        }
        if (step is null)
        {
            return;
        }
        // Items trashed by a Replace are wrapped with the step, so undoing it can bring them back
        // too.
        _undo.Record(replaced is { Count: > 0 } ? new ReplacedStep(step, replaced) : step);
    }

    /// <summary>
    /// No progress window until the work has taken longer than
    /// <see cref="ProgressWindowDelay"/>.
    /// </summary>
    private async Task ShowProgressWindowLaterAsync(
        Task work, FileOperationViewModel operation)
    {
        if (ProgressWindowDelay > TimeSpan.Zero)
        {
            // WhenAny never throws, even when the work fails. The failure is left to whoever
            // awaits the work.
            await Task.WhenAny(work, Task.Delay(ProgressWindowDelay));
        }
        // Both are checked. The work may have completed, or the operation may report itself
        // finished, within the delay. Either way no window flashes up and closes.
        if (!work.IsCompleted && !operation.IsFinished)
        {
            _dialogs.ShowFileOperation(operation);
        }
    }

    private void OpenWith(FileItemViewModel file, string applicationPath)
    {
        try
        {
            ClearStatus();
            _platform.OpenWith(file.FullPath, applicationPath);
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            ShowError($"Could not open \"{file.Name}\": {ex.Message}");
        }
    }

    private async Task ShowPropertiesForAsync(IReadOnlyList<string> paths)
    {
        try
        {
            // Reading details may touch the disk, so it runs off the calling thread.
            var details = await Task.Run(() => PropertiesViewModel.ReadDetails(_fileSystem, paths));
            // A single cloud root also gets the provider's usage info.
            var cloud = paths.Count == 1
                && _specialFolders.CloudRootFor(paths[0]) is { } cloudRoot
                ? _specialFolders.CloudInfoFor(cloudRoot)
                : null;
            _dialogs.ShowProperties(new PropertiesViewModel(
                _fileSystem, details, _specialFolders, FileList.Types)
            {
                Cloud = cloud,
            });
            // The usage info loads after the dialog is open, so the dialog shows at once and fills
            // in later.
            cloud?.RefreshAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Reloads the tree and the current folder so anything made or moved
    /// shows up — only what's visible; a collapsed folder loads fresh when
    /// it's expanded.
    /// </summary>
    private async Task RefreshFoldersAsync(
        IReadOnlyCollection<string> folders,
        IReadOnlyCollection<string>? select = null)
    {
        // Paths are compared without case and without a trailing separator, so "/a/B/" and "/a/b"
        // are one folder.
        var changed = folders.Select(Path.TrimEndingDirectorySeparator)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        _specialFolders.RecheckFavorites();
        // Only nodes already loaded are reloaded. A collapsed folder reads its children fresh when
        // expanded.
        foreach (var node in Roots.SelectMany(root => root.LoadedDescendants())
                     .Where(n => changed.Contains(Path.TrimEndingDirectorySeparator(n.FullPath))))
        {
            await node.ReloadChildrenAsync();
        }

        // The current folder itself only if it's one of them, if a
        // search below it covers one of them, or if it is a tag list, which holds items from anywhere.
        if (CurrentPath is { } p &&
            (changed.Contains(Path.TrimEndingDirectorySeparator(p)) || IsInTagFolder ||
             FileList.IsSearchActive && changed.Any(folder => IsInside(folder, p))))
        {
            await FileList.LoadAsync(p, select);
        }
    }

    /// <summary>
    /// This holds only strictly below the folder: a path equal to the folder gives false. For
    /// example, "/a/b/c" is inside "/a/b", but "/a/bc" is not, because of the appended separator.
    /// </summary>
    private static bool IsInside(string path, string folder)
    {
        var normalizedPath = Normalized(path);
        var normalizedFolder = Normalized(folder);
        return normalizedPath.StartsWith(
            normalizedFolder + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalized(string path)
    {
        try
        {
            // Full paths resolve "." and ".." segments before the prefix test.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be made full is compared as it stands rather than failing the
            // caller.
            return path;
        }
    }

    private void OnFileListPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Applies a refresh that arrived while the folder was loading, once
        // it has finished and is still the folder it was reloading (see
        // _mergeAfterLoad).
        if (e.PropertyName == nameof(FileListViewModel.IsLoading)
            && !FileList.IsLoading
            && _mergeAfterLoad is { } mergingKey
            && mergingKey == CurrentPath)
        {
            // Cleared before the call so the same pending refresh is not applied twice.
            _mergeAfterLoad = null;
            // Not awaited, because a property-changed handler cannot wait.
            _ = ApplyFolderChangesAsync(mergingKey);
        }

        if (e.PropertyName == nameof(FileListViewModel.IsPermissionDenied))
        {
            OnPropertyChanged(nameof(CanShowFullDiskAccess));
        }

        if (e.PropertyName is nameof(FileListViewModel.LoadError)
                            or nameof(FileListViewModel.IsPermissionDenied))
        {
            OnPropertyChanged(nameof(CanCreateInFolder));
            NewFolderCommand.NotifyCanExecuteChanged();
            NewFileCommand.NotifyCanExecuteChanged();
            PasteCommand.NotifyCanExecuteChanged();
        }
        if (e.PropertyName is nameof(FileListViewModel.EmptyMessage)
                            or nameof(FileListViewModel.ItemCountText))
        {
            CheckOpenTrashEmptyAsync();
        }

        if (e.PropertyName is nameof(FileListViewModel.IsSearchActive)
            or nameof(FileListViewModel.CurrentPath))
        {
            OnLocationStateChanged();
        }

        if (e.PropertyName == nameof(FileListViewModel.SearchInContents))
        {
            OnPropertyChanged(nameof(SearchPlaceholder));
        }

        // Everything below depends only on the selection.
        if (e.PropertyName != nameof(FileListViewModel.SelectedItems))
        {
            return;
        }

        OnPropertyChanged(nameof(CanOpenWith));
        OnPropertyChanged(nameof(CanExtract));
        OnPropertyChanged(nameof(CanRestore));
        OnPropertyChanged(nameof(CanOpenInNewWindow));
        OnPropertyChanged(nameof(CanOpenInTerminal));
        OnPropertyChanged(nameof(CanAskAboutSelectedFolder));
        OnPropertyChanged(nameof(CanShowProperties));
        OnPropertyChanged(nameof(CanShowPackageContents));
        OnPropertyChanged(nameof(CanRename));
        OnPropertyChanged(nameof(RenameLabel));
        OnPropertyChanged(nameof(RenameWords));
        OnPropertyChanged(nameof(CanCopyAsPathInMenu));
        OnPropertyChanged(nameof(CopyAsPathHeader));
        OnFavoritesStateChanged();
        OnTagSelectionChanged();
        OnLocationStateChanged();
        Preview.ShowAsync(FileList.SelectedItems);
        QuickLook.ShowAsync(FileList.SelectedItems);
        OpenSelectedCommand.NotifyCanExecuteChanged();
        CutCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
        CopyAsPathCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        CompressCommand.NotifyCanExecuteChanged();
    }

    public bool CanShowFullDiskAccess =>
        FileList.IsPermissionDenied && !_platform.HasFullDiskAccess();

    [RelayCommand]
    private void ShowFullDiskAccess() => _dialogs.ShowFullDiskAccess();

    [RelayCommand]
    private void ShowAbout() => _dialogs.ShowAbout();

    [RelayCommand(CanExecute = nameof(CanAskAi))]
    private void ShowSettings() => _dialogs.ShowSettings();

    [RelayCommand]
    private void SendFeedback() => OpenLink(Feedback.NewIssue, "a browser");

    [RelayCommand]
    private void ReportProblem() => _dialogs.ShowReportProblem();

    [RelayCommand]
    private void EmailFeedback() => OpenLink(
        Feedback.EmailForThisApp(), "an email app");

    private void OpenLink(Uri link, string what)
    {
        try
        {
            _platform.OpenWithDefaultApplication(link.AbsoluteUri);
            // The status is cleared only when opening succeeded, so an earlier error stays until
            // then.
            ClearStatus();
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            ShowError(
                $"Couldn't open {what}. Write to feedback@support.example.");
        }
    }

    private string Describe(IReadOnlyList<string> paths)
    {
        if (paths.Count != 1)
        {
            return $"{paths.Count} items";
        }
        // Uses the name the list shows when the item is there, and otherwise the last part of the
        // path.
        return "\"" + (FileList.Items.FirstOrDefault(item => item.FullPath == paths[0])?.Name
            ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(paths[0]))) + "\"";
    }

    private void ShowProgress(string message)
    {
        StatusMessage = message;
        IsStatusError = false;
    }

    private void ShowError(string message)
    {
        // ShowError can be reached after the window closes, since transfers run on after it.
        if (_isClosed)
        {
            // A closed window has no status bar to show it in.
            _dialogs.ShowNotice(new Notice(
                MenuWording.ClosedWindowProblem,
                MenuWording.ClosedWindowProblemIn(CurrentFolderName, message)));
            return;
        }
        StatusMessage = message;
        IsStatusError = true;
    }

    private void ClearStatus()
    {
        StatusMessage = null;
        IsStatusError = false;
    }

    // —— Ask AI ——

    /// <summary>
    /// The services Ask AI uses; without them there is no Ask AI in this
    /// window.
    /// </summary>
    public AskAiServices? AskAi { get; init; }

    public bool CanAskAi => AskAi is not null;

    private AskPaneViewModel? _ask;

    /// <summary>
    /// The pane for this window, created when first asked for — never
    /// without Ask AI or after the window closes.
    /// </summary>
    public AskPaneViewModel? Ask
    {
        get
        {
            // The pane is made on first use and kept. It is never made after close, so a closed
            // window holds no pane and no handlers.
            if (_ask is null && AskAi is { } ai && !_isClosed)
            {
                _ask = new AskPaneViewModel(
                    ai, (what, where, provider) => ReviewWhatWillBeSentAsync(
                        what, where, provider), _clipboard.Service);
                _ask.ShowFolder(AskFolder, CurrentFolderName, AskWhyNot);
                _ask.FileChosen += (_, file) => SelectAskedFile(file);
                _ask.SettingsRequested += (_, _) => ShowSettings();
            }
            return _ask;
        }
    }

    [ObservableProperty]
    public partial bool ShowAskPane { get; set; }

    /// <summary>
    /// The folder the pane asks about — only a real one: not the trash,
    /// a volume's trash folder or a tag's list.
    /// </summary>
    private string? AskFolder
    {
        get
        {
            // Only rooted paths qualify, and the trash views and tag lists are ruled out.
            return CurrentPath is { } p && Path.IsPathRooted(p)
                && !IsInTrash && !IsInTagFolder && !IsInVolumeTrashes(p)
                ? p
                : null;
        }
    }

    /// <summary>
    /// Why the pane cannot ask about the current place, or null when it can.
    /// </summary>
    private string? AskWhyNot =>
        IsInTrash || CurrentPath is { } path && IsInVolumeTrashes(path)
            ? MenuWording.AskNotInTrash(TrashName)
        : IsInTagFolder
            ? MenuWording.AskNotInTagList
        : null;

    /// <summary>
    /// Asks the view to move focus to the file list.
    /// </summary>
    public event EventHandler? ListFocusRequested;

    [RelayCommand(CanExecute = nameof(CanAskAi))]
    private void ToggleAskPane()
    {
        // The pane can only be shown when Ask AI services exist. Without them it stays hidden.
        ShowAskPane = !ShowAskPane && CanAskAi;
        if (ShowAskPane)
        {
            AskFocusRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
