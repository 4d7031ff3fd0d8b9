using System.IO;
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

public partial class MainViewModel
{
    private int _folderChangeQueued;

    /// <summary>Whether a folder is being read that could be stopped.</summary>
    private bool CanCancelFolderScan => FileList.IsLoading;

    /// <summary>Copies or moves what was dropped onto <paramref name="destination"/>, or tags it when that is a tag's list.</summary>
    public Task DropAsync(IReadOnlyList<string> paths, string destination, DropAction action) =>
        PerformDropAsync(action, paths, destination);

    /// <summary>
    /// The copy and move engine behind paste, duplicate and drop: asks about names already taken
    /// (never for a duplicate, whose copies take new names), puts what a Replace overwrites in the
    /// trash or aside, runs the transfer with its progress window, and records it for undo.
    /// </summary>
    /// <returns>Whether the transfer failed, and the sources that were transferred.</returns>
    private async Task<(bool Failed, IReadOnlyList<string> DoneSources)> TransferAsync(
        IReadOnlyList<string> sources, string destination, bool move = false, bool inPlace = false)
    {
        IsBusy = true;
        IReadOnlyList<(string From, string To)> done = [];
        IReadOnlyList<string>? partly = null;
        IReadOnlyList<TrashedItem> trashed = [];
        IReadOnlyList<SetAsideItem> setAside = [];
        string? error = null;
        using var cancellation = new CancellationTokenSource();
        var operation = new FileOperationViewModel(move, sources, destination, cancellation);
        try
        {
            NameConflictChoices? choices = inPlace
                ? NameConflictChoices.None
                : await AskAboutNameConflictsAsync(sources, destination, move);
            // No answer means the user stopped before anything happened.
            if (choices is null)
            {
                IsBusy = false;
                return (false, []);
            }

            // What a Replace overwrites goes to the trash, so undo can bring it back; what cannot
            // go there is set aside and removed only once the transfer has arrived, if the user
            // agrees to that before anything is transferred.
            var replacing = choices.Replaced;
            var forGood = replacing.Where(path => !_platform.CanMoveToTrash(path)).ToList();
            if (forGood.Count > 0 && !await _dialogs.ConfirmAsync(MenuWording.ReplaceForGood(
                    [.. forGood.Select(Path.GetFileName).OfType<string>()], TrashName)))
            {
                IsBusy = false;
                return (false, []);
            }
            trashed = await TrashForReplacingAsync([.. replacing.Except(forGood)]);
            setAside = await SetAsideForReplacingAsync(forGood);

            ShowProgress(operation.Title + "…");
            var work = _fileOperations.TransferAsync(sources, destination, move, choices,
                new Progress<FileOperationProgress>(operation.Update), cancellation.Token);
            _ = ShowProgressWindowLaterAsync(work, operation);
            // A pair for each item done, a merged folder's items one by one.
            done = [.. await work];
            ClearStatus();
        }
        catch (OperationCanceledException e)
        {
            // A stop keeps what was done; the rest is left as it was, but for an unfinished copy
            // that couldn't be removed, which is named.
            done = (e as FileOperationCanceledException)?.Completed ?? [];
            if ((e as FileOperationCanceledException)?.LeftBehind is { } left)
                ShowError(MenuWording.UnfinishedCopyLeft(move, Path.GetFileName(left)));
            else
                ClearStatus();
        }
        catch (FileOperationFailedException e)
        {
            done = e.Completed;
            partly = e.PartlyMoved;
            error = e.Message;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            error = e.Message;
        }
        finally
        {
            operation.Finish();
        }

        try
        {
            var (kept, note) = await KeepReplacedAsync(trashed, setAside, [.. done.Select(pair => pair.To)], partly);
            RecordTransfer(done, move, inPlace, kept, sources);
            OnUndoChanged();
            if (error is not null || note is not null)
                ShowError(Sentences(error, note));
        }
        finally
        {
            IsBusy = false;
        }

        IEnumerable<string> folders = move
            ? sources.Select(source => GetParent(source)).OfType<string>().Append(destination)
            : [destination];
        await RefreshFoldersAsync([.. folders.Distinct(StringComparer.OrdinalIgnoreCase)], [.. done.Select(pair => pair.To)]);
        return (error is not null, DoneSources(sources, done));
    }

    /// <summary>Connects to a server, remembers it among the recent ones and opens the folder it reached.</summary>
    private async Task ConnectAsync(ServerAddress address)
    {
        // One connection at a time; asking again while one is under way does nothing.
        if (_isConnecting)
            return;

        _isConnecting = true;
        ShowProgress($"Connecting to \"{address}\"…");
        try
        {
            string folder = await _platform.ConnectToServerAsync(address.Uri);
            RememberServer(address);
            ClearStatus();
            NavigateTo(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowError($"Couldn't connect to \"{address}\": {e.Message}");
        }
        finally
        {
            _isConnecting = false;
        }
    }

    /// <summary>
    /// Lets the user choose any application to open the file with: the system's own chooser where
    /// there is one, otherwise the applications that can open it, with a way to browse for another.
    /// </summary>
    private async Task OpenWithOtherAsync(FileItemViewModel file)
    {
        if (_platform.TryShowOpenWithDialog(file.FullPath))
            return;

        IReadOnlyList<ApplicationInfo> apps;
        try
        {
            apps = await _platform.GetApplicationsForAsync(file.FullPath);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The chooser still offers to browse when the list can't be read.
            apps = [];
        }

        var chooser = new ChooseApplicationViewModel(file.FullPath, apps, _dialogs.PickApplicationAsync);
        await _dialogs.ChooseApplicationAsync(chooser);
        if (chooser.ChosenApplication is not { } application)
            return;

        if (chooser.MakesDefault && _platform.CanSetDefaultApplication)
        {
            try
            {
                await _platform.SetDefaultApplicationAsync(file.FullPath, application);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The file still opens; only the default stays as it was.
                ShowError($"Couldn't make it the default for \"{file.Name}\": {e.Message}");
            }
        }
        OpenWith(file, application);
    }

    /// <summary>
    /// Called by the folder watch, on its own thread, for every change; a burst of changes is
    /// applied once, on the UI thread, to the folder then open.
    /// </summary>
    private void ProcessFolderChangeQueue()
    {
        if (Interlocked.Exchange(ref _folderChangeQueued, 1) == 1)
            return;

        OnUiThread(() =>
        {
            Interlocked.Exchange(ref _folderChangeQueued, 0);
            if (CurrentPath is { } path)
                _ = ApplyFolderChangesAsync(path);
        });
    }

    /// <summary>
    /// Keeps a watch set up off the UI thread, unless another folder was opened meanwhile or the
    /// window closed: that watch is stopped instead.
    /// </summary>
    private void StartFolderWatch(string path, int version, IDisposable watch)
    {
        if (version != _watchVersion || _isClosed || path != CurrentPath)
        {
            watch.Dispose();
            return;
        }

        _folderWatch?.Dispose();
        _folderWatch = watch;
    }

    /// <summary>Runs <paramref name="action"/> on the UI thread and waits for it; with no UI thread, here.</summary>
    private void RunOnUiThreadOrDefault(SendOrPostCallback action, object? state)
    {
        if (_uiContext is null)
            action(state);
        else
            _uiContext.Send(action, state);
    }
}
