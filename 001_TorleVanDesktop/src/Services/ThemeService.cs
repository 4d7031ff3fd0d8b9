/*
 * Maps AppTheme onto the Avalonia application's requested theme variant, and raises Changed when
 * the theme differs from the one last applied.
 */
using System;
using TorleVan.Core.Models;
using TorleVan.ViewModels;
using Avalonia;
using Avalonia.Styling;

namespace TorleVan.Desktop.Services;

public sealed class ThemeService : IThemeService
{
  private AppTheme? _current;

  public void Apply(AppTheme theme)
  {
    // Avalonia.Application can be null.
    if (Application.Current is not { } application) return;

    // The first call only records the theme. After that, Light followed by Dark raises Changed
    // once, and Dark again raises nothing. Changed fires before the variant is set.
    var changed = _current is { } current && current != theme;
    _current = theme;
    if (changed)
      Changed?.Invoke(this, theme);

    application.RequestedThemeVariant = theme switch
    {
      AppTheme.Light => ThemeVariant.Light,
      AppTheme.Dark => ThemeVariant.Dark,
      _ => ThemeVariant.Default
    };
  }

  public event EventHandler<AppTheme>? Changed;
}
