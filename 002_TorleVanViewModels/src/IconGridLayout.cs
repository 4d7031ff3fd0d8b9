using System;
using System.Collections.Generic;

namespace TorleVan.ViewModels;

/// <summary>
/// How a list of equally sized cells is laid out in rows of a fixed number of columns.
/// </summary>
public readonly record struct IconGridLayout(int Count, int Columns, double CellWidth, double CellHeight)
{
  /// <summary>
  /// A grid of <paramref name="count"/> cells in a panel <paramref name="width"/> wide.
  /// Out of bounds arguments (no cell width, a width that is not a number or infinite)
  /// give a single row instead of failing on a divide by zero.
  /// </summary>
  public static IconGridLayout Create(int count, double width, double cellWidth,
                                      double cellHeight)
  {
    // The small tolerance stops a width that rounding leaves a hair short of an exact multiple
    // from losing a column: 299.9999 wide with 100 wide cells gives 3 columns.
    var columns = cellWidth <= 0 || double.IsNaN(width) || double.IsInfinity(width)
                  ? Math.Max(count, 1) : Math.Max(1, (int)Math.Floor((width + 0.001) / cellWidth));
    return new IconGridLayout(Math.Max(count, 0), columns, Math.Max(cellWidth, 0),
                              Math.Max(cellHeight, 0));
  }

  /// <summary>
  /// Rounds up, so 10 cells in 4 columns make 3 rows.
  /// </summary>
  public int Rows => Count == 0 ? 0 : (Count - 1) / Columns + 1;
  /// <summary>
  /// A single short row is only as wide as its cells: 2 cells in 4 columns span 2 cell widths.
  /// </summary>
  public double Width => Math.Min(Count, Columns) * CellWidth;
  public double Height => Rows * CellHeight;

  /// <summary>Where a cell is drawn, with the panel's left and top edges at zero.</summary>
  public (double x, double y) Position(int index) =>
    (index % Columns * CellWidth, index / Columns * CellHeight);

  /// <summary>The inclusive range of indexes on rows that overlap the given panel
  /// coordinates, or null when nothing does.</summary>
  public (int First, int Last)? ItemsBetween(double top, double bottom)
  {
    if (MarqueeSelection.Rows(top, bottom, CellHeight, Rows) is not var (first, last))
      return null;
    // The last row may be short: 10 cells in 4 columns over rows 1 to 2 give indexes 4 to 9, not
    // 11.
    return (first * Columns, Math.Min(Count - 1, (last + 1) * Columns - 1));
  }

  /// <summary>The indexes of the cells whose box with the inset taken off it overlaps
  /// the given panel coordinates, in reading order.</summary>
  public IReadOnlyList<int> ItemsIn(double left, double top, double right, double bottom,
                                    double inset = 0)
  {
    var items = new List<int>();
    // Also keeps the divisions below off zero cell sizes.
    if (Count == 0 || CellWidth <= 0 || CellHeight <= 0 || right < left || bottom < top)
      return items;

    var firstRow = Math.Max(0, (int)Math.Floor(top / CellHeight));
    var lastRow = Math.Min(Rows - 1, (int)Math.Floor(bottom / CellHeight));
    var firstColumn = Math.Max(0, (int)Math.Floor(left / CellWidth));
    var lastColumn = Math.Min(Columns - 1, (int)Math.Floor(right / CellWidth));

    for (var row = firstRow; row <= lastRow; row++)
      for (var column = firstColumn; column <= lastColumn; column++)
      {
        var index = row * Columns + column;
        // Only the last row can be short, so later columns on it are past the end too.
        if (index >= Count) break;

        // The inset is taken off the cell box so a band that only skims its edge
        // leaves it alone.
        var cellLeft = column * CellWidth;
        var cellTop = row * CellHeight;
        // Comparisons are inclusive, so with no inset a band touching only an edge still selects
        // the cell.
        if (right >= cellLeft + inset && left <= cellLeft + CellWidth - inset &&
            bottom >= cellTop + inset && top <= cellTop + CellHeight - inset)
          items.Add(index);
      }

    return items;
  }

  /// <summary>Where a move in the given direction lands, or null when there is nowhere
  /// that way. An index outside the list lands on the first cell.</summary>
  public int? Move(int index, GridMove move, int pageRows = 1) =>
    Count == 0 ? null : index < 0 || index >= Count ? 0 : move switch
    {
      GridMove.Previous => index - 1,
      GridMove.Next => index + 1,
      GridMove.Up => IconGridNavigation.Move(index, Count, Columns, -1),
      GridMove.Down => IconGridNavigation.Move(index, Count, Columns, 1),
      GridMove.PageUp => Math.Max(index % Columns, index - Math.Max(pageRows, 1) * Columns),
      GridMove.PageDown => IconGridNavigation.Move(index, Count, Columns, 1) is null
        ? Count - 1 : Math.Min(Count - 1, index + Math.Max(pageRows, 1) * Columns),
      GridMove.First => 0,
      GridMove.Last => Count - 1,
      _ => null
    } is { } to && to >= 0 && to < Count && to != index ? to : null;
}
