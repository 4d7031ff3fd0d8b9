using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorleVan.ViewModels;

/// <summary>
/// A node in the pane's folder tree. The tree is <i>lazy</i>: each user folder is added
/// immediately with a placeholder child (so it renders an expander arrow), and its real
/// children are loaded only the first time it is expanded (<see cref="LoadChildrenAsync"/>).
/// Only subdirectories are listed — files are never fetched.
/// </summary>
public partial class FolderNodeViewModel : ViewModelBase
{
    // Immutable services shared by every node. Left null only on the private placeholder, which
    // loads nothing.
    private readonly IFileSystemService? _fileSystem;
    private readonly SpecialFolders? _specialFolders;

    // Set once children have been requested (lazily loaded). Cleared again when a missing folder
    // reappears, so it is listed fresh on the next expand.
    private bool _childrenRequested;
    // The display options (e.g. show hidden items) passed down to every child folder.
    private readonly ViewOptions _options = new();
    // Whether the node can be expanded to show its child folders.
    private readonly bool _canExpand = true;

    public FolderNodeViewModel(string name, string fullPath, FileIcon icon,
                               IFileSystemService fileSystem, SpecialFolders specialFolders,
                               ViewOptions? options = null, bool canExpand = true)
    {
        Name = name;
        FullPath = fullPath;
        Icon = icon;
        _fileSystem = fileSystem;
        _specialFolders = specialFolders;
        _options = options ?? new ViewOptions();
        _canExpand = canExpand;
        if (canExpand)
            Children.Add(CreatePlaceholder());
        else
            _childrenRequested = true; // never loaded lazily (no placeholder, nothing to expand)
    }

    private FolderNodeViewModel()
    {
        Name = "Loading…";
        FullPath = string.Empty;
        IsPlaceholder = true;
        _childrenRequested = true; // a placeholder never needs loading
    }

    /// <summary>Loads the real folder children replacing <b>Children</b> with the actual folders.</summary>
    public async Task LoadChildrenAsync()
    {
        if (IsMissing || _childrenRequested || _fileSystem is null || _specialFolders is null)
            return;

        // Set before the await so that a second expand while the listing is still running returns
        // early instead of listing twice.
        _childrenRequested = true;

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so Children, which the tree
            // binds to, is changed on that context.
            var foldersOnly = await _fileSystem.GetDirectoriesAsync(FullPath, _options.ShowHiddenItems).ConfigureAwait(true);
            Children.Clear();
            foreach (var directory in foldersOnly)
                Children.Add(this.CreateChild(directory));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that fails to list ends up with no children, so it no longer shows an
            // expander. IsAccessDenied is true only for UnauthorizedAccessException and is false
            // after an IOException.
            Children.Clear();
            IsAccessDenied = ex is UnauthorizedAccessException;
        }
    }

    /// <summary>
    /// Re-lists the folder's children in-place, keeping the nodes whose path survived and adding /
    /// removing / reordering the rest. Unlike <see cref="LoadChildrenAsync"/> (which wipes and rebuilds on
    /// first expand), this is used when the set of visible children changed — e.g. toggling
    /// show-hidden-items — so existing nodes keep their state. Deep descendants must be refreshed by
    /// their own node (the caller recurses).
    /// </summary>
    public async Task ReloadChildrenAsync()
    {
        // Only folders whose children were already loaded; a folder never expanded keeps its placeholder.
        if (IsPlaceholder || !_childrenRequested || _fileSystem is not { } fileSystem || !this._canExpand)
            return;

        IReadOnlyList<FileSystemEntry> folders;
        try { folders = await fileSystem.GetDirectoriesAsync(FullPath, _options.ShowHiddenItems).ConfigureAwait(true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }

        // Uses case-insensitive matching like IndexOfChild. The two must agree, or a kept child
        // would be re-created.
        var visible = folders.Select(d => d.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Walks backwards so RemoveAt does not shift the indices still to be visited. Placeholders
        // are always dropped because they have no real path.
        for (var i = Children.Count - 1; i >= 0; i--)   // drop the children no longer visible
            if (Children[i].IsPlaceholder || !visible.Contains(Children[i].FullPath))
                Children.RemoveAt(i);

        // After the removals every remaining child appears in folders, so a found index is never
        // below i. For example, children [B, A] with folders [A, B, C] becomes [A, B] after
        // Move(1, 0), keeps B in place, then becomes [A, B, C] after Insert(2, C).
        for (var i = 0; i < folders.Count; i++)
        {
            var j = IndexOfChild(folders[i].FullPath);
            if (j == i) continue;                       // already in place
            if (j >= 0) Children.Move(j, i); else Children.Insert(i, CreateChild(folders[i]));
        }
    }

    private int IndexOfChild(string path)
    {
        for (var i = 0; i < Children.Count; i++)
            if (string.Equals(Children[i].FullPath, path, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private FolderNodeViewModel CreateChild(FileSystemEntry directory)
        => new(directory.Name, directory.FullPath,
            _specialFolders!.GetFolderIcon(directory.LinkTarget ?? directory.FullPath),
            _fileSystem!, _specialFolders!, _options);

    /// <summary>
    /// The folders currently instantiated in the tree: the root plus every folder whose children have
    /// been loaded. Folders never expanded have placeholder children, which are excluded (their on-disk
    /// subfolders aren't loaded yet but will appear when the parent is opened).
    /// </summary>
    public IEnumerable<FolderNodeViewModel> LoadedDescendants()
    {
        // Breadth-first, so each parent is yielded before its children.
        var queue = new Queue<FolderNodeViewModel>([this]);
        while (queue.TryDequeue(out var node))
        {
            yield return node;
            foreach (var c in node.Children.Where(c => !c.IsPlaceholder))
                queue.Enqueue(c);
        }
    }

    // Creates the throwaway child that makes a folder expandable.
    private static FolderNodeViewModel CreatePlaceholder() => new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FavoriteTip))]
    private bool _isMissing;

    public string Name { get; }
    /// <summary>Full path of the folder (empty for the placeholder child).</summary>
    public string FullPath { get; }
    public FileIcon Icon { get; }
    /// <summary>True for the throwaway child used to make a folder expandable.</summary>
    public bool IsPlaceholder { get; }

    /// <summary>True for the first folder of a synthetic tree section (used to render a header above it).</summary>
    public bool IsSectionStart { get; init; }

    public bool IsEjectable { get; init; }
    /// <summary>True if this folder is pinned to Quick Access.</summary>
    public bool IsFavorite { get; init; }

    /// <summary>The immediate child folders.</summary>
    public ObservableCollection<FolderNodeViewModel> Children { get; } = [];

    /// <summary>True while the folder is expanded in the tree.</summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    /// <summary>
    /// Non-favorites get null. A missing favorite gets the removal hint followed by the path. Any
    /// other favorite gets just the path.
    /// </summary>
    public string? FavoriteTip => IsFavorite ? IsMissing ? $"This folder can't be found. Click to remove it.\n{FullPath}" : FullPath : null;

    /// <summary>
    /// The cloud status of this folder, or <c>null</c> for local-only folders.
    /// </summary>
    public CloudInfoViewModel? Cloud { get; init; }

    /// <summary>True when this folder could not be opened because of insufficient permissions.</summary>
    [ObservableProperty]
    public partial bool IsAccessDenied { get; private set; }
    partial void OnIsMissingChanged(bool value)
    {
        if (IsPlaceholder || _fileSystem is null || !_canExpand)
            return;

        // Collapses first so the tree does not show an expanded node with no children.
        IsExpanded = false;
        Children.Clear();
        // A missing folder is marked as requested so it never lists. When it reappears, the flag
        // is cleared and the placeholder is restored, so the next expand lists it fresh.
        this._childrenRequested = value;
        if (!value)
            Children.Add(CreatePlaceholder());
    }
    partial void OnIsExpandedChanged(bool value)
    {
        if (value)
            LoadChildrenAsync();
    }
}
