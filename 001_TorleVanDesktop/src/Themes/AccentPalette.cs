using System.Collections.Generic;
using Avalonia.Media;

namespace TorleVan.Desktop.Themes;

/// <summary>
/// The brushes of App.axaml that follow the accent, as colours worked out from it for one theme variant.
/// </summary>
public static class AccentPalette
{
  public static IReadOnlyDictionary<string, Color> For(Color accent, bool dark, bool withFocusRing)
  {
    var background = dark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White;
    // On a dark background the accent itself is lifted towards white so it still reads.
    var bright = dark ? Mix(accent, Colors.White, 0.3) : accent;
    var selection = Mix(accent, background, dark ? 0.55 : 0.75);
    var colours = new Dictionary<string, Color>
    {
      ["AccentBry"] = bright,
      ["AccentMid"] = Mix(accent, background, 0.2),
      ["LinkBrush"] = dark ? Mix(accent, Colors.White, 0.4) : Mix(accent, Colors.Black, 0.1),
      ["ProgressBarForeground"] = bright,
      ["TextBoxFocusBorderBrush"] = bright,
      ["ItemSelectedBrush"] = selection,
      ["ListItemSelectionBackground"] = selection,
      ["SelectionBackgroundBrush"] = selection,
      ["SelectionBorderBrush"] = Mix(accent, background, 0.45),
    };
    if (withFocusRing) colours["SystemControlFocusVisualPrimaryBrush"] = bright;
    return colours;
  }

  /// <summary>The colour <paramref name="share"/> of the way from <paramref name="from"/> to <paramref name="to"/>.</summary>
  private static Color Mix(Color from, Color to, double share) => Color.FromRgb(
    (byte)(from.R + (to.R - from.R) * share),
    (byte)(from.G + (to.G - from.G) * share),
    (byte)(from.B + (to.B - from.B) * share));
}
