namespace TorleVan.Core.Models;

/// <summary>
/// One item sitting in the Recycle Bin: where it came from, where it is now inside the trash
/// directory, and when it was trashed.
/// </summary>
public sealed record TrashedItem(string OriginalPath, string TrashPath, DateTime TrashedAt)
{
    /// <summary>Where the freedesktop trash keeps the .trashinfo of an item in its files/ folder: beside it, in info/.</summary>
    public static string FreedesktopInfoPath(string trashPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(trashPath))!, "info", Path.GetFileName(trashPath) + ".trashinfo");
}
