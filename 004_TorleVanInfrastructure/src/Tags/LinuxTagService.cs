using System.Text;

using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Tags;

/// <summary>
/// The Linux tag service. Tags are the <c>user.xdg.tags</c> extended attribute, the tag names
/// separated by commas, which other Linux file managers read too; finding them walks the home
/// folder, as the base class does.
/// </summary>
public sealed class LinuxTagService : TagServiceBase
{
  internal const string TagsAttribute = "user.xdg.tags";

  /// <inheritdoc />
  protected override IReadOnlyList<FileTag> Read(string path)
  {
    byte[]? stored = ExtendedAttributes.Read(path, TagsAttribute);
    if (stored == null)
    {
      return [];
    }

    return Encoding.UTF8.GetString(stored)
      .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Select(FileTag.FromName)
      .ToList();
  }

  /// <inheritdoc />
  protected override void Write(string path, IReadOnlyList<FileTag> tags)
  {
    // With no tags the attribute is removed instead of writing an empty list.
    if (tags.Count == 0)
    {
      ExtendedAttributes.Remove(path, TagsAttribute);
    }
    else
    {
      ExtendedAttributes.Write(path, TagsAttribute, Encoding.UTF8.GetBytes(string.Join(",", tags.Select(tag => tag.Name.Replace(",", "")))));
    }
  }
}
