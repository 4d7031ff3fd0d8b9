namespace TorleVan.Core.Models;

/// <summary>
/// How much of a folder the model may see. The limits keep a large or deep folder from
/// overwhelming the model.
/// </summary>
public sealed record FolderContextOptions(
    FolderContextLevel Level = FolderContextLevel.NamesOnly,
    bool IncludeHidden = false,
    int MaxDepth = 3,
    int MaxEntries = 2000,
    int MaxTextBytesPerFile = 20 * 1024,
    int MaxTotalBytes = 400 * 1024);

/// <summary>One entry the model can see, identified by its number.</summary>
public sealed record FolderContextItem(
    int Number,
    string RelativePath,
    string FullPath,
    bool IsFolder,
    bool IsLink,
    long Size,
    DateTime LastModified,
    string Kind,
    IReadOnlyList<string> Tags,
    bool HasText = false,
    bool TextCut = false);

/// <summary>An entry the model was not given, with the reason it was left out.</summary>
public sealed record FolderContextOmission(string RelativePath, FolderContextLeftOut Reason);

/// <summary>
/// What an AI is able to see of a folder, both as structured entries and as the text the
/// model is shown.
/// </summary>
public sealed class FolderContext
{
    /// <summary>
    /// The folder this context was built for; item paths are relative to it.
    /// </summary>
    public required string Folder { get; init; }
    public required FolderContextLevel Level { get; init; }
    /// <summary>
    /// Each item's Number is how the model refers to that entry.
    /// </summary>
    public required IReadOnlyList<FolderContextItem> Items { get; init; }
    /// <summary>
    /// Entries seen but withheld, each with its reason; entries past the entry cap are counted in
    /// NotListed instead.
    /// </summary>
    public required IReadOnlyList<FolderContextOmission> LeftOut { get; init; }

    /// <summary>Entries not listed beyond the entry cap.</summary>
    public int NotListed { get; init; }

    /// <summary>The whole text shown to the model.</summary>
    public required string Text { get; init; }

    /// <summary>Bytes of text given to the model.</summary>
    public int Bytes { get; init; }

    // Roughly four bytes of English text per token, rounded up.
    public int EstimatedTokens => (Bytes + 3) / 4;

    /// <summary>
    /// Counts only entries whose text was included, not every file listed.
    /// </summary>
    public int TextFileCount => Items.Count(item => item.HasText);
}

/// <summary>A folder the model has been given, with the depth it was allowed to see.</summary>
public sealed record AiAllowedFolder(
    string Path,
    FolderContextLevel Level,
    DateTimeOffset Allowed,
    string FolderId);
