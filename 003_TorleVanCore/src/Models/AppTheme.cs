namespace TorleVan.Core.Models;

/// <summary>
/// Whether the window uses its light palette, its dark one or the operating system's setting.
/// </summary>
public enum AppTheme
{
    /// <summary>Whatever the operating system is set to.</summary>
    System,

    /// <summary>
    /// Uses the light palette whatever the operating system is set to.
    /// </summary>
    Light,

    /// <summary>
    /// Uses the dark palette whatever the operating system is set to.
    /// </summary>
    Dark
}
