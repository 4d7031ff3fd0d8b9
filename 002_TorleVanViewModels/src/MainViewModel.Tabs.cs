using System.ComponentModel;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>
/// The explorer window: two panes — a folder tree on the left and the folder's
/// files on the right — bound together so choosing a folder fills the list.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
  [RelayCommand(CanExecute = nameof(CanShowInEnclosingFolder))]
  private void ShowInEnclosingFolder()
  {
    // Checked again because the selection may have changed since CanExecute last ran. The first
    // selected item picks the folder; items from other folders, as in a search result, are left
    // out of what is selected there.
    if (!CanShowInEnclosingFolder || EnclosingFolder(FileList.SelectedItems[0].FullPath) is not { } folder)
      return;

    // Just the selection, not everything in the folder.
    var select = FileList.SelectedItems
      .Where(item => EnclosingFolder(item.FullPath) is { } enclosing && IsSameFolder(enclosing, folder))
      .Select(item => item.FullPath)
      .ToList();

    // The same folder, seen again ("Show Preview" and then "Show Text View"
    // on a file in the same place, say): the list is already the folder, so
    // load it again in place rather than navigating.
    if (CurrentPath is { } current && IsSameFolder(folder, current))
    {
      // The search is cleared so the items to select are not filtered out of the list.
      FileList.SearchText = string.Empty;
      // Started without awaiting; the load finishes on its own.
      FileList.LoadAsync(current, select);
      return;
    }

    NavigateTo(folder, select);
  }

  /// <summary>
  /// Shows a folder this window's pane was not at — one reached from another
  /// window's pane (show preview, new tab). Already showing it, the list is
  /// loaded again with the selection, without a new navigation.
  /// </summary>
  public void ShowFromOutside(string folder, IReadOnlyCollection<string> select)
  {
    if (CurrentPath is { } current && IsSameFolder(folder, current))
    {
      // With nothing to select there is nothing to change, and the pane keeps its search and
      // scroll.
      if (select.Count > 0)
      {
        FileList.SearchText = string.Empty;
        FileList.LoadAsync(current, select);
      }

      return;
    }

    NavigateTo(folder, select);
  }

  /// <summary>
  /// Whether this window is showing the folder — so another finds the one
  /// Show Preview is for rather than creating a window for it already open.
  /// </summary>
  public bool Shows(string folder) => CurrentPath is { } current && IsSameFolder(folder, current);

  /// <summary>
  /// Whether the window has not been used for anything yet — nothing to go
  /// back to, nothing searched for, nothing selected.
  /// </summary>
  public bool IsUntouched =>
    !GoBackCommand.CanExecute(null) &&
    !FileList.IsSearchActive &&
    !FileList.HasSelection;

  /// <summary>
  /// The folder holding a path, ignoring a trailing separator.
  /// </summary>
  private static string? EnclosingFolder(string path) =>
    Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));

  /// <summary>
  /// Whether two folder paths name the same folder, whether or not they were
  /// written the same way, ignoring case.
  /// </summary>
  private static bool IsSameFolder(string a, string b) =>
    string.Equals(Normalized(a), Normalized(b), StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Whether the selection can be copied beside itself: not while busy, not
  /// in a tag folder, and not in the trash.
  /// </summary>
  public bool CanDuplicate => !IsBusy && !IsInTagFolder &&
      FileList.HasSelection &&
      DuplicateFolder() is { } folder && !IsTrash(folder);

  /// <summary>
  /// The one folder selected files can be duplicated in place: every one of
  /// them in the same folder, and none of them a view item like a recycle
  /// bin entry — their files live elsewhere, so copying one beside itself
  /// would not be copying it.
  /// </summary>
  private string? DuplicateFolder()
  {
    // An item with an OriginalPath stands for a file stored somewhere else, so one such item rules
    // out duplicating the whole selection.
    if (FileList.SelectedItems.Any(item => item.OriginalPath is not null))
      return null;

    var folders = FileList.SelectedItems
      .Select(item => EnclosingFolder(item.FullPath))
      .ToList();

    // Callers check HasSelection first, so folders[0] exists. A root item has no enclosing folder
    // and gives null, which also rules it out.
    return folders[0] is { } folder && folders.All(other => other is not null && IsSameFolder(other, folder))
      ? folder
      : null;
  }

  /// <summary>
  /// Copies the selected items beside themselves — the Edit menu's Duplicate
  /// command, the copy engine's in-place Copy - names and all.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanDuplicate))]
  private async Task DuplicateAsync()
  {
    // CanExecute may be stale by the time the command runs, so the conditions are checked again
    // and the folder is worked out afresh.
    if (!CanDuplicate || DuplicateFolder() is not { } folder)
      return;

    await TransferAsync(SelectedPaths, folder, move: false, inPlace: true);
  }

  private void OnLocationStateChanged()
  {
    OnPropertyChanged(nameof(CanShowInEnclosingFolder));
    OnPropertyChanged(nameof(CanDuplicate));
    ShowInEnclosingFolderCommand.NotifyCanExecuteChanged();
    DuplicateCommand.NotifyCanExecuteChanged();
  }

  // --- Network ---

  /// <summary>
  /// Whether another computer's shared folder can be opened by its address.
  /// </summary>
  public bool CanConnectToServer => MapsNetworkDrives || _platform.CanConnectToServer;

  [RelayCommand]
  private async Task ConnectToServerAsync()
  {
    // A single flag covers connecting and disconnecting, so only one of their dialogs can be open
    // at once, and a second press does nothing.
    if (_isAskingForServer || !CanConnectToServer)
      return;

    _isAskingForServer = true;
    try
    {
      if (MapsNetworkDrives)
      {
        // Mapping a drive asks how to reach the server, not just for its
        // address, so the System's own dialog takes over instead.
        if (await _dialogs.MapNetworkDriveAsync() is { } drive)
        {
          // A new drive only shows up in the special folders after they reload, so the reload
          // comes before navigating to it.
          await _specialFolders.ReloadAsync();
          NavigateTo(drive);
        }
        return;
      }

      var ask = new ConnectToServerViewModel(_settingsService.Load().RecentServers);
      await _dialogs.ConnectToServerAsync(ask);

      // Loads the settings again rather than reusing the copy given to the dialog, so that
      // anything saved while it was open is kept.
      if (ask.ClearedRecentServers)
        _settingsService.Save(_settingsService.Load() with { RecentServers = [] });

      if (ask.Result is { } address)
        await ConnectAsync(address);
    }
    finally
    {
      // Cleared in finally so a failed or cancelled dialog does not block every later request.
      _isAskingForServer = false;
    }
  }

  /// <summary>
  /// Whether mapped network drives can be disconnected — only where shares
  /// are mapped to drives.
  /// </summary>
  public bool CanDisconnectNetworkDrive => MapsNetworkDrives;

  /// <summary>
  /// Asks which mapped drive to disconnect, then reloads the special folders.
  /// </summary>
  [RelayCommand]
  private async Task DisconnectNetworkDriveAsync()
  {
    if (_isAskingForServer || !CanDisconnectNetworkDrive)
      return;

    _isAskingForServer = true;
    try
    {
      // Unsaved edits are settled first.
      if (!await TryFinishEditingAsync())
        return;

      if (await _dialogs.DisconnectNetworkDriveAsync())
        await _specialFolders.ReloadAsync();
    }
    finally
    {
      _isAskingForServer = false;
    }
  }

  /// <summary>
  /// Settings are loaded fresh at each call so that concurrent saves from other tabs are kept.
  /// </summary>
  private void RememberServer(ServerAddress address)
  {
    var settings = _settingsService.Load();
    var shown = address.Text;

    // One entry per server, the one just used first. The address is shown
    // as it was typed.
    var remembered = settings.RecentServers
      .Where(server => !string.Equals(server, shown, StringComparison.OrdinalIgnoreCase))
      .Prepend(shown)
      .Take(MaxRecentServers)
      .ToList();

    _settingsService.Save(settings with { RecentServers = remembered });
  }

  /// <summary>
  /// Handles a server address typed into the address bar: the share's path
  /// where shares are mapped to drives, otherwise a connection. False when
  /// the text is not a server address to handle here.
  /// </summary>
  private bool TryConnectFromAddressBar(string typed, out string? folder)
  {
    folder = null;

    // Where shares are mapped to drives, a UNC path is opened as a path like
    // any other.
    if (MapsNetworkDrives &&
        (typed.StartsWith("\\\\", StringComparison.Ordinal) || typed.StartsWith("//", StringComparison.Ordinal)))
      return false;

    if (ServerAddress.FromAddressBar(typed) is not { } address)
      return false;

    // Where shares are mapped to drives, the share's path is opened directly.
    if (MapsNetworkDrives)
    {
      folder = address.WindowsPath;

      // An address without a share has no path to open.
      if (folder is null)
        ShowError($"Can't open \"{address}\". Type the share as \\\\server\\share.");

      // True even without a path: the text was a server address, and the error has already been
      // shown, so the caller must not treat it as a path too.
      return true;
    }

    if (!_platform.CanConnectToServer)
    {
      ShowError($"Can't connect to \"{address}\" from here. Connect to it in the system's file manager first.");
      return true;
    }

    // The address bar closes before connecting.
    IsEditingAddress = false;
    // Not awaited, so the address bar returns at once; the connection reports its own result.
    _ = ConnectAsync(address);
    return true;
  }

  /// <summary>
  /// The window that shows this tab; null until the tab is put in one.
  /// </summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(HasOtherTabs), nameof(HasTabsToTheRight))]
  public partial WindowViewModel? Window { get; internal set; }

  /// <summary>
  /// Whether the window has another tab to close this one for — closing a
  /// window's last tab closes the window, so closing is only worth showing
  /// with a tab to spare.
  /// </summary>
  public bool HasOtherTabs => Window?.Tabs is { Count: > 1 };

  /// <summary>
  /// Whether there are tabs to the right of this one — moving a tab right only
  /// makes sense when there is one to the right.
  /// </summary>
  public bool HasTabsToTheRight => Window is { } window && window.Tabs.IndexOf(this) < window.Tabs.Count - 1;
  /// <summary>
  /// The dialogs this tab shows.
  /// </summary>
  internal IDialogService Dialogs => _dialogs;

  /// <summary>
  /// The session this tab belongs to.
  /// </summary>
  public WindowSession? Session { get; init; }

  /// <summary>
  /// Called by the window, which owns this tab, when its tabs change.
  /// </summary>
  internal void OnTabsChanged()
  {
    OnPropertyChanged(nameof(HasOtherTabs));
    OnPropertyChanged(nameof(HasTabsToTheRight));
  }

  /// <summary>
  /// Whether this pane is the one shown — the window keeps every pane alive
  /// and turns this on.
  /// </summary>
  [ObservableProperty]
  public partial bool IsSelectedTab { get; internal set; }

  /// <summary>
  /// Whether either preview pane holds unsaved changes.
  /// </summary>
  public bool HasUnsavedChanges => Preview.HasUnsavedChanges || QuickLook.HasUnsavedChanges;

  public async Task<bool> TryFinishEditingAsync()
  {
    // Both panes are asked, even when the first declines, so neither one's edits are left
    // unsettled.
    var saved = await Preview.TryFinishEditingAsync();
    var quickLookSaved = await QuickLook.TryFinishEditingAsync();
    return saved && quickLookSaved;
  }

  /// <summary>
  /// The folder this tab will be shown at when the application is next
  /// restored — the folder still being restored while nothing else has been
  /// shown since, otherwise the one being shown now.
  /// </summary>
  internal SavedTab? Save() =>
    _restoring is var (path, shown) && _shownFolders == shown
      ? new SavedTab(path, Options.ViewMode)
      : CurrentPath is not null
        ? new SavedTab(CurrentPath, Options.ViewMode)
        : null;

  /// <summary>
  /// Takes the folder the last session ended at, if it still exists.
  /// </summary>
  internal void Restore(SavedTab saved)
  {
    // An unknown value falls back to the default, the way the tree widths do.
    if (Enum.IsDefined(saved.ViewMode))
      Options.ViewMode = saved.ViewMode;

    if (RestorablePath(saved.Path) is not { } path)
      return;

    // Without a UI thread to come back to, the folder is checked right here.
    if (_uiContext is null)
    {
      if (_fileSystem.DirectoryExists(path))
        NavigateTo(path);
      return;
    }

    // Checked off the UI thread: a network folder that does not answer would
    // stall it.
    var exists = Task.Run(() => _fileSystem.DirectoryExists(path));

    // A folder that answers in time is shown at once. One that does not is
    // shown later, if nothing has happened in the pane since; the wait is
    // shared by every tab being restored at once.
    try
    {
      // Wait throws AggregateException when the check itself faulted; that is handled below as
      // nothing to restore.
      if (exists.Wait(RestoreWaitNow()))
      {
        if (exists.Result)
          NavigateTo(path);
        return;
      }
    }
    catch (AggregateException)
    {
      return;
    }

    // The folder count is taken now, so the late result can tell whether anything was shown in the
    // meantime.
    var restoring = (path, _shownFolders);
    _restoring = restoring;

    exists.ContinueWith(task =>
      {
        // Reading the exception marks a failed check as observed, so it is not raised again as an
        // unobserved task exception.
        _ = task.Exception;
        // A check that failed or was cancelled counts as a folder that is not there.
        var there = task.IsCompletedSuccessfully && task.Result;

        OnUiThread(() =>
        {
          // A newer restore took over, or this one was dropped.
          if (_restoring != restoring)
            return;

          _restoring = null;

          // Shown only if the tab is still open and has not been used since
          // the check started.
          if (there && !_isClosed && IsUntouchedSince(restoring.Item2))
            NavigateTo(path);
        });
      },
      TaskScheduler.Default);
  }

  /// <summary>
  /// Shares one deadline among every tab restored in the same burst, so their waits overlap instead
  /// of adding up. A call more than a second past the old deadline starts a new burst whose
  /// deadline is RestoreWait from now; later calls get the time left, never less than
  /// RestoreWaitPerTab.
  /// </summary>
  private static TimeSpan RestoreWaitNow()
  {
    var now = Environment.TickCount64;
    var deadline = Interlocked.Read(ref _restoreDeadline);

    // A call within a second after the deadline still counts as the same burst: it gets the
    // per-tab minimum rather than a fresh full wait.
    if (now > deadline + 1000)
      Interlocked.Exchange(ref _restoreDeadline, deadline = now + (long)RestoreWait.TotalMilliseconds);

    // Never shorter than one tab's own wait.
    var wait = TimeSpan.FromMilliseconds(Math.Max(0, deadline - now));
    return wait > RestoreWaitPerTab ? wait : RestoreWaitPerTab;
  }

  /// <summary>
  /// Whether nothing has happened in the pane since the restore began: no
  /// folder shown, nothing searched or selected, no address or name being
  /// edited.
  /// </summary>
  private bool IsUntouchedSince(int shown) =>
    _shownFolders == shown && IsUntouched && !IsEditingAddress &&
    !FileList.Items.Any(item => item.IsRenaming);

  /// <summary>
  /// Null, empty and relative paths give null, so Restore does nothing with them.
  /// </summary>
  private string? RestorablePath(string? path)
  {
    if (string.IsNullOrEmpty(path))
      return null;

    // A relative path would resolve against wherever this process happens to
    // be; only a rooted path, or one naming a root in the tree, is taken.
    return Path.IsPathRooted(path) || Roots.Any(root => root.FullPath == path) ? path : null;
  }

  // --- Tabs ---

  /// <summary>
  /// Opens a folder in a new tab.
  /// </summary>
  [RelayCommand]
  private void OpenFolderInNewTab(string path) => OpenTab(path, select: true);

  /// <summary>
  /// Opens a folder in a new tab without switching to it.
  /// </summary>
  [RelayCommand]
  private void OpenFolderInBackgroundTab(string path) => OpenTab(path, select: false);

  /// <summary>
  /// Opens the selected folders each in a new tab, the first switched to.
  /// </summary>
  [RelayCommand]
  private void OpenInNewTab()
  {
    var first = true;

    // Each folder's own path: a search result located in its folder opens
    // that folder, not the one the search ran in.
    foreach (var item in FileList.SelectedItems.Where(item => item.IsFolder).ToList())
    {
      OpenTab(item.FullPath, select: first);
      first = false;
    }
  }

  /// <summary>
  /// Opens the folder a tree context menu is for in a new tab, whether or not
  /// it is the one selected in the list.
  /// </summary>
  [RelayCommand]
  private void OpenContextFolderInNewTab()
  {
    if (ContextFolder is { } folder)
      OpenTab(folder.FullPath, select: true);
  }

  /// <summary>
  /// Opens a folder in a new tab, switched to when <paramref name="select"/> is set.
  /// </summary>
  private void OpenTab(string path, bool select)
  {
    // A tab not yet in a window opens the folder in a new window.
    if (Window is { } window)
      window.OpenTab(path, select);
    else
      _dialogs.OpenWindow(path);
  }

  // --- Tags ---

  /// <summary>
  /// Whether tags can be set: the platform supports them, something is
  /// selected, and the pane is not in the trash.
  /// </summary>
  public bool CanTag =>
    FileList.TagService is not null && FileList.HasSelection && !IsInTrash;

  /// <summary>
  /// The tag colors offered, named by the platform, with whether they apply
  /// to every selected item — the mark a context menu tints and an item
  /// menu's checkbox shows. The same choices re-fire when the selection or a
  /// tag changes.
  /// </summary>
  public IReadOnlyList<TagChoice> TagChoices
  {
    get
    {
      // No choices where tags are not supported.
      if (FileList.TagService is not { } tags)
        return [];

      return FileTag.Colors
        .Select(color => new TagChoice(
          color,
          tags.ColorTag(color).Name,
          // Whether every selected item carries this color — the same mark
          // the other choices are drawn with.
          FileList.HasSelection &&
            FileList.SelectedItems.All(item => item.HasTag(color))))
        .ToList();
    }
  }

  /// <summary>
  /// Sets a color on the selected items, or clears it when they all already
  /// carry it — the menu's item acts like a checkbox.
  /// </summary>
  [RelayCommand]
  private async Task ToggleTag(TagColor color)
  {
    if (!CanTag)
      return;

    var items = FileList.SelectedItems.ToList();
    // Adds when any selected item lacks the color, removes only when every one has it, matching
    // the checkmark TagChoices shows.
    var add = !items.All(item => item.HasTag(color));

    var tagged = await SetTagAsync(items.Select(item => item.FullPath).ToList(), color, add);

    // Only paths that were written get new tags; a failed one keeps the tags it showed.
    foreach (var item in items)
      if (tagged.TryGetValue(item.FullPath, out var tags))
        item.Tags = tags;

    FileList.OnTagsChanged(resort: true);
    OnTagSelectionChanged();
  }

  /// <summary>
  /// Whether the pane is showing one of the tags' folders.
  /// </summary>
  public bool IsInTagFolder => TagFolders.IsTagFolder(CurrentPath);

  /// <summary>
  /// Tags the paths with a color and shows the new tags on the items listed.
  /// </summary>
  private async Task AddTagAsync(IReadOnlyList<string> paths, TagColor color)
  {
    var written = await SetTagAsync(paths, color, add: true);

    // Matches every listed item, not only the selection, since the paths may be tagged from
    // elsewhere.
    foreach (var item in FileList.Items)
      if (written.ContainsKey(item.FullPath))
        item.Tags = written[item.FullPath];

    FileList.OnTagsChanged(resort: true);
    OnTagSelectionChanged();
  }

  /// <summary>
  /// Reads the tags of every path, then writes the tag with that color onto
  /// or off each depending on <paramref name="add"/> — on the shared worker;
  /// no writes with none wanted. Returns what each written path carries, so
  /// the caller can show the change; a failure is said at once and counted,
  /// not shown among the written ones.
  /// </summary>
  private async Task<Dictionary<string, IReadOnlyList<FileTag>>> SetTagAsync(
    IReadOnlyList<string> paths, TagColor color, bool add)
  {
    if (FileList.TagService is not { } tags)
      return [];

    // Tag writes run one at a time.
    await TagWrites.WaitAsync();
    (Dictionary<string, IReadOnlyList<FileTag>> written, string? firstError, int failures) result;
    try
    {
      // Only reading and writing runs on the pool; the status and the items are updated
      // afterwards, back on the caller's context.
      result = await Task.Run(() => SetTag(tags, paths, color, add));
    }
    finally
    {
      // Released in finally so a throwing write cannot hold up every later tag change.
      TagWrites.Release();
    }

    var (written, firstError, failures) = result;
    if (firstError is null)
      ClearStatus();
    else
      ShowError(failures == 1 ? firstError : $"{firstError} {failures} items were not changed.");

    return written;
  }

  /// <summary>
  /// Runs off the UI thread and touches only the tag service, never the items. A path whose read or
  /// write fails is left out of the returned map, so its shown tags stay as they were.
  /// </summary>
  private static (Dictionary<string, IReadOnlyList<FileTag>> Written, string? FirstError, int Failures) SetTag(
    ITagService tags, IReadOnlyList<string> paths, TagColor color, bool add)
  {
    var written = new Dictionary<string, IReadOnlyList<FileTag>>();
    string? firstError = null;
    var failures = 0;

    foreach (var path in paths)
    {
      try
      {
        var existing = tags.GetTags(path);
        var hasTag = existing.Any(tag => tag.Color == color);

        // Kept as found when no change is wanted.
        var tagged = add
          ? hasTag ? existing : [.. existing, tags.ColorTag(color)]
          : hasTag ? existing.Where(tag => tag.Color != color).ToList() : existing;

        // An item that already carries the wanted tags is left alone rather
        // than written the same as found.
        if (!ReferenceEquals(tagged, existing))
          tags.SetTags(path, tagged);

        written[path] = tagged;
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
      {
        // A volume without extended attributes must not take the rest
        // down — count each item that missed the tag, not just the first.
        firstError ??= exception.Message;
        failures++;
      }
    }

    return (written, firstError, failures);
  }

  private void OnTagSelectionChanged()
  {
    OnPropertyChanged(nameof(CanTag));
    OnPropertyChanged(nameof(TagChoices));
  }

  // --- View options ---

  public ViewOptions Options => FileList.Options;

  public bool IsDetailsView
  {
    get => Options.ViewMode == FileViewMode.Details;
    set
    {
      // A false value is ignored, so clearing one radio button never leaves the view with no mode;
      // selecting the other sets it.
      if (value)
        Options.ViewMode = FileViewMode.Details;
    }
  }

  public bool IsIconsView
  {
    get => Options.ViewMode == FileViewMode.Icons;
    set
    {
      if (value)
        Options.ViewMode = FileViewMode.Icons;
    }
  }

  public bool ShowHiddenItems
  {
    get => Options.ShowHiddenItems;
    set => Options.ShowHiddenItems = value;
  }

  [RelayCommand]
  private void ShowDetails() => Options.ViewMode = FileViewMode.Details;

  [RelayCommand]
  private void ShowIcons() => Options.ViewMode = FileViewMode.Icons;

  [RelayCommand]
  private void ToggleHiddenItems() => Options.ShowHiddenItems = !Options.ShowHiddenItems;

  [ObservableProperty]
  public partial bool ShowToolbar { get; set; } = true;

  [RelayCommand]
  private void ToggleToolbar()
  {
    ShowToolbar = !ShowToolbar;
    // Only this one setting is written, onto freshly loaded settings, so that other saved values
    // are kept.
    _settingsService.Save(_settingsService.Load() with { ShowToolbar = ShowToolbar });
  }

  [ObservableProperty]
  public partial bool ShowTagsColumn { get; set; } = true;

  [RelayCommand]
  private void ToggleTagsColumn()
  {
    ShowTagsColumn = !ShowTagsColumn;
    _settingsService.Save(_settingsService.Load() with { ShowTagsColumn = ShowTagsColumn });
  }

  /// <summary>
  /// The handler is async void because it is an event handler; an exception thrown by the reload is
  /// not caught here.
  /// </summary>
  private async void OnViewOptionsChanged(object? sender, PropertyChangedEventArgs e)
  {
    switch (e.PropertyName)
    {
      case nameof(ViewOptions.ViewMode):
        OnPropertyChanged(nameof(IsDetailsView));
        OnPropertyChanged(nameof(IsIconsView));
        _settingsService.Save(_settingsService.Load() with { ViewMode = Options.ViewMode });
        break;

      case nameof(ViewOptions.ShowHiddenItems):
        OnPropertyChanged(nameof(ShowHiddenItems));
        _settingsService.Save(_settingsService.Load() with { ShowHiddenItems = Options.ShowHiddenItems });
        // Hidden items change what every folder lists, so every loaded folder is refreshed, not
        // just the one shown.
        await ReloadEverythingAsync();
        break;
    }
  }

  /// <summary>
  /// Reloads every loaded folder and the shown folder, together, so none of
  /// them keeps its old contents while another is already new.
  /// </summary>
  private Task ReloadEverythingAsync()
  {
    var folders = Roots
      .SelectMany(root => root.LoadedDescendants())
      .Select(node => node.FullPath)
      .ToList();

    if (CurrentPath is not null)
      folders.Add(CurrentPath);

    // The selection's paths are passed so it can be restored after the reload.
    return RefreshFoldersAsync(folders, FileList.SelectedItems.Select(item => item.FullPath).ToList());
  }
}
