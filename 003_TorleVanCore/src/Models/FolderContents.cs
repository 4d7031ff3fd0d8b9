namespace TorleVan.Core.Models;

/// <summary>
/// Summary of a folder's contents: total size plus file and folder counts.
/// </summary>
public sealed record FolderContents(long Size, int FileCount, int FolderCount)
{
    /// <summary>
    /// One shared instance; records are immutable, so callers can reuse it freely.
    /// </summary>
    public static FolderContents Empty { get; } = new(0, 0, 0);
}
