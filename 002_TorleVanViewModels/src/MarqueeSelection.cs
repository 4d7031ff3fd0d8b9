using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

/// <summary>How the marquee decides the selection, from the modifier key held when the drag began.
/// Finder's rule (Option adds, Command toggles) and Explorer's (Ctrl toggles) agree on both
/// platforms, so the rule lives here and the view only reads the key.</summary>
public static class MarqueeSelection
{
    /// <summary>The rows the band covers, from the positions within the list's content. Rows of
    /// fixed height, so the span between two positions names every row in between without laying
    /// them out: a vertical scroll that arrives while the drag does not lose a row. <see
    /// langword="null"/> when the band covers none, or the list has no rows to cover.</summary>
    public static (int First, int Last)? Rows(double top, double bottom, double rowHeight, int count)
    {
        // The guards rule out a list with no rows, a row height that cannot be divided by, a band
        // wholly above the list, one wholly below its last row, and a band drawn upside down. With
        // 10 rows of 20, a top of 200 or more covers nothing.
        if (count == 0 || rowHeight <= 0 || bottom < 0 || top >= count * rowHeight || bottom < top)
        {
            return null;
        }

        // A band that starts above the list floors to a negative row, held at 0; one that runs
        // past the end is held at the last row. With rows of 20, a band from 35 to 61 covers rows
        // 1 to 3.
        var first = Math.Max(0, (int)Math.Floor(top / rowHeight));
        var last = Math.Min(count - 1, (int)Math.Floor(bottom / rowHeight));

        return (first, last);
    }

    /// <summary>The selection when the drag ends, from the rows it was at when the drag began and
    /// those it names now.</summary>
    public static IReadOnlyList<T> Combine<T>(
        IReadOnlyList<T> initial,
        IReadOnlyList<T> touched,
        MarqueeMode mode) => mode switch
        {
            // The selection at the start stays put; the band adds to it, naming a row already in it nothing.
            MarqueeMode.Add => [.. initial.Concat(touched.Except(initial))],

            // A row is the whole of what it was at the start OR of what the band names now: in the band but
            // not at the start is added, at the start but not in the band is taken away, and one in both is
            // taken away, which is the toggle.
            MarqueeMode.Toggle => [.. initial.Except(touched).Concat(touched.Except(initial))],

            _ => touched,
        };
}
