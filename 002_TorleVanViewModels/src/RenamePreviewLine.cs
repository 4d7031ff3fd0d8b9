namespace TorleVan.ViewModels;

/// <summary>One line of the bulk-rename preview list: old name to new name.</summary>
public sealed record RenamePreviewLine(string OldName, string NewName)
{
    /// <summary>True when the rule actually changes this name.</summary>
    public bool Changes => !string.Equals(OldName, NewName, StringComparison.Ordinal);
}
