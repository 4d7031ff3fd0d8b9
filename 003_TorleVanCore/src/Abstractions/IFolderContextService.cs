using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

/// <summary>
/// Reads what is worth knowing about a folder for an assistant and assembles it.
/// </summary>
public interface IFolderContextService
{
    /// <summary>
    /// Reads the folder and assembles its context up to the budgets in the options.
    /// </summary>
    Task<FolderContext> BuildAsync(string folder, FolderContextOptions options, CancellationToken cancellationToken = default);

    /// <returns>
    /// A key that singles the folder out from every other folder.
    /// </returns>
    string GetFolderId(string folder);
}
