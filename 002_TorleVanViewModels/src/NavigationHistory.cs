namespace TorleVan.ViewModels;

/// <summary>
/// The linear back/forward history of a file list. Visiting a path from the middle of the history drops
/// the entries that could only be reached by going back first, exactly like a browser does.
/// </summary>
public sealed class NavigationHistory {
  private readonly List<string> _entries = new List<string>();
  /// <summary>
  /// -1 means nothing has been visited yet, so Current is null and neither direction is possible.
  /// </summary>
  private int _index = -1;

  public string? Current => _index < 0 ? null : _entries[_index];

  public bool CanGoBack => _index > 0;
  public bool CanGoForward => _index < _entries.Count - 1;

  /// <summary>
  /// Records a visit to <paramref name="path"/>, or does nothing when that is already the current path.
  /// </summary>
  public void Visit(string path) {
    // Repeat visits to the current path leave the history, including any forward entries,
    // untouched.
    if (path == Current)
      return;

    // Drops every entry after the current one, so a new visit discards the forward history.
    _entries.RemoveRange(_index + 1, _entries.Count - _index - 1);
    _entries.Add(path);
    _index++;
  }

  /// <summary>
  /// Goes back one entry and returns the path now current. Throws when <see cref="CanGoBack"/> is false.
  /// </summary>
  public string GoBack() {
    if (!CanGoBack)
      throw new InvalidOperationException("Nothing to go back to.");
    return _entries[--_index];
  }

  /// <summary>
  /// Goes forward one entry and returns the path now current. Throws when <see cref="CanGoForward"/> is false.
  /// </summary>
  public string GoForward() {
    if (!CanGoForward)
      throw new InvalidOperationException("Nothing to go forward to.");
    return _entries[++_index];
  }
}
