using System.Collections.Generic;
using System.IO;

namespace TorleVan.Core.Models;

/// <summary>deleting a batch partially failed: some items made it to the bin, this carries the ones that did so the caller can still undo them</summary>
public sealed class TrashFailedException(IReadOnlyList<TrashedItem> trashed, string message) : IOException(message)
{
  /// <summary>the items that were successfully moved to the Recycle Bin before the failure</summary>
  public IReadOnlyList<TrashedItem> Trashed { get; } = trashed;
}
