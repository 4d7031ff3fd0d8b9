namespace TorleVan.Core.Models;

using System.IO;

public sealed record FileSystemEntry(
    string Name,
    string FullPath,
    bool IsDirectory,
    long Size,
    DateTime LastModified,
    bool IsHidden = false,
    bool IsPackage = false)
{
    /// <summary>
    /// A directory flagged as a package counts as an item, not a folder, so it gets an extension
    /// like a file.
    /// </summary>
    public bool IsFolder => IsDirectory && !IsPackage;

    /// <summary>
    /// The dot must follow the first character: ".bashrc" and "README" both give an empty
    /// extension.
    /// </summary>
    public string Extension => !IsFolder && Name.LastIndexOf('.') > 0 ? Path.GetExtension(Name) : string.Empty;

    /// <summary>Recycle Bin only: the path the item was deleted from.</summary>
    public string? OriginalPath { get; init; }

    /// <summary>Symlink only: what the link points at.</summary>
    public string? LinkTarget { get; init; }
}
