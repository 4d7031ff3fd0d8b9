using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TorleVan.Desktop.Themes;

namespace TorleVan.Desktop.Services;

/// <summary>
/// The one object that carries the accent. It overlays the dictionaries of the resources it is
/// given; ThemeService writes only `RequestedThemeVariant`, so the `ThemeDictionaries[…]` slot is
/// reserved for this overlay and nothing else — one owner per slot.
/// </summary>
public sealed class SystemAccent
{
  private readonly ResourceDictionary _light = new(), _dark = new();
  private readonly IResourceDictionary _resources;
  private readonly IAccentSource? _source;
  private readonly bool _withFocusRing;
  private Color? _applied;

  public SystemAccent(IResourceDictionary resources, IAccentSource? source, bool withFocusRing)
  {
    _resources = resources;
    _source = source;
    _withFocusRing = withFocusRing;
  }

  /// <summary>The accent painted last, or <c>null</c> while the styling's own colour is in force.</summary>
  public Color? Applied => _applied;

  public void Start()
  {
    // With no source the styling's own colour stays in force and Applied remains null.
    if (_source is null) return;

    Refresh();

    // The setting fires on the notification thread; brushes are UI objects.
    _source.Changed += (_, _) => Dispatcher.UIThread.Post(Refresh);
  }

  public void Refresh()
  {
    if (_source is not null) Apply(_source.Read());
  }

  public void Apply(Color accent)
  {
    // Colors arrive with whatever alpha the settings store carries; a brush made from one
    // paints translucent and the UI goes see-through.
    accent = Color.FromRgb(accent.R, accent.G, accent.B);
    // Compared after the alpha is dropped, so a settings change that differs only in alpha
    // repaints nothing.
    if (accent == _applied) return;

    // Both variants are filled on every change, so switching theme later shows the current accent
    // without another Apply.
    Fill(_light, AccentPalette.For(accent, dark: false, _withFocusRing));
    Fill(_dark, AccentPalette.For(accent, dark: true, _withFocusRing));

    // The dictionaries go into the theme slots only on the first accent; later accents recolour
    // the same brushes in place, so nothing is re-registered.
    if (_applied is null)
    {
      _resources.ThemeDictionaries[ThemeVariant.Light] = _light;
      _resources.ThemeDictionaries[ThemeVariant.Dark] = _dark;
    }
    _applied = accent;
  }

  /// <summary>
  /// Writes colours into the dictionary's own brushes so any control that fetched the brush
  /// before the accent changed sees the new colour without being replaced.
  /// </summary>
  private static void Fill(ResourceDictionary dictionary, IReadOnlyDictionary<string, Color> colours)
  {
    // Keys missing from the dictionary get a new brush; existing brushes are only recoloured,
    // never replaced.
    foreach (var (key, colour) in colours)
      if (dictionary.TryGetValue(key, out var brushObj) && brushObj is SolidColorBrush brush)
        brush.Color = colour;
      else
        dictionary[key] = new SolidColorBrush(colour);
  }
}
