using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace TorleVan.ViewModels;

/// <summary>
/// The main-window view model. Owns the sidebar tree and composes the window's commands; the active file listing
/// is the adjacent <see cref="FileListViewModel"/>.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCopyAsPathInMenu))]
    public partial bool IsOptionKeyDown { get; set; }

    [RelayCommand(CanExecute = nameof(CanCreateHere))]
    private Task Paste() => PasteIntoAsync(CurrentPath);

    // Nothing is made inside the trash, which is a view, not a real folder.
    private bool CanCompress() => CanChangeSelection() && !IsInTrash;

    [RelayCommand(CanExecute = nameof(CanCompress))]
    private async Task Compress()
    {
        var paths = SelectedPaths;
        // Trimming the trailing separator first makes a selected folder resolve to its parent:
        // "/a/b/" gives "/a", where the untrimmed path would give "/a/b". Only the first selected
        // item decides where the archive goes.
        var folder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(paths[0]))!;
        IsBusy = true;
        ShowProgress("Compressing " + Describe(paths) + "…");
        string? zip = null;
        try
        {
            // The count is capped at Total, so the last item shows "3 of 3" rather than "4 of 3".
            // A single item shows its name with no count.
            zip = await _fileOperations.CompressAsync(paths, folder, new Progress<FileOperationProgress>(p =>
                ShowProgress(p.Total > 1
                    ? $"Compressing \"{p.CurrentName}\" ({Math.Min(p.Completed + 1, p.Total)} of {p.Total})…"
                    : "Compressing \"" + p.CurrentName + "\"…")));
            // The step is recorded only once the archive exists, so a failed compress leaves
            // nothing to undo.
            _undo.Record(new CompressedStep(zip));
            OnUndoChanged();
            ClearStatus();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowError("Couldn't compress " + Describe(paths) + ": " + e.Message);
        }
        finally { IsBusy = false; }
        // This refresh runs after success and after a handled failure alike. It asks for the new
        // archive to be selected only when one was made.
        await RefreshFoldersAsync(new[] { folder }, zip is { } ? new[] { zip } : null);
    }

    [RelayCommand]
    private Task Extract(FileItemViewModel? zip)
        => (zip ?? FileList.SelectedItem) is { IsZip: true } first ? ExtractAsync(first) : Task.CompletedTask;

    private async Task ExtractAsync(FileItemViewModel zip)
    {
        // Extract has no CanExecute of its own, so this check keeps a second operation from
        // starting while one is running, and keeps the trash from having anything unpacked into it.
        if (IsBusy || IsInTrash) return;
        var folder = Path.GetDirectoryName(zip.FullPath)!;
        IsBusy = true;
        ShowProgress("Extracting \"" + zip.Name + "\"…");
        string? extracted = null;
        try
        {
            extracted = await _fileOperations.ExtractAsync(zip.FullPath, new Progress<FileOperationProgress>(p =>
                ShowProgress($"Extracting \"{zip.Name}\" ({Math.Min(p.Completed + 1, Math.Max(p.Total, 1))} of {p.Total})…")));
            _undo.Record(new ExtractedStep(extracted));
            OnUndoChanged();
            ClearStatus();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowError(e.Message);
        }
        finally { IsBusy = false; }
        // As with Compress, the refresh happens whatever the outcome. The extracted result is
        // selected only if extraction returned one.
        await RefreshFoldersAsync(new[] { folder }, extracted is { } ? new[] { extracted } : null);
    }

    // ----- Trash & Finder actions -----

    /// <summary>Whether the displayed folder is the platform trash or lies inside it.</summary>
    public bool IsInTrash => CurrentPath is { } path && IsTrash(path);

    private bool IsTrash(string path)
    {
        var trash = _specialFolders.TrashPath;
        // With no platform trash path, nothing counts as trash, not even a Recycle Bin path.
        return trash != null
            && (string.Equals(Normalized(path), Normalized(trash), StringComparison.OrdinalIgnoreCase)
                || IsInside(path, trash)
                || path.Replace('\\', '/').Contains("/$Recycle.Bin/", StringComparison.OrdinalIgnoreCase)
                || VolumeTrashItem().IsMatch(path));
    }

    /// <summary>
    /// This matches items inside a per-volume trash, such as "/media/x/.Trash-1000/files/a" or
    /// "/media/x/.Trash/1000/files". The match is on '/' paths only.
    /// </summary>
    [GeneratedRegex(@"/\.Trash(-\d+|/\d+)/files(/|$)")]
    private static partial Regex VolumeTrashItem();

    /// <summary>The trash location's display name (Finder's "Trash" on macOS, Recycle Bin on Windows).</summary>
    public string TrashName => _specialFolders.Roots
        .FirstOrDefault(root => root.Kind == RootLocationKind.Trash)?.DisplayName ?? "Trash";

    /// <summary>Finder's Empty-Trash label, using the platform trash's own name.</summary>
    public string EmptyTrashText => MenuWording.EmptyTrash(TrashName);

    /// <summary>Whether the selection can be put back to where it came from (items whose origin is unknown can't).</summary>
    public bool CanRestore => IsInTrash && FileList.SelectedItems is { Count: > 0 } selection
        && selection.All(item => item.OriginalPath != null);

    /// <summary>The Delete key's command: Put Back inside the Mac trash, Move to Trash everywhere else.</summary>
    public IAsyncRelayCommand DeleteKeyCommand => IsMacTrash && IsInTrash ? RestoreCommand : DeleteCommand;
    /// <summary>
    /// This is null outside the Mac trash, so a binding must allow for no command.
    /// </summary>
    public IAsyncRelayCommand DeleteImmediatelyKeyCommand => IsMacTrash && IsInTrash ? DeleteCommand : null!;

    /// <summary>Moves the selection back out of the trash, to the folders recorded when each was trashed.</summary>
    [RelayCommand]
    private async Task Restore()
    {
        // Unlike CanRestore, this doesn't refuse a selection with unknown origins. That case is
        // reported below rather than silently ignored.
        if (IsBusy || !IsInTrash || FileList.SelectedItems.Count == 0)
            return;
        if (!CanRestore)
        {
            // The message gets the count of items with no recorded origin and the selection size,
            // e.g. 2 of 5.
            StatusMessage = MenuWording.PutBackUnknown(FileList.SelectedItems.Count(item => item.OriginalPath == null),
                FileList.SelectedItems.Count, TrashName);
            IsStatusError = false;
            return;
        }
        // The selection is copied before the await, because the listing can change while the
        // restore runs.
        var items = FileList.SelectedItems.ToList();
        IsBusy = true;
        ShowProgress(MenuWording.Restoring(items.Count == 1 ? "\"" + items[0].Name + "\"" : $"{items.Count} items"));
        try
        {
            await _platform.RestoreFromTrashAsync(items.Select(item => new TrashedItem(
                item.OriginalPath!, item.FullPath, item.Modified)).ToArray());
            // Items that were put back are dropped from the undo history, so a later Undo doesn't
            // act on files that are no longer in the trash.
            _undo.ForgetTrashed([.. items.Select(item => item.OriginalPath!)]);
            OnUndoChanged();
            ClearStatus();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowError(e.Message);
        }
        finally { IsBusy = false; }
        // This refreshes each distinct origin folder and the trash view itself. Items without a
        // parent folder are skipped.
        await RefreshFoldersAsync([.. items.Select(item => Path.GetDirectoryName(item.OriginalPath))
            .OfType<string>().Distinct(), CurrentPath!], null);
    }

    /// <summary>Finder's Empty Trash (⇧⌘⌫): asks first, then erases the platform trash's contents for good.</summary>
    [RelayCommand(CanExecute = nameof(CanEmptyTrash))]
    private async Task EmptyTrash()
    {
        var trash = _specialFolders.TrashPath;
        if (trash == null)
            return;
        IReadOnlyList<FileSystemEntry> entries;
        try
        {
            entries = await _fileSystem.GetEntriesAsync(trash, includeHidden: true);
        }
        catch (UnauthorizedAccessException)
        {
            ShowError("TorleVan needs Full Disk Access to empty the " + TrashName + ".");
            _dialogs.ShowFullDiskAccess();
            return;
        }
        catch (IOException e)
        {
            ShowError(e.Message);
            return;
        }
        // The macOS .DS_Store index doesn't count as contents, so a trash holding only that file
        // is reported as empty.
        var items = entries.Where(item => item.Name != ".DS_Store").ToList();
        if (items.Count == 0)
        {
            StatusMessage = "The " + TrashName + " is empty.";
            IsStatusError = false;
            return;
        }
        // N0 groups thousands, so 1234 entries read "1,234 items". A single entry reads "item".
        var detail = items.Count == 1 ? "item" : $"{items.Count:N0} items";
        var confirm = new Confirmation("Empty " + TrashName,
            $"Are you sure you want to permanently erase the {detail} in the {TrashName}? You can't undo this action.",
            "Empty " + TrashName, true);
        if (!await _dialogs.ConfirmAsync(confirm))
            return;

        IsBusy = true;
        ShowProgress("Emptying the " + TrashName + "…");
        try
        {
            await _platform.EmptyTrashAsync();
            // Emptying removes whatever undone steps had left in the trash, so the history forgets
            // them.
            _undo.ForgetUndoneInTrash();
            OnUndoChanged();
            ClearStatus();
        }
        catch (UnauthorizedAccessException)
        {
            ShowError("TorleVan needs Full Disk Access to empty the " + TrashName + ".");
        }
        catch (IOException e)
        {
            ShowError(e.Message);
        }
        finally { IsBusy = false; }
        // This runs after a failure too, so the trash view shows what actually remains.
        await RefreshFoldersAsync(new[] { trash }, null);
    }

    /// <summary>
    /// Empty Trash is disabled while busy, and while the displayed trash reads as empty.
    /// </summary>
    private bool CanEmptyTrash() => _specialFolders.TrashPath != null && !IsBusy && !_openTrashIsEmpty;

    /// <summary>
    /// Remembers whether the displayed trash folder holds nothing but the macOS `.DS_Store` index, so Empty Trash
    /// is disabled while the trash reads as empty.
    /// </summary>
    private async Task CheckOpenTrashEmptyAsync()
    {
        // Each call takes a new generation number. A call that is overtaken during its await drops
        // its result.
        var check = ++_trashCheck;
        var wasEmpty = _openTrashIsEmpty;
        // The flag is cleared before any await, so Empty Trash stays enabled while the check is in
        // progress.
        _openTrashIsEmpty = false;
        var trash = _specialFolders.TrashPath;
        // The listing counts as evidence only when it shows the trash itself, fully loaded,
        // without an error and without a search filter.
        var empty = trash != null
            && CurrentPath is { } current
            && string.Equals(Normalized(current), Normalized(trash), StringComparison.OrdinalIgnoreCase)
            && FileList.CurrentPath == current && !FileList.IsLoading
            && FileList.LoadError == null && !FileList.IsSearchActive
            && FileList.Items.All(item => item.Name == ".DS_Store");
        // With Show Hidden Items on, the listing shows everything the folder holds. With it off, hidden items
        // are missing from the listing, so the folder itself is enumerated.
        if (empty && !FileList.Options.ShowHiddenItems)
        {
            try
            {
                empty = (await _fileSystem.GetEntriesAsync(trash!, includeHidden: true))
                    .All(entry => entry.Name == ".DS_Store");
            }
            catch (Exception)
            {
                // A failed enumeration proves nothing: leave Empty Trash enabled, where the command reads the
                // real contents.
                empty = false;
            }
            // A change of folder or a new load during the enumeration outranks this check's answer.
            if (check != _trashCheck) return;
        }
        _openTrashIsEmpty = empty;
        // The command is notified only when the state may have flipped, meaning it was empty
        // before or is empty now.
        if (wasEmpty || empty)
            EmptyTrashCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Erases items that are already in the trash, permanently, after its own confirmation, since the action
    /// can't be undone.
    /// </summary>
    private async Task DeleteImmediatelyAsync(IReadOnlyList<string> paths)
    {
        var confirm = new Confirmation("Delete Immediately",
            "Are you sure you want to delete " + (paths.Count == 1 ? Describe(paths) : $"these {paths.Count:N0} items")
            + " immediately? You can't undo this action.",
            "Delete", true);
        if (!await _dialogs.ConfirmAsync(confirm))
            return;
        // The current folder is added so the view being looked at refreshes even when it isn't a
        // parent of the deleted items.
        var parents = paths.Select(Path.GetDirectoryName).Append(CurrentPath).OfType<string>()
            .Distinct().ToList();
        // The freedesktop trash keeps each item's .trashinfo; it goes with the item.
        var infos = paths.Where(path => OperatingSystem.IsLinux() && Path.GetFileName(Path.GetDirectoryName(path)) == "files")
            .Select(TrashedItem.FreedesktopInfoPath);
        await DeletePermanentlyAsync([.. paths, .. infos], "Deleting " + Describe(paths) + "…", parents);
    }

    /// <summary>
    /// The destructive core of <see cref="DeleteImmediatelyAsync"/>: deletes and refreshes, surfacing a failure
    /// in the bottom bar.
    /// </summary>
    private async Task DeletePermanentlyAsync(IReadOnlyList<string> paths, string progress,
        IReadOnlyCollection<string> folders)
    {
        IsBusy = true;
        ShowProgress(progress);
        try
        {
            await _fileOperations.DeletePermanentlyAsync(paths);
            ClearStatus();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowError(e.Message);
        }
        finally { IsBusy = false; }
        await RefreshFoldersAsync(folders, null);
    }

    /// <summary>
    /// Moves the selection to the trash — Move to Trash (⌘⌫). A selection already in the trash is deleted
    /// immediately; items that can't go to the trash are deleted for good after a confirmation, while the rest
    /// of the selection still goes to the trash.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangeSelection))]
    private async Task Delete()
    {
        var paths = SelectedPaths;
        // A selection lying entirely in trash goes straight to permanent deletion. Moving it to
        // the trash again would change nothing.
        if (paths.All(IsTrash))
        {
            await DeleteImmediatelyAsync(paths);
            return;
        }
        // Parents are taken from the full selection before it is split, so both the permanent
        // delete and the trash move refresh every affected folder.
        var parents = paths.Select(Path.GetDirectoryName).OfType<string>().Distinct().ToList();
        ShowProgress($"Moving {Describe(paths)} to the {TrashName}…");
        // Classification touches disks, so it runs off the UI thread.
        var forGood = await Task.Run(() => paths.Where(path => !_platform.CanMoveToTrash(path)).ToList());
        if (forGood.Count > 0)
        {
            var confirmed = await _dialogs.ConfirmAsync(MenuWording.DeleteForGood(
                [.. forGood.Select(Path.GetFileName).OfType<string>()], TrashName));
            if (!confirmed)
            {
                ClearStatus();
                return;
            }
            // The items deleted for good are removed here, so they aren't also handed to the
            // trash.
            paths = paths.Except(forGood).ToList();
            await DeletePermanentlyAsync(forGood, "Deleting " + Describe(forGood) + "…", parents);
        }
        if (paths.Count > 0)
        {
            await TrashWithUndoAsync(paths);
            // The refresh follows the trash move whether it succeeded or failed.
            await RefreshFoldersAsync(parents, null);
        }
    }

    /// <summary>
    /// The undoable core of <see cref="Delete"/>: records what the platform reports it moved, so it can be undone.
    /// </summary>
    private async Task TrashWithUndoAsync(IReadOnlyList<string> paths)
    {
        IsBusy = true;
        ShowProgress($"Moving {Describe(paths)} to the {TrashName}…");
        try
        {
            // What gets recorded is the platform's report of what moved, not the requested paths.
            _undo.Record(new TrashedStep(await _platform.MoveToTrashAsync(paths)));
            OnUndoChanged();
            ClearStatus();
        }
        catch (OperationCanceledException)
        {
            // A cancelled move isn't an error, so only the progress text is cleared.
            ClearStatus();
        }
        catch (TrashFailedException failed) when (failed.Trashed.Count > 0)
        {
            // The items that did move stay recorded, so the trash offers the matching Undo.
            _undo.Record(new TrashedStep(failed.Trashed));
            OnUndoChanged();
            ShowError(failed.Message);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                   or System.ComponentModel.Win32Exception)
        {
            ShowError(e.Message);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ShowProperties()
    {
        if (FileList.HasSelection)
            await ShowPropertiesForAsync(SelectedPaths);
        else if (CurrentPath != null && CanShowProperties)
            await ShowPropertiesForAsync([CurrentPath]);
    }

    [RelayCommand]
    private void OpenInTerminal() => OpenTerminalAt(FileList.SelectedItems is [{ IsFolder: true } one] ? one.FullPath : CurrentPath);

    [RelayCommand]
    private void OpenContextFolderInTerminal() => OpenTerminalAt(ContextFolder?.FullPath);

    /// <summary>
    /// Launches the platform terminal at the folder; ignored where the command doesn't apply (no folder, or the
    /// tag/trash pseudo-folders), surfacing a failure (no terminal app) in the bottom bar.
    /// </summary>
    private void OpenTerminalAt(string? folder)
    {
        if (folder == null || TagFolders.IsTagFolder(folder) || IsTrash(folder))
            return;
        try
        {
            ClearStatus();
            _platform.OpenTerminal(folder);
        }
        catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ShowError("Could not open a terminal: " + e.Message);
        }
    }

    public UpdateState? Updates { get; init; }

    /// <summary>Open the update dialog with the latest known release.</summary>
    [RelayCommand]
    private void ShowUpdate() => _dialogs.ShowUpdates(Updates?.Latest);

    /// <summary>Open the update dialog, which looks for the newest release.</summary>
    [RelayCommand]
    private void CheckForUpdates() => _dialogs.ShowUpdates();

    /// <summary>Open the current folder in a new window.</summary>
    [RelayCommand]
    private void NewWindow() { if (CurrentPath is { } path) _dialogs.OpenWindow(path); }

    /// <summary>Open this folder in a new window.</summary>
    [RelayCommand]
    private void OpenFolderInNewWindow(string path) => _dialogs.OpenWindow(path);

    /// <summary>Jumps to a special-folder location such as Home, Desktop, Documents or Downloads.</summary>
    [RelayCommand]
    private void GoToSpecialFolder(RootLocationKind kind)
    {
        if (_specialFolders.Roots.FirstOrDefault(root => root.Kind == kind) is { } root)
            NavigateTo(root.FullPath);
    }

    public bool HasSpecialFolder(RootLocationKind kind) => _specialFolders.Roots.Any(root => root.Kind == kind);

    [RelayCommand]
    private void OpenInNewWindow()
    {
        foreach (var item in FileList.SelectedItems.Where(item => item.IsFolder))
            _dialogs.OpenWindow(item.FullPath);
    }

    [RelayCommand]
    private void ShowPackageContents()
    {
        if (FileList.SelectedItems is [{ IsPackage: true } package])
            NavigateTo(package.FullPath);
    }

    /// <summary>
    /// Ejects a removable volume: the sidebar's own button passes the clicked row, the menu's `Eject` the one under
    /// the current folder. If this window is browsing the volume, it first moves to the first sidebar root.
    /// </summary>
    [RelayCommand]
    private async Task Eject(FolderNodeViewModel? volume)
    {
        // With no row passed, the ejectable root containing the current folder is used.
        volume ??= Roots.FirstOrDefault(root => root.IsEjectable
            && CurrentPath is { } current && IsOnVolume(current, root.FullPath));
        if (volume is not { IsEjectable: true })
            return;
        // The window first navigates to the first root, so it isn't left showing a folder on the
        // volume being removed.
        if (CurrentPath is { } current && IsOnVolume(current, volume.FullPath) && Roots.FirstOrDefault() is { } first)
            NavigateTo(first.FullPath);
        ShowProgress("Ejecting \"" + volume.Name + "\"…");
        try
        {
            await _platform.EjectAsync(volume.FullPath);
            ClearStatus();
        }
        catch (IOException e)
        {
            ShowError("\"" + volume.Name + "\" could not be ejected. " + e.Message);
        }
        // Reloads the sidebar locations, so an ejected device's row drops away.
        await _specialFolders.ReloadAsync();
    }

    /// <summary>Segment-boundary containment: a volume under a mount point that is a path prefix of another (Internal beside an ExFAT /Volumes/Internal HD) must not match it.</summary>
    private static bool IsOnVolume(string path, string volume) => PathText.IsSameOrInside(path, volume);

    [RelayCommand]
    private void OpenContextFolder()
    {
        if (ContextFolder is { } folder)
            NavigateTo(folder.FullPath);
    }

    [RelayCommand]
    private void OpenContextFolderInNewWindow()
    {
        if (ContextFolder is { } folder)
            _dialogs.OpenWindow(folder.FullPath);
    }

    /// <summary>Copy/Paste into the context folder on disk — off for a tag pseudo-folder or a trash row/selection.</summary>
    public bool IsContextFolderOnDisk => ContextFolder is { } folder
        && !folder.IsMissing && !TagFolders.IsTagFolder(folder.FullPath) && !IsTrash(folder.FullPath);

    [RelayCommand(CanExecute = nameof(IsContextFolderOnDisk))]
    private Task CopyContextFolder() => ContextFolder is { } folder
        ? _clipboard.CopyAsync([folder.FullPath]) : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanPasteIntoContextFolder))]
    private Task PasteIntoContextFolder() => PasteIntoAsync(ContextFolder?.FullPath);

    private bool CanPasteIntoContextFolder() => IsIdle() && IsContextFolderOnDisk;

    [RelayCommand]
    private async Task ShowContextFolderProperties()
    {
        if (ContextFolder is { } folder)
            await ShowPropertiesForAsync([folder.FullPath]);
    }

    [RelayCommand(CanExecute = nameof(CanCopyAsPath))]
    private Task CopyAsPath() => _clipboard.CopyPathsAsTextAsync(SelectedPaths);

    /// <summary>
    /// Outside the Mac trash, a selection that includes items with a recorded origin can't be
    /// copied as a path.
    /// </summary>
    private bool CanCopyAsPath() => FileList.HasSelection && (IsMacTrash || FileList.SelectedItems.All(item => item.OriginalPath is null));

    /// <summary>
    /// With Finder wording, the menu item appears only while Option is held. IsOptionKeyDown raises
    /// this property's change notification.
    /// </summary>
    public bool CanCopyAsPathInMenu => CanCopyAsPath() && (!MenuWording.IsFinder || IsOptionKeyDown);

    public string CopyAsPathHeader => MenuWording.CopyAsPath(FileList.SelectedItems.Select(item => item.Name).ToList());
    private bool CanCreateHere() => IsIdle() && CanCreateInFolder;

    /// <summary>
    /// True only for exactly one selected item, and that item is a zip.
    /// </summary>
    public bool CanExtract => FileList.SelectedItems is [{ IsZip: true } one] ? one.IsZip : false;
}
