using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

/// <summary>
/// File work inside folders; paths are full paths, and the long-running calls report progress and
/// take cancellation.
/// </summary>
public interface IFileOperationService
{
    /// <summary>
    /// Copies the given paths into the destination folder and returns the path each one was
    /// written to.
    /// </summary>
    Task<IReadOnlyList<string>> CopyAsync(IReadOnlyList<string> sources, string destinationFolder,
        IProgress<FileOperationProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every name a transfer of these paths into this folder would run into. An empty list is a
    /// transfer that runs as it stands.
    /// </summary>
    IReadOnlyList<NameConflict> FindNameConflicts(IReadOnlyList<string> sources, string destinationFolder, bool move);

    /// <summary>
    /// The names a merge of the folders at <paramref name="conflict"/> would run into in turn.
    /// </summary>
    IReadOnlyList<NameConflict> FindNameConflictsInside(NameConflict conflict);

    /// <summary>
    /// Copies or moves the paths into the destination folder and returns a pair for each item
    /// done, under the name an answer may have changed: the path it was named at, then the path it
    /// was written to.
    /// </summary>
    Task<IReadOnlyList<(string SourcePath, string ResultPath)>> TransferAsync(
        IReadOnlyList<string> sources, string destinationFolder, bool move, NameConflictChoices choices,
        IProgress<FileOperationProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Renames an item in its current folder and returns its new path, so the caller can keep the
    /// item selected.
    /// </summary>
    Task<string> RenameAsync(string path, string newName);

    /// <summary>
    /// Creates a folder in the given parent folder, with a name nothing is using yet, and returns the
    /// path of the new folder.
    /// </summary>
    Task<string> CreateFolderAsync(string parentFolder);

    /// <summary>
    /// Creates a file of the given type in the parent folder, with a name nothing is using yet, and
    /// returns the path of the new file.
    /// </summary>
    Task<string> CreateFileAsync(string parentFolder, NewFileType type);

    /// <summary>
    /// Moves the item to the given destination path in one step.
    /// </summary>
    Task MoveItemAsync(string sourcePath, string destinationPath, string? makeFoldersBelow = null);

    /// <summary>
    /// Creates a zip of the given paths in the destination folder and returns the path of the
    /// archive it wrote.
    /// </summary>
    Task<string> CompressAsync(IReadOnlyList<string> sources, string destinationFolder,
        IProgress<FileOperationProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Extracts a zip into its own folder next to the archive and returns that folder.
    /// </summary>
    Task<string> ExtractAsync(string zipPath, IProgress<FileOperationProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Deletes the items for good, with no bin to recover from.</summary>
    Task DeletePermanentlyAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default);

    /// <summary>Whether the two paths are on the same volume.</summary>
    bool AreOnSameVolume(string path, string otherPath);

    /// <summary>
    /// Moves the given paths into the destination folder and returns the path each one was then
    /// found at.
    /// </summary>
    Task<IReadOnlyList<string>> MoveAsync(IReadOnlyList<string> sources, string destinationFolder,
        IProgress<FileOperationProgress>? progress = null, CancellationToken cancellationToken = default);
}
