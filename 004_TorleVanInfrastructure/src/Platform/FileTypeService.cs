using System.Collections.Concurrent;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// Type names and icons. This base knows no system: every item gets the generic name ("File
/// folder", "PNG File") and no icon. A system's own service overrides the two Load methods;
/// whatever they can't answer falls back to the generic name.
/// </summary>
public class FileTypeService : IFileTypeService
{
    /// <summary>
    /// One name per extension (folders share one), so a folder of a thousand photos asks the
    /// system once. A file with no extension is asked about on its own.
    /// </summary>
    private readonly ConcurrentDictionary<(bool IsDirectory, string Key), string> _names = new();

    public string GetTypeName(FileSystemEntry entry)
    {
        var key = entry.IsFolder ? "" : entry.Extension.Length > 0 ? entry.Extension.ToLowerInvariant() : entry.FullPath;
        return _names.GetOrAdd((entry.IsDirectory, key), _ => Safe(() => LoadTypeName(entry)) ?? GenericName(entry));
    }

    public Task<byte[]?> GetIconAsync(FileSystemEntry entry, int size) =>
        Task.Run(() => Safe(() => LoadIcon(entry, size)));

    /// <summary>The system's name for the item's type, or null for the generic one.</summary>
    protected virtual string? LoadTypeName(FileSystemEntry entry) => null;

    /// <summary>The system's icon as PNG bytes, or null.</summary>
    protected virtual byte[]? LoadIcon(FileSystemEntry entry, int size) => null;

    /// <summary>"File folder", "Application" for an .app package, else the extension in capitals
    /// and "File" (".md" gives "MD File"), or just "File".</summary>
    internal static string GenericName(FileSystemEntry entry)
    {
        if (entry.IsFolder) return "File folder";
        if (entry.IsPackage && entry.Extension.Equals(".app", StringComparison.OrdinalIgnoreCase)) return "Application";
        var extension = entry.Extension.TrimStart('.');
        return extension.Length == 0 ? "File" : extension.ToUpperInvariant() + " File";
    }

    // A system lookup that fails reads as "no answer": the generic name, or no icon.
    private static T? Safe<T>(Func<T?> load) where T : class
    {
        try { return load(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or DllNotFoundException or EntryPointNotFoundException)
        { return null; }
    }
}
