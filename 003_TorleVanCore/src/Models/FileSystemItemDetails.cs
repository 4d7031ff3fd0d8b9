/*
 * Holds one file system item's details: size, created, modified and accessed times, and attribute
 * flags.
 */
namespace TorleVan.Core.Models;

/// <summary>
/// IsPackage defaults to false when callers omit it.
/// </summary>
public sealed record FileSystemItemDetails(
    string Name,
    string FullPath,
    bool IsDirectory,
    long Size,
    DateTime Created,
    DateTime Modified,
    DateTime Accessed,
    bool IsReadOnly,
    bool IsHidden,
    bool IsPackage = false);
