/*
 * Runs the Ask AI side of a folder tab. It decides when asking is offered for the open, selected
 * or context folder, and it keeps tag folders and trash locations out. To ask, it navigates to the
 * folder and then opens the pane. It lets the preview and the Ask pane share one dock, hands
 * docked panes over from another tab, and selects a file named in an answer, switching or opening
 * tabs when that file lies in a subfolder. The rest holds navigation and status state, theme
 * flags, and a constructor that wires services, loads saved settings, builds root nodes and opens
 * the first root.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Setting ShowAskPane from CanAskAi also closes the pane when asking is unavailable. Focus is
    /// requested only when the pane ends up shown.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAskAi))]
    private void AskAboutThisFolder()
    {
        ShowAskPane = CanAskAi;
        if (ShowAskPane)
            AskFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised only after the Ask pane has been shown, so a handler can move keyboard focus into it.
    /// </summary>
    public event EventHandler? AskFocusRequested;

    /// <summary>
    /// False while there is no AskFolder, even when AI asking is available.
    /// </summary>
    public bool CanAskAboutThisFolder => CanAskAi && AskFolder is not null;

    /// <summary>
    /// Offered only for a single selection that is a folder not flagged as a package and passes
    /// IsAskable. Two selected folders, or one file, give false.
    /// </summary>
    public bool CanAskAboutSelectedFolder
    {
        get
        {
            if (!CanAskAi) return false;
            var selected = FileList.SelectedItems;
            if (selected is not { Count: 1 }) return false;
            var item = selected[0];
            return item is { IsFolder: true, IsPackage: false } && IsAskable(item.FullPath);
        }
    }

    /// <summary>
    /// The context folder must exist on disk as well as pass the same askable checks as a selected
    /// folder.
    /// </summary>
    public bool CanAskAboutContextFolder => CanAskAi && IsContextFolderOnDisk && IsAskable(ContextFolder.FullPath);

    [RelayCommand]
    private void AskAboutSelectedFolder()
    {
        // This command has no CanExecute, so the check is repeated here in case the selection
        // changed after the menu was built.
        if (!CanAskAboutSelectedFolder) return;
        var selected = FileList.SelectedItems;
        if (selected is not { Count: 1 }) return;
        AskAbout(selected[0].FullPath);
    }

    [RelayCommand]
    private void AskAboutContextFolder()
    {
        if (!CanAskAboutContextFolder) return;
        AskAbout(ContextFolder.FullPath);
    }

    /// <summary>
    /// The order matters. Navigating first makes the asked folder the open one, so
    /// AskAboutThisFolder opens the pane on it.
    /// </summary>
    private void AskAbout(string folder)
    {
        NavigateTo(folder);
        AskAboutThisFolder();
    }

    /// Asking about tags, the Recycle Bin, or a volume's internal trash folders
    /// is nonsense the button must never offer.
    private bool IsAskable(string path) =>
        Path.IsPathRooted(path)
        && !TagFolders.IsTagFolder(path)
        && !IsTrash(path)
        && !IsInVolumeTrashes(path);

    /// Every volume's own trash — USB '.Trashes', network '.Trash-1000',
    /// XDG '.local/share/Trash' — and the Windows recycle bin's internals.
    private static bool IsInVolumeTrashes(string path)
    {
        // Backslashes become slashes so Windows and Unix paths split alike, and empty segments
        // from leading or doubled separators are dropped. For example, "D:\.Trash-1000\files"
        // gives "D:", ".Trash-1000", "files".
        string[] segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A match on any one segment counts, so everything beneath a trash folder is excluded too.
        // ".Trashes" and "$Recycle.Bin" ignore case, while ".Trash" must match exactly.
        if (segments.Any(segment =>
                segment.Equals(".Trashes", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
                || segment == ".Trash"
                || VolumeTrashName().IsMatch(segment)))
            return true;

        // Looks for three consecutive segments. The i + 2 < Length bound keeps i + 2 in range. In
        // "/home/u/.local/share/Trash/files" the match is at indexes 2 to 4.
        for (int i = 0; i + 2 < segments.Length; i++)
            if (segments[i] == ".local" && segments[i + 1] == "share" && segments[i + 2] == "Trash")
                return true;
        return false;
    }

    /// <summary>
    /// Anchored at both ends and needs at least one digit, so ".Trash-1000" matches but ".Trash-"
    /// and ".Trash-x1" do not.
    /// </summary>
    [GeneratedRegex(@"^\.Trash-\d+$")]
    private static partial Regex VolumeTrashName();

    /// Shows the open folder in the Ask pane — used when the context changes
    /// while a folder is already shown, so the user can see their question is
    /// about the new folder rather than waiting for the old listing to load.
    private void ShowFolderInAskPane()
    {
        // When _ask is null nothing is shown, but the change to CanAskAboutThisFolder is still
        // raised.
        _ask?.ShowFolder(AskFolder, CurrentFolderName, AskWhyNot);
        OnPropertyChanged(nameof(CanAskAboutThisFolder));
    }

    /// The preview and the Ask pane share a dock and share the window width
    /// that dock owns — whichever was opened last wins. The pane that lost
    /// keeps its open state, and comes back when the winner is closed.
    private void OnPreviewOpenedOverAsk()
    {
        // Acts only when both panes are open at once. Clearing _previewBehindAsk first records
        // that the preview is now in front rather than waiting behind the Ask pane.
        if (!Preview.IsOpen || !ShowAskPane) return;
        _previewBehindAsk = false;
        ShowAskPane = false;
    }

    /// Opening a folder elsewhere takes over this tab, so its docked panes go
    /// too — without forgetting that one of them was open.
    internal void TakePanesFrom(MainViewModel other)
    {
        // Closing this tab's Ask pane before copying means the Preview.IsOpen change below finds
        // the Ask pane shut, so OnPreviewOpenedOverAsk returns early. The handler then saves the
        // copied _previewBehindAsk flag. The Ask pane is carried over only if this tab can ask AI.
        _previewBehindAsk = false;
        ShowAskPane = false;
        _previewBehindAsk = other._previewBehindAsk;
        Preview.IsOpen = other.Preview.IsOpen;
        ShowAskPane = other.ShowAskPane && CanAskAi;
    }

    /// The folder's enclosing folder is another tab entirely — switch to the
    /// tab already showing it rather than opening a second one of the same
    /// place, and failing that open a tab there holding the file.
    public void SelectAskedFile(FolderContextItem file)
    {
        // A target folder exists only when the asked folder is the one shown and the file lies
        // strictly inside it. Otherwise folder stays null and the method returns. With asked "/a"
        // and file "/a/b/c.txt", folder is "/a/b".
        string folder = _ask?.Folder is { } asked && CurrentPath is { } shown
            && IsSameFolder(asked, shown)
            && !IsSameFolder(file.FullPath, asked)
            && PathText.IsSameOrInside(file.FullPath, asked)
            ? EnclosingFolder(file.FullPath)!
            : null!;
        if (folder is null) return;

        // The file's path becomes the selection for whichever tab ends up showing folder.
        string[] select = [file.FullPath];
        if (!IsSameFolder(folder, CurrentPath))
        {
            // Any other tab already showing the folder is reused before a new tab is opened.
            MainViewModel? other = Window?.Tabs.FirstOrDefault(tab => tab != this && tab.Shows(folder));
            if (other is not null)
            {
                Window!.SelectedTab = other;
                other.ShowFromOutside(folder, select);
            }
            else
                Window?.OpenTab(folder, true, select);
            return;
        }

        // Matches on the exact full path with ordinal comparison, so a path that differs only in
        // case does not count.
        List<FileItemViewModel> items = FileList.Items
            .Where(item => string.Equals(item.FullPath, file.FullPath, StringComparison.Ordinal))
            .ToList();
        // If the file is listed, it is selected. During a search or a load it may simply be absent
        // from Items for now, so the folder is shown again with it selected. Otherwise the disk is
        // read again to explain why.
        if (items.Count > 0)
        {
            FileList.SelectedItems = items;
            ClearStatus();
        }
        else if (FileList.IsSearchActive || FileList.IsLoading)
            ShowFromOutside(CurrentPath, select);
        else
        {
            // The answer was read from the folder moments ago, so the file
            // listing did not carry the file over — reading it afresh meets
            // exactly what the model was shown, instead of asserting an
            // absence the user can see is false.
            _ = SayWhyNotListedAsync(CurrentPath!, file.FullPath);
            // Returns without requesting focus. SayWhyNotListedAsync requests it itself only if it
            // finds the file.
            return;
        }
        ListFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// IO and access errors leave found null, which is then reported as the file not being here.
    /// </summary>
    private async Task SayWhyNotListedAsync(string folder, string path)
    {
        string name = Path.GetFileName(path);
        FileSystemEntry? found = null;
        try
        {
            found = (await _fileSystem.GetEntriesAsync(folder, true)).FirstOrDefault(entry => string.Equals(entry.FullPath, path, StringComparison.Ordinal));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // The tab may have moved during the await. In that case the result is dropped rather than
        // shown against another folder.
        if (CurrentPath is null || !IsSameFolder(CurrentPath, folder)) return;
        // A hidden file is explained only while hidden items are off. If the read finds the file,
        // it is shown selected instead of reported.
        if (found is { IsHidden: true } && !ShowHiddenItems)
            StatusMessage = MenuWording.AskedFileHidden(name);
        else if (found is null)
            StatusMessage = MenuWording.AskedFileNotHere(name, CurrentFolderName);
        else
        {
            ShowFromOutside(CurrentPath, [path]);
            ListFocusRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// Exactly what the model would be sent for this folder right now —
    /// every name, the whole chain of folders caught, and every standing
    /// rule — gathered without contacting a model, then shown for the
    /// user's say-so before anything goes out.
    public async Task<WhatWillBeSentViewModel?> ReviewWhatWillBeSentAsync(
        string folder, string folderName, AiProviderKind provider)
    {
        // Returns null with no dialog when AI asking is not set up or the provider has no model.
        if (AskAi is not { } ai) return null;
        if (ai.Connections.ModelFor(provider) is not { } model) return null;

        var screen = await WhatWillBeSentViewModel.CreateAsync(
            folder, folderName, provider, ai.Connections.Provider(provider).Name, model,
            ai.Home, ai.Contexts, ai.Permissions, null, null);
        // The screen is disposed even if the dialog throws.
        try { await _dialogs.AskWhatWillBeSentAsync(screen); }
        finally { screen.Dispose(); }
        return screen;
    }

    [RelayCommand]
    private async Task ReviewWhatWillBeSentHereAsync()
    {
        // The first provider in list order that is connected is used. Nothing happens without an
        // open path or a connected provider.
        if (CurrentPath is not { } folder
            || AskAi?.Connections.Providers.FirstOrDefault(p => AskAi.Connections.IsConnected(p.Kind))
                is not { } provider)
            return;
        await ReviewWhatWillBeSentAsync(folder, CurrentFolderName, provider.Kind);
    }

    private IReadOnlyList<OpenWithEntry> _openWithEntries = [];

    public bool IsMacTrash { get; set; } = MenuWording.IsFinder;

    public TimeSpan ProgressWindowDelay { get; set; } = TimeSpan.FromSeconds(2);

    // Navigation
    #region Navigation

    private readonly NavigationHistory _history = new();
    /// <summary>
    /// Holds the SynchronizationContext that is current on the thread constructing the view model.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    /// <summary>
    /// Holds the managed id of the thread that constructs the view model.
    /// </summary>
    private readonly int _uiThreadId = Environment.CurrentManagedThreadId;

    public ObservableCollection<FolderNodeViewModel> Roots { get; }
    public FileListViewModel FileList { get; }
    public PreviewPaneViewModel Preview { get; }
    [ObservableProperty] private FolderNodeViewModel? _selectedFolder;

    /// <summary>
    /// A change of path raises every dependent display property and refreshes the commands whose
    /// availability depends on the folder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CurrentFolderName), nameof(CurrentFolderIcon), nameof(SearchPlaceholder),
        nameof(IsInTrash), nameof(IsInTagFolder), nameof(CanPinToFavorites),
        nameof(CanUnpinFromFavorites), nameof(CanCreateInFolder), nameof(CanOpenInTerminal),
        nameof(CanShowProperties))]
    [NotifyCanExecuteChangedFor(nameof(GoUpCommand), nameof(NewFolderCommand), nameof(NewFileCommand),
        nameof(PasteCommand), nameof(PinToFavoritesCommand))]
    public partial string? CurrentPath { get; private set; }

    [ObservableProperty] public partial IReadOnlyList<BreadcrumbSegment> Breadcrumbs { get; private set; } = [];
    [ObservableProperty] public partial bool IsEditingAddress { get; private set; }
    [ObservableProperty] private string _addressText = string.Empty;

    [ObservableProperty] public partial string? StatusMessage { get; private set; }
    [ObservableProperty] public partial bool IsStatusError { get; private set; }

    #endregion

    private readonly UndoHistory _undo = new();

    public bool RenamesManyInWindow { get; set; } = MenuWording.IsFinder;

    private readonly DiskAnswer<DropAction> _dropAnswer = new(DropAction.None, TimeSpan.FromSeconds(1), null);
    private readonly DiskAnswer<bool> _pinAnswer = new(false, TimeSpan.FromSeconds(1), null);

    public bool MapsNetworkDrives { get; set; } = OperatingSystem.IsWindows();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSystemTheme), nameof(IsLightTheme), nameof(IsDarkTheme))]
    private AppTheme _theme = AppTheme.System;

    /// <summary>
    /// Falls back to the app name when no folder is open. It uses the full path when there are no
    /// breadcrumbs yet.
    /// </summary>
    public string CurrentFolderName
    {
        get
        {
            if (CurrentPath is null)
                return "TorleVan";
            return Breadcrumbs.LastOrDefault()?.Name ?? CurrentPath;
        }
    }

    public FileIcon CurrentFolderIcon =>
        CurrentPath is not null ? _specialFolders.GetFolderIcon(CurrentPath) : FileIcon.Folder;

    public string SearchPlaceholder => FileList.SearchInContents
        ? "Search names and contents"
        : "Search " + CurrentFolderName;

    /// <summary>
    /// The setters act only on true, so a radio binding that clears one choice never changes the
    /// theme by itself.
    /// </summary>
    public bool IsSystemTheme { get => Theme == AppTheme.System; set { if (value) Theme = AppTheme.System; } }
    public bool IsLightTheme { get => Theme == AppTheme.Light; set { if (value) Theme = AppTheme.Light; } }
    public bool IsDarkTheme { get => Theme == AppTheme.Dark; set { if (value) Theme = AppTheme.Dark; } }

    [RelayCommand]
    private void SetTheme(AppTheme theme) => Theme = theme;

    [RelayCommand]
    private void Navigate(string path) => NavigateTo(path);

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack() => ShowFolder(_history.GoBack(), null);

    private bool CanGoBack() => _history.CanGoBack;

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private void GoForward() => ShowFolder(_history.GoForward(), null);

    private bool CanGoForward() => _history.CanGoForward;

    /// <summary>
    /// GetParent is non-null here because CanGoUp already required it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoUp))]
    private void GoUp() => NavigateTo(GetParent(CurrentPath)!);

    private bool CanGoUp() => GetParent(CurrentPath) is not null;

    [RelayCommand]
    private Task Refresh() => FileList.RefreshCommand.ExecuteAsync(null);

    /// <summary>
    /// With no argument, the selected item is used. Folders navigate, zip files extract in the
    /// background, and anything else opens in its default application. Opening failures become a
    /// status error instead of an exception.
    /// </summary>
    [RelayCommand]
    private void OpenItem(FileItemViewModel? item)
    {
        item ??= FileList.SelectedItem;
        if (item is null) return;
        if (item.IsFolder)
        {
            NavigateTo(item.FullPath);
            return;
        }
        if (item.IsZip)
        {
            _ = ExtractAsync(item);
            return;
        }
        try
        {
            ClearStatus();
            _platform.OpenWithDefaultApplication(item.FullPath);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            ShowError($"Could not open \"{item.Name}\": {e.Message}");
        }
    }

    public MainViewModel(
        IFileSystemService fileSystem,
        IPlatformService platform,
        IThemeService themeService,
        ISettingsService settingsService,
        SpecialFolders specialFolders,
        IFileOperationService fileOperations,
        FileClipboard clipboard,
        IDialogService dialogs,
        FileListViewModel fileList,
        PreviewPaneViewModel preview,
        PreviewPaneViewModel quickLook)
    {
        _fileSystem = fileSystem;
        _platform = platform;
        _themeService = themeService;
        _settingsService = settingsService;
        _specialFolders = specialFolders;
        _fileOperations = fileOperations;
        _clipboard = clipboard;
        _dialogs = dialogs;

        // FileList property changes are handled by OnFileListPropertyChanged. Both panes share one
        // ExtractCommand, so extracting from either pane behaves the same.
        FileList = fileList;
        FileList.PropertyChanged += OnFileListPropertyChanged;
        Preview = preview;
        QuickLook = quickLook;
        Preview.ExtractCommand = ExtractCommand;
        QuickLook.ExtractCommand = ExtractCommand;

        // ViewMode and ShowHiddenItems are applied before the options handler is attached, so
        // loading them raises no handler.
        var saved = settingsService.Load();
        Options.ViewMode = saved.ViewMode;
        Options.ShowHiddenItems = saved.ShowHiddenItems;
        Options.PropertyChanged += OnViewOptionsChanged;

        // Takes a snapshot of the roots before subscribing. The ReferenceEquals check then catches
        // a replacement made in between.
        var roots = specialFolders.Roots;
        Roots = new ObservableCollection<FolderNodeViewModel>(
            roots.Select((_, index) => CreateRootNode(roots, index)));
        specialFolders.RootsChanged += OnRootsChanged;
        // The roots may have changed before the handler was attached.
        if (!ReferenceEquals(roots, specialFolders.Roots))
            OnRootsChanged(specialFolders, EventArgs.Empty);

        // The saved theme is applied straight away, and later changes reported by the theme
        // service flow back into Theme.
        var appSettings = settingsService.Load();
        Theme = appSettings.Theme;
        themeService.Apply(Theme);
        themeService.Changed += (_, theme) => Theme = theme;
        Preview.IsOpen = appSettings.ShowPreviewPane;

        ShowToolbar = appSettings.ShowToolbar;
        ShowTagsColumn = appSettings.ShowTagsColumn;

        foreach (PreviewPaneViewModel pane in new[] { Preview, QuickLook })
        {
            // After a save, the saved file's folder is refreshed while the current selection is
            // kept.
            pane.Saved += async (_, path) =>
            {
                StatusMessage = $"Saved \"{Path.GetFileName(path)}\".";
                IsStatusError = false;
                await RefreshFoldersAsync([Path.GetDirectoryName(path)!],
                    FileList.SelectedItems.Select(item => item.FullPath).ToList());
            };
            pane.SaveFailed += (_, message) => ShowError(message);
        }

        // Reacts only to IsOpen changes. It settles the shared dock first, then saves the flag for
        // the next launch.
        Preview.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(PreviewPaneViewModel.IsOpen))
                return;
            OnPreviewOpenedOverAsk();
            // A preview waiting behind the Ask pane still counts as open
            // for the next launch.
            _settingsService.Save(_settingsService.Load()
                with { ShowPreviewPane = Preview.IsOpen || _previewBehindAsk });
        };

        // The first root doubles as the start page.
        if (Roots.FirstOrDefault() is { } firstRoot)
            NavigateTo(firstRoot.FullPath);
    }
}
