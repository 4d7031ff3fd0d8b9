using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

/// <summary>
/// Names and icons for the items shown in a folder; an icon can be missing.
/// </summary>
public interface IFileTypeService
{
    /// <summary>The human readable type: "File folder", "PNG image", etc.</summary>
    string GetTypeName(FileSystemEntry entry);

    /// <summary>
    /// The item's icon as PNG bytes, or <c>null</c> when there is none.
    /// </summary>
    Task<byte[]?> GetIconAsync(FileSystemEntry entry, int size);
}
