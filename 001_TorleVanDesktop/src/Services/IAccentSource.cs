using System;
using Avalonia.Media;

namespace TorleVan.Desktop.Services;

/// <summary>Where the accent colour comes from, and when it changes.</summary>
public interface IAccentSource
{
  Color Read();

  event EventHandler? Changed;
}
