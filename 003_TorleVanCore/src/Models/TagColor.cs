namespace TorleVan.Core.Models;

/// <summary>
/// A colour tag; the numbers are the label indices macOS stores.
/// </summary>
public enum TagColor { None = 0, Gray = 1, Green = 2, Purple = 3, Blue = 4, Yellow = 5, Red = 6, Orange = 7 }
