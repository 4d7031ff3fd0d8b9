namespace TorleVan.Core.Models;

/// <summary>
/// The column a folder's items are sorted by.
/// </summary>
public enum SortColumn
{
    /// <summary>
    /// Name, date changed, type and size are the columns every folder view has.
    /// </summary>
    Name,
    Modified,
    Type,
    Size,

    /// <summary>Where a searched item lives.</summary>
    Folder,

    /// <summary>The tag colours an item has.</summary>
    Tags
}
