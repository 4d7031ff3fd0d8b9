/*
 * Builds one comparer per sort column for file list items. Each comparer made by Create puts
 * folders before files, then applies the column's own comparison, then natural name order, then
 * the ordinal full path as a final tiebreak. For picks a column's comparer and falls back to Name,
 * and Ordering wraps it for either direction.
 */
using System.Collections;
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

/// <summary>The orderings a file list sorts by, one for each column. Folders come first, then the column's own order, then the name in natural order, then the full path.</summary>
public static class FileItemComparers
{
    /// <summary>Where an item's first tag color stands among the tag colors. An item without tags comes last.</summary>
    private static int TagRank(FileItemViewModel item)
    {
        // Untagged items rank int.MaxValue, after every tagged item.
        if (!item.HasTags) return int.MaxValue;
        // Tagged items with no color rank at Colors.Count, which is after every listed color but
        // before untagged items.
        if (item.TagColors is not [var first, ..]) return FileTag.Colors.Count;
        // A color missing from FileTag.Colors gives -1 here, which sorts it before all the others.
        return FileTag.Colors.ToList().IndexOf(first);
    }

    public static IComparer For(SortColumn column) => column switch
    {
        SortColumn.Tags => Tags,
        SortColumn.Modified => Modified,
        SortColumn.Type => Type,
        SortColumn.Size => Size,
        SortColumn.Folder => Folder,
        _ => Name,
    };

    public static IComparer<FileItemViewModel> Ordering(SortColumn column, bool descending)
    {
        IComparer comparer = For(column);
        // Swapping the arguments also reverses the folder-first rule, so folders come last when
        // descending.
        return Comparer<FileItemViewModel>.Create((a, b) => descending ? comparer.Compare(b, a) : comparer.Compare(a, b));
    }

    public static bool StartsDescending(SortColumn column) => column == SortColumn.Modified || column == SortColumn.Size;

    private static IComparer Create(Comparison<FileItemViewModel> byColumn) =>
        Comparer<object>.Create((x, y) =>
        {
            // Anything that isn't a FileItemViewModel compares as equal.
            if (x is not FileItemViewModel a || y is not FileItemViewModel b) return 0;
            if (a.IsFolder != b.IsFolder) return a.IsFolder ? -1 : 1;
            var result = byColumn(a, b);
            if (result == 0) result = NaturalStringComparer.Instance.Compare(a.Name, b.Name);
            return result != 0 ? result : string.CompareOrdinal(a.FullPath, b.FullPath);
        });

    /// <summary>
    /// A tie on every pair leaves the order to the natural name comparison.
    /// </summary>
    public static IComparer Name { get; } = Create((a, b) => 0);

    public static IComparer Modified { get; } = Create((a, b) => a.Modified.CompareTo(b.Modified));

    public static IComparer Type { get; } = Create((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.TypeName, b.TypeName));

    public static IComparer Size { get; } = Create((a, b) => a.Size.CompareTo(b.Size));

    public static IComparer Folder { get; } = Create((a, b) => NaturalStringComparer.Instance.Compare(a.Folder ?? "", b.Folder ?? ""));

    public static IComparer Tags { get; } = Create((a, b) =>
    {
        var result = TagRank(a).CompareTo(TagRank(b));
        return result != 0 ? result : StringComparer.CurrentCultureIgnoreCase.Compare(a.TagsText, b.TagsText);
    });
}
