using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace TorleVan.Desktop.Services;

/// <summary>Turns paths into the items the Avalonia storage API works with.</summary>
internal static class StorageItems
{
    /// <summary>Turns the paths into storage items, in the order given. A path is looked up as a
    /// file first and then as a folder; one that is neither is left out. The work runs off the
    /// calling thread.</summary>
    public static Task<List<IStorageItem>> FromPathsAsync(IStorageProvider storage, IReadOnlyList<string> paths)
        => Task.Run(async () =>
        {
            // Sized for the case where every path resolves.
            var items = new List<IStorageItem>(paths.Count);
            foreach (var path in paths)
            {
                // A path that is neither a file nor a folder gives null and is skipped, so the
                // list can be shorter than the paths.
                if (((IStorageItem?)await storage.TryGetFileFromPathAsync(path).ConfigureAwait(false)
                     ?? await storage.TryGetFolderFromPathAsync(path).ConfigureAwait(false)) is { } item)
                    items.Add(item);
            }
            return items;
        });
}
