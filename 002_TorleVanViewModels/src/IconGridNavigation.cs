namespace TorleVan.ViewModels;

/// <summary>
/// Where a move by a number of rows lands in a grid of cells laid out in rows of a
/// given width, or null when there is no row that way. A move down past the last full
/// row lands on the last cell.
/// </summary>
public static class IconGridNavigation
{
  public static int? Move(int index, int count, int columns, int rows)
  {
    if (count == 0 || columns <= 0) return null;
    if (index < 0) return 0;
    var to = index + rows * columns;
    // A move up past the top row gives null rather than clamping.
    if (to < 0) return null;
    if (to < count) return to;
    var lastRow = (count - 1) / columns;
    // A move down from above the last row, into a missing column, lands on the last cell: 10
    // cells, 4 columns, 6 goes to 9.
    return index / columns < lastRow ? count - 1 : null;
  }
}
