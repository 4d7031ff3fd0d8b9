using TorleVan.Core.Abstractions;

namespace TorleVan.ViewModels;

/// <summary>Puts the app's file selection on the OS clipboard and reads it back, and tells whether those files were cut. Files cut here are remembered, because the clipboard's own record may not say so. Writing anything else to the clipboard forgets them.</summary>
public sealed class FileClipboard(IClipboardService clipboard)
{
    private IReadOnlyList<string> _cutPaths = []; private int _writes;

    internal IClipboardService Service => clipboard;

    /// <summary>
    /// Copying clears any remembered cut before writing, so pasted files are not treated as moved.
    /// </summary>
    public async Task CopyAsync(IReadOnlyList<string> paths) { _writes++; _cutPaths = []; await clipboard.SetFilesAsync(paths, isCut: false); }
    public async Task CutAsync(IReadOnlyList<string> paths)
    {
        // The write number lets a later write that lands during the await cancel this cut's
        // memory.
        var write = ++_writes; _cutPaths = [];
        await clipboard.SetFilesAsync(paths, isCut: true);
        // Only if nothing else was written to the clipboard in the meantime.
        if (write == _writes) _cutPaths = paths;
    }

    /// <summary>The files on the clipboard, and whether they were cut. They count as cut if they are the ones cut here, in any order, or if the clipboard itself marks them as cut.</summary>
    public async Task<(IReadOnlyList<string> Paths, bool Cut)> GetAsync()
    {
        var paths = await clipboard.GetFilesAsync();
        // Paths match the remembered cut regardless of order and letter case; otherwise the
        // clipboard's own cut flag decides, asked only when there are files.
        return (paths, _cutPaths.Count > 0 && paths.Order(StringComparer.OrdinalIgnoreCase).SequenceEqual(_cutPaths.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase) || paths.Count > 0 && await clipboard.AreFilesCutAsync());
    }

    /// <summary>Puts the paths on the clipboard as text; any cut is forgotten.</summary>
    public async Task CopyPathsAsTextAsync(IReadOnlyList<string> paths) { _writes++; _cutPaths = []; await clipboard.SetTextAsync(PathText.ForClipboard(paths, OperatingSystem.IsWindows())); }

    /// <summary>Forgets the cut and clears the clipboard once the cut files have been moved.</summary>
    public async Task CompleteCutAsync() { _writes++; _cutPaths = []; await clipboard.ClearAsync(); }
}
