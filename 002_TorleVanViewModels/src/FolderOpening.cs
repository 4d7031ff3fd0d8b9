namespace TorleVan.ViewModels;

/// <summary>
/// One top-level folder window the shell asks for, with the paths inside it the
/// user started out on. The folder itself is never among them.
/// </summary>
public sealed record FolderOpening(string Folder, IReadOnlyList<string> Select)
{
    public const int MaxWindows = 10;

    /// <summary>
    /// The windows one shell request asks for. A path with no folder of its own
    /// asks for its parent's window with the path pre-selected, so a single file
    /// opened from the shell finds its own window instead of spawning its parent's.
    /// <paramref name="reveal"/> makes the entry folder itself selectable too,
    /// which is what <c>/select</c> wants; <paramref name="exists"/> and
    /// <paramref name="isFolder"/> decide files versus folders against whoever is
    /// asking rather than against the disk. Grouped
    /// case-insensitive off Linux, case-sensitive on it, capped at
    /// <see cref="MaxWindows"/>.
    /// </summary>
    public static IReadOnlyList<FolderOpening> For(
        IEnumerable<string> paths, bool reveal, Func<string, bool> isFolder, Func<string, bool> exists,
        bool? ignoreCase = null)
    {
        // An explicit ignoreCase overrides the platform default.
        var comparison = (ignoreCase ?? !OperatingSystem.IsLinux())
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var openings = new List<(string Folder, List<string> Select)>();
        foreach (var path in paths)
        {
            // Relative paths are dropped rather than resolved against this process's working
            // directory.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
                continue;
            // Trimming the trailing separator makes "C:\a\" and "C:\a" the same key, and keeps
            // GetDirectoryName from returning the folder itself.
            var resolved = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            if (!exists(resolved))
                continue;
            var parent = Path.GetDirectoryName(resolved);
            // A drive root has no parent, so even with reveal it opens as its own window with
            // nothing selected.
            if ((!reveal && isFolder(resolved)) || parent is null)
            {
                if (!openings.Any(opening =>
                        string.Equals(opening.Folder, resolved, comparison) && opening.Select.Count == 0))
                    openings.Add((resolved, []));
            }
            else
            {
                // Only a window that already has selections collects siblings, so opening a folder
                // and a file inside it gives two windows, not one.
                var siblings = openings.FindIndex(opening =>
                    string.Equals(opening.Folder, parent, comparison) && opening.Select.Count > 0);
                if (siblings < 0)
                    openings.Add((parent, [resolved]));
                else if (!openings[siblings].Select.Any(selected => string.Equals(selected, resolved, comparison)))
                    openings[siblings].Select.Add(resolved);
            }
            if (openings.Count > MaxWindows)
                break;
        }
        // Add one past the cap then break on it, so Take returns exactly MaxWindows; eleven
        // distinct paths still yield ten windows.
        return openings.Take(MaxWindows).Select(opening => new FolderOpening(opening.Folder, opening.Select)).ToList();
    }
}
