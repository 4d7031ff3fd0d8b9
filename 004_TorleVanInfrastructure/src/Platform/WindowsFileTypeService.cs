using TorleVan.Core.Models;
using TorleVan.Infrastructure.Thumbnails;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// Windows's icons, answered by the shell for the file itself.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsFileTypeService : FileTypeService
{
    private readonly ShellThumbnailGenerator _shell = new();

    /// <summary>The shell's icon for the file as PNG bytes at the given size.</summary>
    protected override byte[]? LoadIcon(FileSystemEntry entry, int size) =>
        _shell.CreateIconAsync(entry.FullPath, size).GetAwaiter().GetResult();
}
