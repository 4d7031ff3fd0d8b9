namespace TorleVan.Core.Models;

/// <summary>
/// One item sitting in the Recycle Bin: where it came from, where it is now inside the trash
/// directory, and when it was trashed.
/// </summary>
public sealed record TrashedItem(string OriginalPath, string TrashPath, DateTime TrashedAt);
