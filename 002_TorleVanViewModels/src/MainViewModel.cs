/*
 * Serves the main window's selection-based context actions. Computed properties read the file
 * list's current selection to decide which menu items apply, and commands open, cut or copy the
 * selected items. PrepareOpenWithAsync fills the Open With submenu in two steps: first with only
 * the "other application" chooser, then with the platform's application list once the lookup
 * returns, but only if that same single file is still selected. Each IsBusy change re-evaluates
 * the enabled state of the commands named on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private bool _openTrashIsEmpty = true;

    private int _trashCheck;

    private bool _previewBehindAsk;

    private readonly TorleVan.Core.Abstractions.IFileSystemService _fileSystem;
    private readonly TorleVan.Core.Abstractions.IPlatformService _platform;
    private readonly IThemeService _themeService;
    private readonly TorleVan.Core.Abstractions.ISettingsService _settingsService;
    private readonly SpecialFolders _specialFolders;
    private readonly TorleVan.Core.Abstractions.IFileOperationService _fileOperations;
    private readonly FileClipboard _clipboard;
    private readonly IDialogService _dialogs;
    private IDisposable? _folderWatch;
    private bool _folderChangedWhileBusy;
    private bool _isSyncingTreeSelection;

    private int _shownFolders;

    private string? _mergeAfterLoad;

    private int _checkingOpenFolder;

    private string? _openedFavorite;

    private int _watchVersion;

    private IReadOnlyList<RenameSource>? _renamingMany;

    public const int MaxRecentServers = 10;

    private bool _isAskingForServer;

    private bool _isConnecting;
    private bool _isClosed;
    private static long _restoreDeadline;
    private (string Path, int ShownFolders)? _restoring;

    [ObservableProperty]
    public partial IReadOnlyList<OpenWithEntry>? OpenWithEntries { get; private set; }

    /// <summary>
    /// Changing IsBusy raises CanExecuteChanged for each listed command and a change notification
    /// for CanDuplicate, so bound buttons and menu items re-query whether they are enabled.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PasteCommand), nameof(DeleteCommand), nameof(PasteIntoContextFolderCommand), nameof(UndoCommand), nameof(RedoCommand), nameof(NewFolderCommand), nameof(DuplicateCommand)), NotifyPropertyChangedFor(nameof(CanDuplicate))]
    public partial bool IsBusy { get; private set; }

    /// <summary>
    /// The folder the folder-level context-menu commands (Open,
    /// Copy, Paste, Properties) act on.
    /// </summary>
    [ObservableProperty]
    public partial FolderNodeViewModel? ContextFolder { get; set; }

    /// <summary>
    /// True only when exactly one item is selected and it is not a folder; the list pattern fails
    /// for zero or several items.
    /// </summary>
    public bool CanOpenWith => FileList.SelectedItems is [FileItemViewModel { IsFolder: false }];

    /// <summary>
    /// With a selection, only a single selected folder qualifies; with none, the current folder
    /// itself is the target unless it is the trash or a tag folder.
    /// </summary>
    public bool CanOpenInTerminal => FileList.HasSelection
        ? FileList.SelectedItems is [FileItemViewModel { IsFolder: true }]
        : !IsInTrash && !IsInTagFolder;

    /// <summary>
    /// A permission-denied load error still allows creating items here; any other load error
    /// disables it.
    /// </summary>
    public bool CanCreateInFolder => !IsInTrash && !IsInTagFolder && (FileList.LoadError is null || FileList.IsPermissionDenied);

    public bool CanShowProperties => FileList.HasSelection || (!IsInTrash && !IsInTagFolder);

    /// <summary>
    /// The count check is needed because All returns true on an empty sequence.
    /// </summary>
    public bool CanOpenInNewWindow => FileList.SelectedItems.Count > 0 && FileList.SelectedItems.All(item => item.IsFolder);

    public bool CanShowPackageContents => FileList.SelectedItems is [FileItemViewModel { IsPackage: true }];

    /// <summary>
    /// Materialised into a list so the clipboard call receives a fixed set of paths taken at the
    /// moment of the command.
    /// </summary>
    private IReadOnlyList<string> SelectedPaths => FileList.SelectedItems.Select(item => item.FullPath).ToList();

    private bool HasSelection() => FileList.HasSelection;

    private bool CanChangeSelection() => FileList.HasSelection && !IsBusy;

    private bool IsIdle() => !IsBusy;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void OpenSelected()
    {
        // A single selected item is opened whatever its kind; with several, folders are skipped
        // and each file is opened in turn.
        if (FileList.SelectedItems is [var item])
        {
            OpenItem(item);
        }
        else
        {
            foreach (var file in FileList.SelectedItems.Where(item => !item.IsFolder))
            {
                OpenItem(file);
            }
        }
    }

    public async Task PrepareOpenWithAsync()
    {
        if (FileList.SelectedItems is [{ IsFolder: false } file])
        {
            var chooser = new OpenWithEntry(
                MenuWording.OpenWithOther,
                new AsyncRelayCommand(() => OpenWithOtherAsync(file)),
                null);
            // The chooser is shown at once so the menu is usable before the application lookup
            // finishes.
            OpenWithEntries = [chooser];
            IReadOnlyList<ApplicationInfo> apps;
            try
            {
                apps = await _platform.GetApplicationsForAsync(file.FullPath);
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or
                System.ComponentModel.Win32Exception)
            {
                // On a lookup failure the submenu keeps just the chooser entry.
                return;
            }
            // The selection may change during the await; ReferenceEquals makes sure entries built
            // for one file are never shown for another, and an empty result leaves only the
            // chooser.
            if (apps.Count > 0 && FileList.SelectedItems is [var item] && ReferenceEquals(item, file))
            {
                var entries = new List<OpenWithEntry>();
                entries.AddRange(apps.Select(app => new OpenWithEntry(
                    app.IsDefault ? app.Name + " (default)" : app.Name,
                    new RelayCommand(() => OpenWith(file, app.Path)),
                    app.Icon)));
                // The chooser goes last; for example two apps, one default, give "A (default)",
                // "B", then the chooser.
                entries.Add(chooser);
                OpenWithEntries = entries.AsReadOnly();
            }
        }
        else
        {
            // With no selection, a folder, or several items selected, the submenu is emptied.
            OpenWithEntries = Array.Empty<OpenWithEntry>();
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task Cut() => _clipboard.CutAsync(SelectedPaths);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task Copy() => _clipboard.CopyAsync(SelectedPaths);
}
