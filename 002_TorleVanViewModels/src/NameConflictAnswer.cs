namespace TorleVan.ViewModels;

// What the user chose when a copy or move collided with names already there.
public enum NameConflictAnswer
{
    /// <summary>
    /// KeepBoth is the zero value, so an unset answer reads as KeepBoth.
    /// </summary>
    KeepBoth,
    Replace,
    Skip,
    Merge,
    DecideEach,
}
