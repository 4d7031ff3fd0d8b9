using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

/// <summary>
/// Colour tags on files and folders; TagsChanged lets open views refresh when tags change.
/// </summary>
public interface ITagService
{
    /// <returns>The item's tags; empty when there are none or nothing can be read.</returns>
    IReadOnlyList<FileTag> GetTags(string path);

    /// <summary>Replaces the item's tags with those given; an empty list removes them all.</summary>
    void SetTags(string path, IReadOnlyList<FileTag> tags);

    /// <summary>
    /// Gives the target the source's tags.
    /// </summary>
    void CopyTags(string source, string target);

    /// <returns>The tag for a colour.</returns>
    FileTag ColorTag(TagColor color);

    /// <summary>Every path with a tag of the given colour, in any order.</summary>
    IAsyncEnumerable<string> FindAsync(TagColor color, CancellationToken cancellationToken = default);

    /// <summary>
    /// Raised with a path once its tags have changed.
    /// </summary>
    event EventHandler<string>? TagsChanged;
}
