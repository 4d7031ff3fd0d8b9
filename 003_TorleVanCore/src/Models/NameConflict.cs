namespace TorleVan.Core.Models;

/// <summary>One name that's taken: the item being moved or copied, and what it would land on.</summary>
public sealed record NameConflict(
    string Source, string Target, bool SourceIsFolder, bool TargetIsFolder)
{
    /// <summary>A folder landing on a folder can be merged into it.</summary>
    public bool CanMerge => SourceIsFolder && TargetIsFolder;
    /// <summary>
    /// Set when the target folder contains the source, which a move or merge into itself would make
    /// recursive.
    /// </summary>
    public bool TargetHoldsSource { get; init; }
}
