using System.Windows.Input;

namespace TorleVan.ViewModels;

/// <summary>
/// One program in the "Open With" menu: its name, the action that opens the clicked items with it, and
/// optionally the raw bytes of its icon.
/// </summary>
public sealed record OpenWithEntry(string Name, ICommand Command, byte[]? Icon = null) {
  /// <summary>
  /// True when <see cref="Icon"/> carries image bytes the UI can turn into an image. The bytes are raw
  /// icon data; a missing value means there is no image, so the row renders without one.
  /// </summary>
  public bool HasIcon => Icon != null;
}
