using System.Runtime.CompilerServices;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>
/// Content of a confirmation dialog.
/// </summary>
/// <param name="Title">Dialog title.</param>
/// <param name="Message">Body text describing what will happen.</param>
/// <param name="Action">Confirm-button label.</param>
/// <param name="IsDestructive">True when the action is destructive.</param>
public sealed record Confirmation(string Title, string Message, string Action, bool IsDestructive = true);

/// <summary>
/// One recorded operation that can be undone.
/// </summary>
public abstract record UndoStep
{
    /// <summary>Menu item label, e.g. "Copy", "Rename", "Compress".</summary>
    public abstract string Name { get; }

    /// <summary>Every folder this step changes.</summary>
    public abstract IEnumerable<string> AffectedFolders { get; }

    /// <summary>
    /// Count of items that failed within this step; defaults to zero.
    /// </summary>
    public int Failures { get; init; }

    /// <summary>
    /// Trimming a trailing separator first makes "a/b/" give "a" rather than "a/b".
    /// GetDirectoryName returns null for a root path, despite the ! here, so every caller filters
    /// with OfType&lt;string&gt;.
    /// </summary>
    protected static string Parent(string path) => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path))!;
}

/// <summary>
/// One copy or duplicate operation and the items it created.
/// </summary>
public sealed record CopiedStep(IReadOnlyList<string> Created) : UndoStep
{
    public override string Name => IsDuplicate ? "Duplicate" : "Copy";
    /// <summary>
    /// Not deduplicated: items created in the same folder yield that folder once per item.
    /// </summary>
    public override IEnumerable<string> AffectedFolders => Created.Select(Parent).OfType<string>();

    public bool IsDuplicate { get; init; }
}

/// <summary>
/// One move or cut-paste, as source and destination pairs.
/// </summary>
public sealed record MovedStep(IReadOnlyList<(string Source, string Dest)> Moves)
    : UndoStep
{
    public override string Name => "Move";
    /// <summary>
    /// Both the source and destination folders are listed, since a move empties one and fills the
    /// other.
    /// </summary>
    public override IEnumerable<string> AffectedFolders =>
        Moves.SelectMany(m => new[] { Parent(m.Source), Parent(m.Dest) }).OfType<string>();

    public IReadOnlyList<string> SourceFolders { get; init; } = [];
}

/// <summary>
/// One rename from <c>From</c> to <c>To</c>.
/// </summary>
public sealed record RenamedStep(string From, string To) : UndoStep
{
    public override string Name => "Rename";
    /// <summary>
    /// Only the parent of From is listed, so this assumes the rename keeps the item in the same
    /// folder.
    /// </summary>
    public override IEnumerable<string> AffectedFolders => new[] { Parent(From) }.OfType<string>();
}

/// <summary>
/// Several renames recorded as one undo step.
/// </summary>
public sealed record RenamedManyStep(IReadOnlyList<RenameHop> Hops) : UndoStep
{
    public override string Name => "Rename";
    /// <summary>
    /// One entry per hop, repeated when several hops share a folder.
    /// </summary>
    public override IEnumerable<string> AffectedFolders => Hops.Select(h => Parent(h.From)).OfType<string>();
}

/// <summary>
/// A new file or folder.
/// </summary>
public sealed record CreatedItemStep(string Path, bool IsFolder) : UndoStep
{
    public override string Name => IsFolder ? "New Folder" : "New File";
    public override IEnumerable<string> AffectedFolders => new[] { Parent(Path) }.OfType<string>();
}

/// <summary>
/// A new archive.
/// </summary>
public sealed record CompressedStep(string ZipPath) : UndoStep
{
    public override string Name => "Compress";
    public override IEnumerable<string> AffectedFolders => new[] { Parent(ZipPath) }.OfType<string>();
}

/// <summary>
/// An extraction into <c>Path</c>.
/// </summary>
public sealed record ExtractedStep(string Path) : UndoStep
{
    /// <summary>
    /// The label comes from MenuWording so the undo menu matches the wording used elsewhere.
    /// </summary>
    public override string Name => MenuWording.ExtractedUndoName;
    public override IEnumerable<string> AffectedFolders => new[] { Parent(Path) }.OfType<string>();
}

/// <summary>
/// A Move-to-Trash of the given items.
/// </summary>
public sealed record TrashedStep(IReadOnlyList<TrashedItem> Items) : UndoStep
{
    public override string Name => MenuWording.TrashedUndoName;
    /// <summary>
    /// Listed by original location, because that is where an undo restores the items.
    /// </summary>
    public override IEnumerable<string> AffectedFolders => Items.Select(i => Parent(i.OriginalPath)).OfType<string>();
}
