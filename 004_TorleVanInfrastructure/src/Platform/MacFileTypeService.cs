using System;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// macOS's type names and icons, answered by the system for the file itself.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class MacFileTypeService : FileTypeService
{
    /// <summary>Reads the file URL's localized type description resource value.</summary>
    protected override string? LoadTypeName(FileSystemEntry entry)
    {
        // Foundation has to be loaded before the class, selector and string calls below can
        // resolve.
        MacObjC.RequireFoundation();
        // The pool collects the autoreleased objects made during the lookup. The result is
        // converted to a managed string inside the pool, before those objects are released.
        return MacObjC.InPool(() =>
        {
            var key = MacObjC.ToNSString("NSURLLocalizedTypeDescriptionKey");
            var keys = MacObjC.Send(MacObjC.Class("NSArray"), MacObjC.Selector("arrayWithObject:"), key);
            // The error out-pointer is zero, so a failed lookup only shows up as a zero
            // dictionary, which yields null.
            var values = MacObjC.Send(
                MacObjC.FileUrl(entry.FullPath), MacObjC.Selector("resourceValuesForKeys:error:"), keys,
                IntPtr.Zero);
            return values != IntPtr.Zero
                ? MacObjC.FromNSString(MacObjC.Send(values, MacObjC.Selector("objectForKey:"), key))
                : null;
        });
    }

    /// <summary>The file's icon as PNG bytes at the given size.</summary>
    protected override byte[]? LoadIcon(FileSystemEntry entry, int size) =>
        MacWorkspace.GetIconPng(entry.FullPath, size);
}
