namespace TorleVan.ViewModels;

/// <summary>
/// Helpers for treating paths as the text the rest of the app wraps them in.
/// </summary>
public static partial class PathText {
  /// <summary>
  /// Whether <paramref name="path"/> is <paramref name="folder"/> itself or anything inside it, comparing
  /// case-insensitively and ignoring trailing separators and which separator was used.
  /// </summary>
  public static bool IsSameOrInside(string path, string folder) {
    // Both sides are brought to the same separator and stripped of trailing ones, so "C:/a/" and
    // "C:\a" match.
    string a = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                   .TrimEnd(Path.DirectorySeparatorChar);
    string b = folder.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                     .TrimEnd(Path.DirectorySeparatorChar);

    if (a.Equals(b, StringComparison.OrdinalIgnoreCase))
      return true;

    // The separator check stops "C:\ab" from counting as inside "C:\a".
    return a.Length > b.Length
        && a.StartsWith(b, StringComparison.OrdinalIgnoreCase)
        && a[b.Length] == Path.DirectorySeparatorChar;
  }

  /// <summary>
  /// The file <paramref name="url"/> names when it is written as a path inside <paramref name="baseFolder"/>
  /// in either separator style and is not a symlink, <see langword="null"/> otherwise. A symlink is read
  /// through to whatever it points at by <see cref="Path.Exists"/>, so clicking a link would open where it
  /// leads rather than the link itself.
  /// </summary>
  public static string? LocalImage(string baseFolder, string url) {
    // Paths that are symbolic links are rejected.
    return LocalImage(baseFolder, url, part => new FileInfo(part).LinkTarget is not null);
  }

  /// <summary>
  /// The same, with <paramref name="isLink"/> telling whether a path is a symlink: each folder from
  /// <paramref name="baseFolder"/> down to the file is asked, so no part of the way leads elsewhere.
  /// </summary>
  public static string? LocalImage(string baseFolder, string url, Func<string, bool> isLink) {
    string full;
    try {
      // The address is unescaped first: "my%20shot.png" names "my shot.png".
      full = Path.GetFullPath(Path.Combine(baseFolder, Uri.UnescapeDataString(url).Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
    } catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) {
      return null;
    }

    string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseFolder));
    if (!IsSameOrInside(full, root) || full.Length <= root.Length)
      return null;

    // Every step below the base folder, the file itself included.
    string part = root;
    foreach (string name in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)) {
      part = Path.Combine(part, name);
      if (isLink(part))
        return null;
    }
    return File.Exists(full) ? full : null;
  }

  /// <summary>
  /// The paths as text for the clipboard, each one per line; with <paramref name="explorerStyle"/>
  /// each one is additionally wrapped in double quotes so that pasting works correctly in Explorer.
  /// </summary>
  public static string ForClipboard(IReadOnlyList<string> paths, bool explorerStyle) {
    // The Explorer style joins with CRLF and quotes each path; the other style joins with a bare
    // LF and no quotes.
    return explorerStyle
        ? string.Join("\r\n", paths.Select(path => "\"" + path + "\""))
        : string.Join("\n", paths);
  }
}
