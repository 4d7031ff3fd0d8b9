namespace TorleVan.ViewModels;

// How a marquee (rubber-band) selection combines with the existing selection.
public enum MarqueeMode
{
    /// <summary>
    /// Replace is the zero value, so an unset mode replaces the selection.
    /// </summary>
    Replace,
    Add,
    Toggle,
}
