namespace TorleVan.ViewModels;

// Navigation between grid cells.
public enum GridMove
{
    /// <summary>
    /// Previous is the zero value, so an unset move reads as Previous.
    /// </summary>
    Previous,
    Next,
    Up,
    Down,
    PageUp,
    PageDown,
    First,
    Last,
}
