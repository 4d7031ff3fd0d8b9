using System;
using Avalonia.Media;

namespace TorleVan.Desktop.Services;

/// <summary>
/// A constant accent, for when the colour is given rather than read from the platform.
/// </summary>
public sealed class FixedAccent(Color accent) : IAccentSource
{
  /// <summary>
  /// Reads the accent from the `TORLEVAN_ACCENT` variable; <c>null</c> when it is unset or
  /// not a colour, which leaves the styling's colour alone.
  /// </summary>
  public static FixedAccent? FromEnvironment(Func<string, string?> variable) =>
    Color.TryParse(variable("TORLEVAN_ACCENT"), out var colour) ? new FixedAccent(colour) : null;

  public Color Read() => accent;

  /// <summary>
  /// A fixed colour never changes, so handlers are dropped and the event never fires.
  /// </summary>
  public event EventHandler? Changed { add { } remove { } }
}
