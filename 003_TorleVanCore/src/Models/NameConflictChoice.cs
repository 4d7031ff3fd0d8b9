namespace TorleVan.Core.Models;

/// <summary>
/// What a transfer does about an item whose name is already in the folder it is going to.
/// </summary>
public enum NameConflictChoice
{
    /// <summary>
    /// Keeps the item already there and writes the new one under a name not yet in use.
    /// </summary>
    KeepBoth,
    /// <summary>
    /// Puts the incoming item in place of the one already there.
    /// </summary>
    Replace,
    /// <summary>
    /// Leaves the item already there and does not transfer this one.
    /// </summary>
    Skip,
    /// <summary>
    /// For folders, the contents are combined, and names clashing inside are found with
    /// FindNameConflictsInside.
    /// </summary>
    Merge
}
