using System.Runtime.CompilerServices;
using System.Threading.Channels;

using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Tags;

/// <summary>
/// Read and write the colour tags on a path and raise an event for each change.
/// </summary>
public abstract class TagServiceBase : ITagService
{
  public event EventHandler<string>? TagsChanged;

  public IReadOnlyList<FileTag> GetTags(string path)
  {
    try
    {
      return Read(path);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
    {
      // An unreadable or invalid path counts as untagged, so copying and searching skip it instead
      // of failing.
      return [];
    }
  }

  public void SetTags(string path, IReadOnlyList<FileTag> tags)
  {
    Write(path, tags);
    // Raised only after Write returns; a throwing Write raises no event.
    TagsChanged?.Invoke(this, path);
  }

  /// <summary>
  /// Hands the tags of the source over to the target, unless the source has none
  /// or the target already carries the same ones.
  /// </summary>
  public void CopyTags(string source, string target)
  {
    IReadOnlyList<FileTag> tags = GetTags(source);
    // Reading the target first skips a write, and its TagsChanged event, when the tags already
    // match in the same order.
    if (tags.Count > 0 && !GetTags(target).SequenceEqual(tags))
    {
      SetTags(target, tags);
    }
  }

  /// <summary>
  /// Nothing is read or written here: the tag is a function of the colour alone.
  /// </summary>
  public virtual FileTag ColorTag(TagColor color) => FileTag.For(color);

  /// <summary>
  /// Walk the user profile and yield whatever carries the requested colour.
  /// </summary>
  public virtual async IAsyncEnumerable<string> FindAsync(TagColor color, [EnumeratorCancellation] CancellationToken cancellationToken = default)
  {
    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    Channel<string> found = Channel.CreateUnbounded<string>();
    using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

    // The walker runs with CancellationToken.None so it always starts and always reaches the
    // finally that completes the writer, even when cancellation comes before it runs.
    Task walker = Task.Run(() =>
    {
      try
      {
        EnumerationOptions options = new()
        {
          RecurseSubdirectories = true,
          IgnoreInaccessible = true,
          AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        };

        foreach (string path in Directory.EnumerateFileSystemEntries(home, "*", options))
        {
          stop.Token.ThrowIfCancellationRequested();

          if (GetTags(path).Any(tag => tag.Color == color))
          {
            // TryWrite never fails on an unbounded channel unless the writer is completed, which
            // happens only after this loop.
            found.Writer.TryWrite(path);
          }
        }
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
      {
      }
      finally
      {
        // Until the writer is completed the reader keeps waiting.
        found.Writer.TryComplete();
      }
    }, CancellationToken.None);

    // The reader ignores the token; cancellation is checked per item instead. However the
    // reading ends, by cancellation or a consumer that stops early, the walker is stopped and
    // awaited.
    try
    {
      await foreach (string path in found.Reader.ReadAllAsync(CancellationToken.None))
      {
        if (cancellationToken.IsCancellationRequested)
        {
          break;
        }

        yield return path;
      }
    }
    finally
    {
      stop.Cancel();
      await walker;
    }
  }

  protected abstract IReadOnlyList<FileTag> Read(string path);
  protected abstract void Write(string path, IReadOnlyList<FileTag> tags);
}
