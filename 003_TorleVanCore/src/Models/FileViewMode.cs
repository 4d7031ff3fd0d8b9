namespace TorleVan.Core.Models;

/// <summary>
/// How a panel shows its folder: as a list with each file's details, or as icons.
/// </summary>
public enum FileViewMode
{
    /// <summary>
    /// One row per item, with columns for its details.
    /// </summary>
    Details,

    /// <summary>
    /// A grid of icons or thumbnails.
    /// </summary>
    Icons
}
