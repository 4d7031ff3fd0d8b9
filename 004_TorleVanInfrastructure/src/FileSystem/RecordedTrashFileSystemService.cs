using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.FileSystem;

/// <summary>
/// The Explorer view of the app's recorded trash: the folder itself, with each entry carrying the place
/// its file was removed from — the same sort and the same filter as any other folder, since this only
/// supplies what isn't on disk. Anything else passes through to the inner service unchanged.
/// </summary>
public sealed class RecordedTrashFileSystemService(IFileSystemService inner, string trashPath, TrashRecord record) : IFileSystemService
{
    // The inner service is where listing, searching, watching and measuring actually happen — this class
    // only decorates them. Its recorded removal metadata comes back by path from the record.
    private IFileSystemService _inner = inner;
    private readonly string _trashPath = trashPath;
    private readonly TrashRecord _record = record;

    /// <summary>
    /// Both paths are normalised and compared without case, so a trailing separator or relative
    /// form still matches the trash folder.
    /// </summary>
    private bool IsTrash(string path)
        => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(_trashPath)), StringComparison.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<FileSystemEntry>> GetEntriesAsync(string path, bool includeHidden = false, CancellationToken cancellationToken = default)
    {
        var entries = await _inner.GetEntriesAsync(path, includeHidden, cancellationToken);
        // Folders other than the trash, and an empty trash, skip the record lookup altogether.
        if (!IsTrash(path) || entries.Count == 0) return entries;
        // The record is read on a worker thread, so the listing's caller is not blocked by it.
        var originals = await Task.Run(_record.OriginalPaths, cancellationToken);
        if (originals.Count == 0) return entries;
        var recorded = new List<FileSystemEntry>();
        // Entries with no record keep their original value, so a file put in the trash by other
        // means still shows, just without an origin.
        recorded.AddRange(entries.Select(entry => originals.TryGetValue(TrashRecord.Key(entry.FullPath), out var original)
            ? entry with { OriginalPath = original }
            : entry));
        return recorded.AsReadOnly();
    }

    public Task<IReadOnlyList<FileSystemEntry>> GetDirectoriesAsync(string path, bool includeHidden = false, CancellationToken cancellationToken = default)
        => _inner.GetDirectoriesAsync(path, includeHidden, cancellationToken);

    public IAsyncEnumerable<IReadOnlyList<FileSystemEntry>> SearchSubfoldersAsync(string path, NameSearch search, bool includeHidden = false, CancellationToken cancellationToken = default)
        => _inner.SearchSubfoldersAsync(path, search, includeHidden, cancellationToken);

    public bool DirectoryExists(string path) => _inner.DirectoryExists(path);

    public FileSystemItemDetails GetDetails(string path) => _inner.GetDetails(path);

    public Task<FolderContents> MeasureAsync(IReadOnlyList<string> paths, IProgress<FolderContents>? progress = null, CancellationToken cancellationToken = default)
        => _inner.MeasureAsync(paths, progress, cancellationToken);

    public IDisposable WatchFolder(string path, Action changed) => _inner.WatchFolder(path, changed);
}
