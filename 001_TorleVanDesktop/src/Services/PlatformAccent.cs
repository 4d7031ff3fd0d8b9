using System;
using Avalonia.Media;
using Avalonia.Platform;

namespace TorleVan.Desktop.Services;

/// <summary>
/// Makes `PlatformSettings` speak the abstraction.
///
/// `ColorValuesChanged` is the thing that makes the accent live rather than fetched once at
/// startup. `AccentColor1` is the OS's own palette position 1, not a client choice.
/// </summary>
public sealed class PlatformAccent : IAccentSource
{
  private readonly IPlatformSettings _settings;

  public PlatformAccent(IPlatformSettings settings)
  {
    _settings = settings;
    // Re-raised for every platform colour change, not only accent changes; SystemAccent skips
    // repaints when the colour is unchanged.
    settings.ColorValuesChanged += (sender, _) => Changed?.Invoke(sender, EventArgs.Empty);
  }

  /// <summary>
  /// Read again on each call, so a refresh after the event sees the current value.
  /// </summary>
  public Color Read() => _settings.GetColorValues().AccentColor1;

  public event EventHandler? Changed;
}
