using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

/// <summary>
/// Reads folders and items; listing and searching leave hidden items out unless they are asked for.
/// </summary>
public interface IFileSystemService
{
    /// <summary>
    /// Lists the subfolders of a folder. Hidden ones are omitted unless <paramref name="includeHidden"/> is true.
    /// </summary>
    Task<IReadOnlyList<FileSystemEntry>> GetDirectoriesAsync(string path, bool includeHidden = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the items in a folder. Hidden items are omitted unless <paramref name="includeHidden"/> is true.
    /// </summary>
    Task<IReadOnlyList<FileSystemEntry>> GetEntriesAsync(string path, bool includeHidden = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds items under a folder, its subfolders and the subfolders of those, a batch at a time.
    /// </summary>
    IAsyncEnumerable<IReadOnlyList<FileSystemEntry>> SearchSubfoldersAsync(
        string path, NameSearch search, bool includeHidden = false, CancellationToken cancellationToken = default);

    /// <returns><see langword="true"/> when the path is an existing folder.</returns>
    bool DirectoryExists(string path);

    /// <summary>
    /// Gets the detailed properties of an item.
    /// </summary>
    FileSystemItemDetails GetDetails(string path);

    /// <summary>
    /// Measures the files and folders at the paths on a background thread, reporting results as
    /// it goes.
    /// </summary>
    Task<FolderContents> MeasureAsync(IReadOnlyList<string> paths, IProgress<FolderContents>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Calls <paramref name="changed"/> whenever items in this folder change.
    /// Returns a disposable that stops watching.
    /// </summary>
    IDisposable WatchFolder(string path, Action changed);
}
