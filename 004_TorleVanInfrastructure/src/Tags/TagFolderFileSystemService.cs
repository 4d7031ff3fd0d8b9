using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Tags;

/// <summary>
/// The Explorer view of a tag's folder (<c>tags:Red</c>): every item the tag service finds with
/// that colour, each listed as its own folder lists it, and watched through the service's
/// TagsChanged. Any other path passes through to the inner service unchanged.
/// </summary>
public sealed class TagFolderFileSystemService(IFileSystemService inner, ITagService tags) : IFileSystemService
{
  public async Task<IReadOnlyList<FileSystemEntry>> GetEntriesAsync(string path, bool includeHidden = false, CancellationToken cancellationToken = default)
  {
    if (!TagFolders.TryGetColor(path, out TagColor color))
    {
      return await inner.GetEntriesAsync(path, includeHidden, cancellationToken);
    }

    var found = new HashSet<string>(StringComparer.Ordinal);
    await foreach (string tagged in tags.FindAsync(color, cancellationToken))
    {
      found.Add(Path.TrimEndingDirectorySeparator(tagged));
    }

    // Each folder holding a tagged item is listed once, and only the tagged items are kept.
    var entries = new List<FileSystemEntry>();
    foreach (string folder in found.Select(Path.GetDirectoryName).OfType<string>().Distinct())
    {
      try
      {
        entries.AddRange((await inner.GetEntriesAsync(folder, includeHidden, cancellationToken)).Where(entry => found.Contains(entry.FullPath)));
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
      {
        // A folder gone or shut since the search leaves its items out.
      }
    }
    return entries;
  }

  public async Task<IReadOnlyList<FileSystemEntry>> GetDirectoriesAsync(string path, bool includeHidden = false, CancellationToken cancellationToken = default)
    => TagFolders.IsTagFolder(path)
      ? (await GetEntriesAsync(path, includeHidden, cancellationToken)).Where(entry => entry.IsFolder).ToList()
      : await inner.GetDirectoriesAsync(path, includeHidden, cancellationToken);

  public IAsyncEnumerable<IReadOnlyList<FileSystemEntry>> SearchSubfoldersAsync(string path, NameSearch search, bool includeHidden = false, CancellationToken cancellationToken = default)
    => inner.SearchSubfoldersAsync(path, search, includeHidden, cancellationToken);

  public bool DirectoryExists(string path) => TagFolders.IsTagFolder(path) || inner.DirectoryExists(path);

  public FileSystemItemDetails GetDetails(string path) => inner.GetDetails(path);

  public Task<FolderContents> MeasureAsync(IReadOnlyList<string> paths, IProgress<FolderContents>? progress = null, CancellationToken cancellationToken = default)
    => inner.MeasureAsync(paths, progress, cancellationToken);

  public IDisposable WatchFolder(string path, Action changed)
  {
    if (!TagFolders.IsTagFolder(path))
    {
      return inner.WatchFolder(path, changed);
    }

    EventHandler<string> handler = (_, _) => changed();
    tags.TagsChanged += handler;
    return new Unsubscribe(() => tags.TagsChanged -= handler);
  }

  private sealed class Unsubscribe(Action stop) : IDisposable
  {
    public void Dispose() => stop();
  }
}
