/*
 * Moves a file to the Trash through NSFileManager using Objective-C messaging helpers. It returns
 * the item's new path, or null when no resulting URL is reported. A failed move throws IOException
 * carrying the Cocoa error text.
 */
using System.Runtime.Versioning;

namespace TorleVan.Infrastructure.Platform;

[SupportedOSPlatform("macos")]
internal static class MacTrash
{
    public static string? MoveToTrash(string path)
    {
        MacObjC.RequireFoundation();
        return MacObjC.InPool(() =>
        {
            var manager = MacObjC.Send(MacObjC.Class("NSFileManager"), MacObjC.Selector("defaultManager"));
            if (!MacObjC.SendBool(manager, MacObjC.Selector("trashItemAtURL:resultingItemURL:error:"), MacObjC.FileUrl(path), out var resultUrl, out var error))
            {
                throw new IOException(MacObjC.ErrorMessage(error) ?? "unknown error");
            }
            // A zero result URL means there is no path to report.
            return resultUrl == 0 ? null : MacObjC.FromNSString(MacObjC.Send(resultUrl, MacObjC.Selector("path")));
        });
    }
}
