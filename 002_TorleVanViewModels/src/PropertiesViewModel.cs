using System.IO;
using System.Globalization;
using System.Threading;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorleVan.ViewModels;

/// <summary>
/// Property sheet for one or more paths: an immediate size for a file or shallow
/// folder, an on-demand measurement for folders, plus name, type, location,
/// dates and attributes. Holds no UI types - the view binds and owns the icon.
/// </summary>
public partial class PropertiesViewModel : ViewModelBase
{
    private readonly IFileSystemService _fileSystem;
    private readonly IReadOnlyList<FileSystemItemDetails> _items;
    private readonly IFileTypeService? _types;
    private readonly FileSystemEntry? _iconEntry;
    /// <summary>
    /// One source per view model: after Cancel, any later CalculateAsync call sees a cancelled
    /// token and stops straight away.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    /// <summary>The pixel size the property dialog asks the shell for.</summary>
    public const int SystemIconSize = 64;

    public PropertiesViewModel(IFileSystemService fileSystem, IReadOnlyList<string> paths,
        SpecialFolders specialFolders, IFileTypeService? types = null)
        : this(fileSystem, ReadDetails(fileSystem, paths), specialFolders, types)
    {
    }

    public PropertiesViewModel(IFileSystemService fileSystem, IReadOnlyList<FileSystemItemDetails> items,
        SpecialFolders specialFolders, IFileTypeService? types = null)
    {
        _fileSystem = fileSystem;
        _types = types;
        _items = items;

        var entries = items.Select(i =>
            new FileSystemEntry(i.Name, i.FullPath, i.IsDirectory, i.Size, i.Modified, IsPackage: i.IsPackage)).ToList();
        var single = _items.Count == 1 ? _items[0] : null;

        Name = single?.Name ?? $"{_items.Count} items";

        // A single folder asks SpecialFolders so known folders get their own glyph; other single
        // items use the file-type icon.
        Icon = single is not null ? entries[0].IsFolder ? specialFolders.GetFolderIcon(single.FullPath) : FileTypes.GetIcon(entries[0])
            : _items.All(i => i.IsDirectory) ? FileIcon.Folder : FileIcon.File;
        // A single non-folder gets its real icon from the shell; folders keep the
        // built-in glyphs, other multi-selections show a document icon.
        _iconEntry = single is not null && !entries[0].IsFolder ? entries[0] : null;

        // Injected services apply their custom type names; plain items (the tests) use the defaults.
        var distinctTypes = entries.Select(entry => types?.GetTypeName(entry) ?? FileTypes.GetTypeName(entry)).Distinct().ToList();
        // A multi-selection whose items all share a type reads "All of type X"; a single item
        // shows its bare type name.
        TypeName = distinctTypes.Count == 1 ? (single is null ? "All of type " + distinctTypes[0] : distinctTypes[0]) : "Multiple types";

        // A root path has no parent directory, so the path itself stands as its location. Paths
        // are compared case-insensitively, so C:\A and c:\a count as one folder.
        var distinctLocations = _items.Select(i => Path.GetDirectoryName(i.FullPath) ?? i.FullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Location = distinctLocations.Count == 1 ? distinctLocations[0] : "Multiple folders";

        // Single folders and multi-selections are measured on demand; a single file shows its own size only.
        ShowsContents = _items.Count > 1 || (single?.IsDirectory ?? false);

        if (single is not null)
        {
            Created = FormatDate(single.Created);
            Modified = FormatDate(single.Modified);
            Accessed = FormatDate(single.Accessed);
            IsReadOnly = single.IsReadOnly;
            IsHidden = single.IsHidden;
        }

        // Shallow totals shown before any measurement: Size sums the items' own sizes and only
        // non-folders count as files. Two files of 10 and 20 bytes plus a folder show "30 bytes"
        // and "2 files, 1 folder".
        ShowContents(new FolderContents(_items.Sum(i => i.Size), _items.Count(i => !i.IsDirectory), _items.Count(i => i.IsDirectory)));

        // Only a single file is final at construction; folders and multi-selections read as
        // calculating until CalculateAsync replaces the shallow sum with measured totals.
        IsCalculating = ShowsContents;
    }

    /// <summary>
    /// Reads details for each path, skipping ones that fail (raced deletes, access
    /// errors) - the shell only ever hands over real paths.
    /// </summary>
    public static IReadOnlyList<FileSystemItemDetails> ReadDetails(IFileSystemService fileSystem, IReadOnlyList<string> paths)
    {
        var details = new List<FileSystemItemDetails>(paths.Count);
        foreach (var path in paths)
        {
            // Only the caught exception types are dropped; any other failure propagates. Skipped
            // paths shrink the list, so the item count can be lower than the number of paths
            // passed in.
            try { details.Add(fileSystem.GetDetails(path)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }
        }
        return details;
    }

    public string Name { get; }
    public IReadOnlyList<string> Paths => _items.Select(i => i.FullPath).ToList();
    /// <summary>The built-in icon, shown until a real shell icon is loaded.</summary>
    public FileIcon Icon { get; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSystemIcon))]
    private byte[]? systemIcon;
    public bool HasSystemIcon => SystemIcon is not null;

    /// <summary>
    /// Requests the item's own shell icon and swaps it over the built-in one.
    /// Silent no-op on failure, so the caller's icon keeps showing.
    /// </summary>
    public async Task LoadIconAsync()
    {
        if (_types is null || _iconEntry is null) return;
        try
        {
            // Any other exception from the service is not caught and reaches the caller.
            SystemIcon = await _types.GetIconAsync(_iconEntry, SystemIconSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }

    public string TypeName { get; }
    public string Location { get; }
    public bool ShowsContents { get; }
    public bool ShowsDetails => _items.Count == 1;

    /// <summary>Cloud/sync source and placeholder stats, when the selection is one.</summary>
    public CloudInfoViewModel? Cloud { get; init; }
    public string Created { get; }
    public string Modified { get; }
    public string Accessed { get; }
    public bool IsReadOnly { get; }
    public bool IsHidden { get; }

    /// <summary>The folder's total size, refreshed live as a measurement runs.</summary>
    [ObservableProperty]
    private string sizeText = string.Empty;
    /// <summary>File and folder counts for the same measurement.</summary>
    [ObservableProperty]
    private string containsText = string.Empty;
    [ObservableProperty]
    private bool isCalculating;

    /// <summary>
    /// Measures the folder's contents, streaming progress into the texts and
    /// leaving the final totals in place. Cancellable via <see cref="Cancel"/>.
    /// </summary>
    public async Task CalculateAsync()
    {
        if (!ShowsContents) return;

        IsCalculating = true;
        // Progress callbacks are posted asynchronously and can land after the final totals; the
        // IsCalculating guard drops them, because the finally block clears the flag before they
        // run.
        var progress = new Progress<FolderContents>(contents => { if (IsCalculating) ShowContents(contents); });
        try
        {
            var paths = _items.Select(i => i.FullPath).ToList();
            // All selected paths go into one measurement, so a multi-selection reports a combined
            // total.
            ShowContents(await _fileSystem.MeasureAsync(paths, progress, _cancellation.Token));
        }
        catch (OperationCanceledException)
        {
            // The totals accumulated so far stay on screen.
        }
        finally
        {
            IsCalculating = false;
        }
    }

    /// <summary>Stops a running measurement.</summary>
    public void Cancel() => _cancellation.Cancel();

    private void ShowContents(FolderContents contents)
    {
        // Sizes under 1024 bytes skip the exact byte count, which would only repeat the formatted
        // value. 1536 shows the formatted size followed by "(1,536 bytes)" in the current culture.
        SizeText = contents.Size < 1024
            ? ByteSizeFormatter.Format(contents.Size)
            : string.Create(CultureInfo.CurrentCulture, $"{ByteSizeFormatter.Format(contents.Size)} ({contents.Size:N0} bytes)");
        ContainsText = string.Create(CultureInfo.CurrentCulture,
            $"{contents.FileCount:N0} {(contents.FileCount == 1 ? "file" : "files")}, {contents.FolderCount:N0} {(contents.FolderCount == 1 ? "folder" : "folders")}");
    }

    /// <summary>
    /// "F" is the full date and long time pattern of the current culture.
    /// </summary>
    private static string FormatDate(DateTime value) => value.ToString("F", CultureInfo.CurrentCulture);
}
