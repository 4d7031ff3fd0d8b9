namespace TorleVan.Core.Models;

/// <summary>
/// How much of each item is read into a folder context.
/// </summary>
public enum FolderContextLevel
{
    /// <summary>Names, kinds and sizes.</summary>
    NamesOnly,

    /// <summary>Plus the text inside the items, to the budgets in the options.</summary>
    NamesAndText
}
