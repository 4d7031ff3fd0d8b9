using System.Collections.ObjectModel;
using System.IO;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

public partial class FileListViewModel : ViewModelBase
{
	private readonly IFileSystemService fileSystem;
	private readonly SpecialFolders specialFolders;
	private readonly IThumbnailService? thumbnails;
	private readonly IFileTypeService? types;
	private readonly ISettingsService? settings;
	private readonly ITagService? tagService;

	/// <summary>The largest edge, in pixels, of a requested thumbnail.</summary>
	public const int ThumbnailSize = 256;

	/// <summary>The size, in pixels, of a shell icon in the details list.</summary>
	public const int ListIconSize = 36;

	/// <summary>The size, in pixels, of a shell icon in the tile cells.</summary>
	public const int TileIconSize = 160;

	private CancellationTokenSource? loadCancellation;

	private IReadOnlyList<FileItemViewModel> allItems = Array.Empty<FileItemViewModel>();

	public FileListViewModel(
		IFileSystemService fileSystem,
		SpecialFolders specialFolders,
		ViewOptions? options = null,
		IThumbnailService? thumbnails = null,
		IFileTypeService? types = null,
		ISettingsService? settings = null,
		ITagService? tagService = null)
	{
		this.fileSystem = fileSystem;
		this.specialFolders = specialFolders;
		this.thumbnails = thumbnails;
		this.types = types;
		this.settings = settings;
		this.tagService = tagService;
		Options = options ?? new();
		TagsLoading = Task.CompletedTask;
	}

	/// <summary>The Explorer-wide view options this view reads, such as whether hidden items are shown.</summary>
	public ViewOptions Options { get; }

	/// <summary>The type service the items read their type names through, when the environment has one.</summary>
	internal IFileTypeService? Types => types;

	/// <summary>The catalog the files' tag badges and manager read, when the environment has one.</summary>
	public ITagService? TagService => tagService;

	/// <summary>Completes once the files' tags have been read and shown; complete from the start when there are none.</summary>
	public Task TagsLoading { get; private set; }

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ItemCountText), nameof(EmptyMessage))]
	public partial ObservableCollection<FileItemViewModel> Items { get; private set; } = new();

	/// <summary>The selected items, in the order they are listed.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SelectedItem), nameof(HasSelection), nameof(SelectionText))]
	[NotifyCanExecuteChangedFor(nameof(SelectNoneCommand))]
	public partial IReadOnlyList<FileItemViewModel> SelectedItems { get; set; } = Array.Empty<FileItemViewModel>();

	/// <summary>The first selected item; null when nothing is selected.</summary>
	public FileItemViewModel? SelectedItem => SelectedItems.Count > 0 ? SelectedItems[0] : null;

	public bool HasSelection => SelectedItems.Count > 0;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
	public partial string? CurrentPath { get; private set; }

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ItemCountText), nameof(EmptyMessage))]
	public partial bool IsLoading { get; private set; }

	/// <summary>What went wrong listing the folder, to explain in plain words; null when it listed.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(EmptyMessage))]
	public partial string? LoadError { get; private set; }

	/// <summary>Whether the listing failed because the user isn't allowed to read the folder.</summary>
	[ObservableProperty]
	public partial bool IsPermissionDenied { get; private set; }

	/// <summary>The file name query; an empty search shows the whole folder.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(EmptyMessage), nameof(IsSearchActive))]
	public partial string SearchText { get; set; } = string.Empty;

	public bool IsSearchActive => !new NameSearch(SearchText, false).IsEmpty;

	/// <summary>When on, a folder search also reads the contents of text files for the phrase.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(EmptyMessage))]
	public partial bool SearchInContents { get; set; }

	[RelayCommand]
	private void ToggleSearchInContents() => SearchInContents = !SearchInContents;

	/// <summary>Set while the current search is still looking through the folder.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ItemCountText), nameof(EmptyMessage))]
	public partial bool IsSearching { get; private set; }

	/// <summary>How long to wait after a keystroke before searching, so a burst of typing doesn't restart it.</summary>
	public TimeSpan SearchDelay { get; init; } = TimeSpan.FromMilliseconds(300);

	/// <summary>Whether a folder search stopped at its result cap rather than finishing.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ItemCountText))]
	public partial bool IsSearchLimitReached { get; private set; }

	/// <summary>How many results a folder search is allowed to gather before stopping there.</summary>
	public const int MaxSearchResults = 10_000;

	private CancellationTokenSource? searchCancellation;
	private List<FileItemViewModel> searchResults = new();
	private Dictionary<string, FileItemViewModel>? listedRows;

	/// <summary>How many files without an extension have their type names read when a folder is loaded.</summary>
	internal const int TypeNamesWarmedPerFile = 100;

	/// <summary>How quickly a pause must be for typed letters to start a new jump instead of continuing the last one.</summary>
	public const int TypeToSelectResetMilliseconds = 1000;

	private string typed = string.Empty;
	private long typedAt;

	public string ItemCountText =>
		IsLoading ? "Working on it…"
		: IsSearching ? $"Searching… {Items.Count:N0} found"
		: IsSearchLimitReached ? $"First {Items.Count:N0} items found"
		: Items.Count == 1 ? "1 item"
		: $"{Items.Count:N0} items";
	/// <summary>How many folders keep their own sort before the oldest is forgotten.</summary>
	public const int MaxFolderSorts = 500;

	public string SelectionText
	{
		get
		{
			if (SelectedItems.Count == 0)
			{
				return string.Empty;
			}

			var summary = SelectedItems.Count == 1 ? "1 item selected" : $"{SelectedItems.Count:N0} items selected";
			var files = SelectedItems.Where(item => !item.IsDirectory).ToList();
			return files.Count == 0 ? summary : $"{summary}   {ByteSizeFormatter.Format(files.Sum(file => file.Size))}";
		}
	}

	/// <summary>Explains what the current search matched when the folder has no items.</summary>
	public string? EmptyMessage => IsLoading ? null
		: LoadError is not null ? LoadError
		: Items.Count > 0 ? null
		: IsSearching ? "Searching…"
		: IsSearchActive
			? new NameSearch(SearchText, SearchInContents).SearchesContents
				? "No items match your search. File contents were searched too."
				: "No items match your search."
		: ShowsTaggedItems ? "No items have this tag."
		: "This folder is empty.";

	/// <summary>Searches every subfolder below the current one, and folds the matches into the listing.</summary>
	private void StartSearch()
	{
		// Every change clears old results and shows the folder's own name matches at once; the
		// subfolder search only starts after the delay.
		searchCancellation?.Cancel();
		searchCancellation = null;
		IsSearching = false;
		IsSearchLimitReached = false;
		searchResults = new();
		listedRows = null;
		// Runs even for an empty search, so clearing the box brings back the whole folder.
		ApplyFilter();

		var search = new NameSearch(SearchText, SearchInContents);
		if (search.IsEmpty || CurrentPath is not { } path)
		{
			return;
		}

		var cancellation = searchCancellation = new CancellationTokenSource();
		_ = SearchSubfoldersAsync(path, search, cancellation);
	}

	private async Task SearchSubfoldersAsync(string path, NameSearch search, CancellationTokenSource cancellation)
	{
		try
		{
			// The delay takes the token, so a keystroke inside SearchDelay cancels this search
			// before it touches the filesystem.
			await Task.Delay(SearchDelay, cancellation.Token);
			IsSearching = true;

			await foreach (var batch in fileSystem.SearchSubfoldersAsync(path, search, Options.ShowHiddenItems, cancellation.Token))
			{
				if (cancellation.IsCancellationRequested)
				{
					return;
				}

				// The batches arrive sorted a batch at a time, not together, so each new row goes into place by binary search.
				var room = MaxSearchResults - Items.Count;
				// A match in a subfolder gets a new row carrying its relative folder; a match in
				// the searched folder itself reuses the row already listed, when there is one, so
				// selection and loaded icons carry over; a row already shown is not added again.
				var found = batch.Take(room).Select(entry => RelativeFolder(path, entry.FullPath) is { } folder
					? CreateItem(entry, folder)
					: (ListedRow(entry.FullPath) ?? CreateItem(entry))).ToList();

				searchResults.AddRange(found);
				foreach (var item in found.Except(Items))
				{
					InsertSorted(item);
				}

				OnPropertyChanged(nameof(ItemCountText));
				OnPropertyChanged(nameof(EmptyMessage));
				_ = LoadSystemIconsAsync(found, loadCancellation);
				TagsLoading = LoadTagsAsync(found, loadCancellation);

				if (Items.Count >= MaxSearchResults)
				{
					IsSearchLimitReached = true;
					break;
				}
			}
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
		{
			return;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

		// A search superseded by a newer one keeps its cancellation and its spinner for as long as both ran; the search
		// that is still current owns both, so a search the user re-typed doesn't tell them it has finished.
		if (cancellation == searchCancellation)
		{
			cancellation.Cancel();
			IsSearching = false;
		}
	}

	/// <summary>The listed row for a path, so a search reuses the row that is shown.</summary>
	private FileItemViewModel? ListedRow(string path)
	{
		// The lookup is built lazily and cleared wherever allItems is replaced, so it always
		// matches the current listing.
		if (listedRows is null)
		{
			listedRows = new(StringComparer.Ordinal);
			foreach (var item in allItems)
			{
				listedRows.TryAdd(item.FullPath, item);
			}
		}

		return listedRows.GetValueOrDefault(path);
	}

	/// <summary>The folder a match sits in, relative to the folder the search started in; null at the top itself.</summary>
	private static string? RelativeFolder(string root, string path)
	{
		// A match directly in root gives "." and so null, which leaves it a row of the folder
		// itself.
		var folder = Path.GetRelativePath(root, Path.GetDirectoryName(path) ?? root);
		return folder is "." ? null : folder;
	}

	/// <summary>Cancels whatever the view is doing in the real filesystem; called before it moves on to another one.</summary>
	public void StopBackgroundWork()
	{
		searchCancellation?.Cancel();
		searchCancellation = null;
		IsSearching = false;
		loadCancellation?.Cancel();
	}

	public async Task LoadAsync(string path, IReadOnlyCollection<string>? select = null)
	{
		// A newer load cancels the older one; every check below compares against this call's own
		// source, not the field.
		loadCancellation?.Cancel();
		var cancellation = loadCancellation = new CancellationTokenSource();

		// A reload of the same folder keeps the search text and the sort.
		if (path != CurrentPath)
		{
			// A search left over from the last folder would hide most of the new one.
			SearchText = string.Empty;

			// Each folder keeps the sort it was left in, so switching back finds it as its files were arranged, not in
			// the view's own defaults.
			var (column, descending) = SavedSortFor(path);
			SortColumn = column;
			SortDescending = descending;
		}

		CurrentPath = path;
		LoadError = null;
		IsPermissionDenied = false;
		IsLoading = true;

		try
		{
			var entries = await fileSystem.GetEntriesAsync(path, Options.ShowHiddenItems, cancellation.Token);
			if (cancellation.IsCancellationRequested)
			{
				return;
			}

			// Read type names by extension off the per-file chain: one lookup per extension, no matter
			// how many files share it.
			if (types is not null)
			{
				// Runs on a worker so the per-extension probes don't block the caller; the token
				// only stops it before it has begun.
				await Task.Run(() => WarmTypeNames(types, entries), cancellation.Token);
			}

			if (cancellation.IsCancellationRequested)
			{
				return;
			}

			// Rows are built after warming, so their type names can come from the filled cache.
			allItems = entries.Select(entry => CreateItem(entry)).ToList();
			// Drops the path lookup built from the previous listing; ListedRow rebuilds it on
			// demand.
			listedRows = null;
			OnPropertyChanged(nameof(ShowsDeletedItems));
			OnPropertyChanged(nameof(ShowsTaggedItems));

			// A search still in the box runs again over the new listing.
			if (IsSearchActive)
			{
				StartSearch();
			}
			else
			{
				ApplyFilter();
			}
			_ = LoadSystemIconsAsync(allItems, cancellation);
			TagsLoading = LoadTagsAsync(allItems, cancellation);

			if (select is { Count: > 0 })
			{
				// Case is ignored when matching paths to select, while the row lookups elsewhere
				// use ordinal comparison.
				var wanted = select.ToHashSet(StringComparer.OrdinalIgnoreCase);
				SelectedItems = Items.Where(item => wanted.Contains(item.FullPath)).ToList();
			}
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
		{
			// Superseded by a newer load; the newer one owns the IsLoading flag now.
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			// The folder is shown empty, with the reason it could not be read.
			allItems = Array.Empty<FileItemViewModel>();
			listedRows = null;
			ApplyFilter();
			IsPermissionDenied = error is UnauthorizedAccessException;
			LoadError = DescribeLoadError(path, error);
		}
		finally
		{
			// A cancelled load leaves IsLoading alone, because the newer load now owns it.
			if (!cancellation.IsCancellationRequested)
			{
				IsLoading = false;
			}
		}
	}

	/// <summary>Fills the shared type-name cache for the folder's extensions, one probe per extension rather than one per file.</summary>
	private static void WarmTypeNames(IFileTypeService types, IReadOnlyList<FileSystemEntry> entries)
	{
		var warmed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var files = 0;

		foreach (var entry in entries)
		{
			if (entry.IsFolder)
			{
				continue;
			}

			// A file with no extension can't share a lookup with others, so only the first
			// TypeNamesWarmedPerFile of them are probed; files++ counts each one even after the
			// cap is reached.
			if (entry.Extension.Length == 0 ? files++ >= TypeNamesWarmedPerFile : !warmed.Add(entry.Extension))
			{
				continue;
			}

			types.GetTypeName(entry);
		}
	}

	/// <summary>The sentence shown in the list when the folder could not be opened.</summary>
	internal static string DescribeLoadError(string path, Exception error)
	{
		var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
		if (string.IsNullOrEmpty(name))
		{
			name = path;
		}

		return error is UnauthorizedAccessException
			? "You don't have permission to open this folder."
			: error is DirectoryNotFoundException
				? $"“{name}” can't be found. It may have been moved, renamed or deleted."
				: $"“{name}” can't be opened. If it's on a disk or server, check that it's connected, then try again.";
	}

	/// <summary>Loads the real thumbnail, moving it onto the item when it arrives.</summary>
	public async Task RequestThumbnailAsync(FileItemViewModel item)
	{
		if (thumbnails is null || item.IsFolder || item.IsThumbnailRequested)
		{
			return;
		}

		item.IsThumbnailRequested = true;
		// Captured before the awaits, so a later load's source is not the one that is checked.
		var cancellation = loadCancellation;

		try
		{
			// A large icon goes behind the tile first, so a file the thumbnailer cannot decode still shows a picture.
			if (types is not null && !item.IsPackage)
			{
				// ??= keeps an icon already read, so a second request doesn't fetch it again.
				item.SystemIconLarge ??= await types.GetIconAsync(item.Entry, TileIconSize);
			}

			var thumbnail = await thumbnails.GetThumbnailAsync(item.FullPath, ThumbnailSize, cancellation?.Token ?? default);

			// A result that arrives after this folder was replaced must not be attached to the new folder's item.
			if (cancellation?.IsCancellationRequested != true)
			{
				item.Thumbnail = thumbnail;
			}
		}
		catch (OperationCanceledException)
		{
			// Left half-done; allow another request if the item is shown again.
			item.IsThumbnailRequested = false;
		}
	}

	public bool IsUpdatingInPlace { get; private set; }

	public async Task MergeChangesAsync()
	{
		if (CurrentPath is not { } path || IsLoading)
		{
			return;
		}

		// Remembers which load this refresh belongs to, so the check after the await can tell if a
		// newer load began.
		var load = loadCancellation;

		IReadOnlyList<FileSystemEntry> entries;
		try
		{
			entries = await fileSystem.GetEntriesAsync(path, Options.ShowHiddenItems);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return;
		}

		// The listing was read without the load's token, so the result is dropped if the folder
		// changed, a newer load started, or one is still running while it was read.
		if (path != CurrentPath || load != loadCancellation || IsLoading)
		{
			return;
		}

		var existing = allItems.ToDictionary(item => item.FullPath, StringComparer.Ordinal);

		listedRows = null;
		allItems = entries.Select(entry =>
			existing.TryGetValue(entry.FullPath, out var item) && (item.Shows(entry) || item.IsRenaming)
				? item : CreateItem(entry)).ToList();

		_ = LoadSystemIconsAsync(allItems.Where(item => item.SystemIcon is null).ToList(), load);
		TagsLoading = LoadTagsAsync(allItems, load);

		// Selection is remembered by path, because rows may be replaced by new instances for the
		// same file.
		var selectedPaths = SelectedItems.Select(item => item.FullPath).ToHashSet(StringComparer.Ordinal);
		IsUpdatingInPlace = true;
		try
		{
			UpdateInPlace(Items, Filtered());
		}
		finally
		{
			IsUpdatingInPlace = false;
		}
		var reselected = Items.Where(item => selectedPaths.Contains(item.FullPath)).ToList();
		// Only assigns when the selection really changed, to avoid a change notification that
		// would disturb the view.
		if (!reselected.SequenceEqual(SelectedItems))
		{
			SelectedItems = reselected;
		}

		OnPropertyChanged(nameof(ItemCountText));
		OnPropertyChanged(nameof(EmptyMessage));
	}

	/// <summary>Makes the collection equal the wanted items, moving or adding only the items that changed, so the view doesn't rebuild.</summary>
	private static void UpdateInPlace(ObservableCollection<FileItemViewModel> items, IReadOnlyList<FileItemViewModel> wanted)
	{
		var keep = wanted.ToHashSet();
		// Removes first, backwards so the indices still to visit don't shift; after that the pass
		// below only moves or inserts.
		for (var i = items.Count - 1; i >= 0; i--)
		{
			if (!keep.Contains(items[i]))
			{
				items.RemoveAt(i);
			}
		}

		for (var i = 0; i < wanted.Count; i++)
		{
			// Each position is fixed from the front, so everything before i already equals wanted;
			// an item found further on is moved up, and a missing one is inserted.
			if (i >= items.Count || items[i] != wanted[i])
			{
				var at = items.IndexOf(wanted[i]);
				if (at >= 0)
				{
					items.Move(at, i);
				}
				else
				{
					items.Insert(i, wanted[i]);
				}
			}
		}
	}

	private FileItemViewModel CreateItem(FileSystemEntry entry, string? folder = null) =>
		new(entry, entry.IsFolder ? specialFolders.GetFolderIcon(entry.LinkTarget ?? entry.FullPath) : FileTypes.GetIcon(entry), types)
			{ Folder = folder ?? (entry.OriginalPath is { } original ? OriginalFolder(original) : ShowsTaggedItems ? Path.GetDirectoryName(entry.FullPath) : null) };

	/// <summary>The folder an item was deleted from, for the list to show instead of the one it sits in now.</summary>
	private static string OriginalFolder(string originalPath) =>
		originalPath[..Math.Max(originalPath.TrimEnd('\\', '/').LastIndexOfAny(['\\', '/']), 0)];

	public bool ShowsTaggedItems => TagFolders.IsTagFolder(CurrentPath);

	public bool ShowsDeletedItems => allItems.Any(item => item.OriginalPath is not null);

	private async Task LoadSystemIconsAsync(IReadOnlyList<FileItemViewModel> items, CancellationTokenSource? load)
	{
		if (types is null)
		{
			return;
		}

		foreach (var item in items.Where(item => !item.IsDirectory))
		{
			var icon = await types.GetIconAsync(item.Entry, ListIconSize);
			if (load?.IsCancellationRequested == true)
			{
				return;
			}

			item.SystemIcon = icon;
		}
	}

	private async Task LoadTagsAsync(IReadOnlyList<FileItemViewModel> items, CancellationTokenSource? load)
	{
		// Still calls OnTagsChanged, so a list sorted by tag gets its order back even with no tags
		// to read.
		if (tagService is null || items.Count == 0)
		{
			OnTagsChanged(resort: true);
			return;
		}

		var paths = items.Select(item => item.FullPath).ToList();
		// All paths are read under the service's lock on a worker thread, and the results are
		// applied in the same index order as items.
		var read = await Task.Run(() =>
		{
			var result = new List<IReadOnlyList<FileTag>>(paths.Count);
			lock (tagService)
			{
				foreach (var path in paths)
				{
					result.Add(tagService.GetTags(path));
				}
			}
			return result;
		});
		if (load?.IsCancellationRequested == true)
		{
			return;
		}

		var tagged = false;
		for (var i = 0; i < items.Count; i++)
		{
			if (!items[i].Tags.SequenceEqual(read[i]))
			{
				items[i].Tags = read[i];
				tagged = true;
			}
		}

		OnTagsChanged(resort: tagged);
	}

	/// <summary>
	/// Puts the list back in order once tags have been read or changed, when it is sorted by tag, and keeps
	/// the selection that is still listed.
	/// </summary>
	public void OnTagsChanged(bool resort = true)
	{
		// A new collection is built only when the list is sorted by tag and some tags changed.
		if (!resort || SortColumn != SortColumn.Tags)
		{
			return;
		}

		var selected = SelectedItems;
		Items = new(Filtered());
		// Keeps the selected items that are still listed, in their old selection order.
		SelectedItems = selected.Where(Items.Contains).ToList();
	}

	[RelayCommand(CanExecute = nameof(CanRefresh))]
	private Task RefreshAsync() => LoadAsync(CurrentPath!, SelectedItems.Select(item => item.FullPath).ToList());

	private bool CanRefresh() => CurrentPath is not null;

	/// <summary>Moves the selection to the item whose name starts with what has been typed recently, for a list that has focus.</summary>
	public bool SelectByTyping(string text, long now)
	{
		// A pause longer than TypeToSelectResetMilliseconds starts the typed prefix over.
		if (now - typedAt > TypeToSelectResetMilliseconds)
		{
			typed = string.Empty;
		}

		typedAt = now;
		typed += text;

		var current = SelectedItem is { } item ? Items.IndexOf(item) : -1;

		// A single letter moves on to the next item with it, starting after the one that is selected.
		var match = typed.Length == 1
			? FindByPrefix(typed, current + 1)
			: FindByPrefix(typed, Math.Max(current, 0));

		// Repeating one letter, such as "aaa", cycles through items starting with that letter when
		// nothing starts with the whole run.
		if (match is null && typed.Length > 1 && typed.All(c => char.ToUpperInvariant(c) == char.ToUpperInvariant(typed[0])))
		{
			match = FindByPrefix(typed[..1], current + 1);
		}

		if (match is null)
		{
			return false;
		}

		// Assigns only when the selection isn't already exactly this one item.
		if (SelectedItems is not [var selected] || selected != match)
		{
			SelectedItems = new[] { match };
		}

		return true;
	}

	[RelayCommand]
	private void SelectAll() => SelectedItems = Items.ToList();

	[RelayCommand(CanExecute = nameof(HasSelection))]
	private void SelectNone() => SelectedItems = Array.Empty<FileItemViewModel>();

	[RelayCommand]
	private void InvertSelection()
	{
		var selected = SelectedItems.ToHashSet();
		SelectedItems = Items.Where(item => !selected.Contains(item)).ToList();
	}

	private FileItemViewModel? FindByPrefix(string prefix, int start)
	{
		for (var offset = 0; offset < Items.Count; offset++)
		{
			// Wraps around to the top, so each item is tried once; an empty list returns null.
			var candidate = Items[(start + offset) % Items.Count];
			if (candidate.Name.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
			{
				return candidate;
			}
		}

		return null;
	}

	private void ApplyFilter()
	{
		// Clear the selection before the collection is replaced, not after.
		SelectedItems = Array.Empty<FileItemViewModel>();
		Items = new(Filtered());
	}

	/// <summary>The folder's own items that match the search by name, with the subfolder search's results, in the current order.</summary>
	private List<FileItemViewModel> Filtered()
	{
		// Only names are filtered here; content matches come only from the subfolder search
		// results.
		var search = new NameSearch(SearchText, inContents: false);
		List<FileItemViewModel> results;
		if (search.IsEmpty)
		{
			results = allItems.ToList();
		}
		else
		{
			results = new List<FileItemViewModel>();
			results.AddRange(allItems.Where(item => search.Matches(item.Name)));
			results.AddRange(CurrentSearchResults().Except(results));
		}

		results.Sort(Ordering);
		return results;
	}

	private IEnumerable<FileItemViewModel> CurrentSearchResults()
	{
		var listed = new Dictionary<string, FileItemViewModel>(StringComparer.Ordinal);
		foreach (var item in allItems)
		{
			listed.TryAdd(item.FullPath, item);
		}

		foreach (var item in searchResults)
		{
			// A subfolder's match has nothing of its own in the listing; an item the listing holds is the same row it
			// shows there.
			if (item.Folder is not null)
			{
				yield return item;
			}
			else if (listed.TryGetValue(item.FullPath, out var listedItem))
			{
				yield return listedItem;
			}
		}
	}

	/// <summary>The column the items are sorted by; each folder keeps its own.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsSortedByName), nameof(IsSortedByModified), nameof(IsSortedByType), nameof(IsSortedBySize))]
	public partial SortColumn SortColumn { get; private set; } = SortColumn.Name;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsSortedAscending))]
	public partial bool SortDescending { get; private set; }

	public bool IsSortedByName => SortColumn == SortColumn.Name;
	public bool IsSortedByModified => SortColumn == SortColumn.Modified;
	public bool IsSortedByType => SortColumn == SortColumn.Type;
	public bool IsSortedBySize => SortColumn == SortColumn.Size;
	public bool IsSortedAscending => !SortDescending;

	/// <summary>The order the items are kept in, for the current column and direction.</summary>
	private IComparer<FileItemViewModel> Ordering => FileItemComparers.Ordering(SortColumn, SortDescending);

	[RelayCommand]
	private void SortBy(SortColumn column)
	{
		// Clicking the current column flips the direction; a new column starts in its default
		// direction.
		ApplySort(column, column == SortColumn ? !SortDescending : FileItemComparers.StartsDescending(column));
	}

	[RelayCommand]
	private void SortByColumn(SortColumn column)
	{
		if (column != SortColumn)
		{
			ApplySort(column, FileItemComparers.StartsDescending(column));
		}
	}

	[RelayCommand]
	private void SortDirection(bool descending) => ApplySort(SortColumn, descending);

	private void ApplySort(SortColumn column, bool descending)
	{
		if (column == SortColumn && descending == SortDescending)
		{
			return;
		}

		SortColumn = column;
		SortDescending = descending;
		// A Folder sort is applied but never saved for the folder.
		if (CurrentPath is { } path && column is not SortColumn.Folder)
		{
			RememberSort(path, column, descending);
		}

		var selected = SelectedItems;
		Items = new(Filtered());
		SelectedItems = selected.Where(Items.Contains).ToList();
	}

	/// <summary>The sort a folder was left in; a folder with no saved sort sorts by date, newest first, at a drive root and by name anywhere else.</summary>
	private (SortColumn Column, bool Descending) SavedSortFor(string path)
	{
		var saved = settings?.Load().FolderSorts.LastOrDefault(sort => SamePath(sort.Path, path));
		if (saved is not null)
		{
			return (saved.Column, saved.Descending);
		}

		return specialFolders.Roots.Any(root => root.Kind == RootLocationKind.Drive && SamePath(root.FullPath, path))
			? (SortColumn.Modified, true)
			: (SortColumn.Name, false);
	}

	/// <summary>Files the new ordering in, most recent last, so reopening the folder finds it the way it was left.</summary>
	private void RememberSort(string path, SortColumn column, bool descending)
	{
		if (settings is null)
		{
			return;
		}

		var before = settings.Load();
		var sorts = before.FolderSorts.Where(sort => !SamePath(sort.Path, path)).ToList();
		sorts.Add(new(path, column, descending));

		// Keeps only the newest MaxFolderSorts entries, the ones at the end; with 501 entries it
		// keeps those at 1 through 500 and forgets the oldest.
		settings.Save(before with { FolderSorts = sorts.Count <= MaxFolderSorts ? sorts : sorts.Slice(sorts.Count - MaxFolderSorts, MaxFolderSorts) });
	}

	private static bool SamePath(string a, string b) =>
		string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

	/// <summary>Inserts an item where the current order puts it, so search batches don't have to re-sort the list.</summary>
	private void InsertSorted(FileItemViewModel item)
	{
		var comparer = Ordering;
		int low = 0, high = Items.Count;
		while (low < high)
		{
			var middle = (low + high) / 2;
			// Using <= puts an item after the equal ones already there, so rows with equal keys
			// keep the order they arrived in.
			if (comparer.Compare(Items[middle], item) <= 0)
			{
				low = middle + 1;
			}
			else
			{
				high = middle;
			}
		}

		Items.Insert(low, item);
	}

	// Restarts the debounced search when the search box changes.
	partial void OnSearchTextChanged(string value) => StartSearch();

	// Restarts the search only when the toggle changes what the current text searches.
	partial void OnSearchInContentsChanged(bool value)
	{
		// Restarts only when the toggle changes whether the current text would search contents.
		if (IsSearchActive && new NameSearch(SearchText, value).SearchesContents != new NameSearch(SearchText, !value).SearchesContents)
		{
			StartSearch();
		}
	}
}
