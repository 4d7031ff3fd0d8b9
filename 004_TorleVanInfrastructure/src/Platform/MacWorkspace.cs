/*
 * Turns a path into PNG bytes of its system icon. Foundation must load (else IOException) and
 * AppKit may not (then null). Inside one autorelease pool the shared NSWorkspace's icon is sized
 * square, rendered to a CGImage, wrapped in an NSBitmapImageRep and encoded as PNG; any step that
 * yields nil ends with null. The bytes are copied into a managed array before the pool drains, so
 * nothing returned depends on the autoreleased objects.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TorleVan.Infrastructure.Platform;

/// <summary>NSWorkspace's icon for a file, as PNG bytes.</summary>
[SupportedOSPlatform("macos")]
internal static class MacWorkspace
{
    private const string AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";
    private const nint PngFileType = 4; // NSBitmapImageFileTypePNG

    /// <summary>
    /// Tried once and cached, so a missing AppKit costs one load attempt and then makes every call
    /// return null.
    /// </summary>
    private static readonly Lazy<bool> AppKitLoaded = new(() => NativeLibrary.TryLoad(AppKit, out _));

    /// <summary>
    /// Two sequential doubles, the layout of an NSSize, so it can be passed by value to setSize:.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Size(double width, double height)
    {
        public double Width = width;
        public double Height = height;
    }

    /// <summary>
    /// Its own import because setSize: takes a struct by value, which MacObjC's nint-only Send
    /// overloads can't pass.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendSize(nint receiver, nint selector, Size size);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendImage(nint receiver, nint selector, nint rect, nint context, nint hints);

    /// <summary>The icon drawn at <paramref name="size"/> points, or null when there is none.</summary>
    public static byte[]? GetIconPng(string path, int size)
    {
        MacObjC.RequireFoundation();
        if (!AppKitLoaded.Value) return null;
        return MacObjC.InPool(() =>
        {
            var workspace = MacObjC.Send(MacObjC.Class("NSWorkspace"), MacObjC.Selector("sharedWorkspace"));
            var image = MacObjC.Send(workspace, MacObjC.Selector("iconForFile:"), MacObjC.ToNSString(path));
            if (image == 0) return null;
            // The same number for both sides, so a size of 32 gives a 32 by 32 point image.
            SendSize(image, MacObjC.Selector("setSize:"), new Size(size, size));

            // A null rect asks for the image's own size, which was just set.
            var cgImage = SendImage(image, MacObjC.Selector("CGImageForProposedRect:context:hints:"), 0, 0, 0);
            if (cgImage == 0) return null;
            var rep = MacObjC.Send(
                MacObjC.Send(MacObjC.Class("NSBitmapImageRep"), MacObjC.Selector("alloc")),
                MacObjC.Selector("initWithCGImage:"), cgImage);
            if (rep == 0) return null;
            try
            {
                var data = MacObjC.Send(rep, MacObjC.Selector("representationUsingType:properties:"), PngFileType,
                    MacObjC.Send(MacObjC.Class("NSDictionary"), MacObjC.Selector("dictionary")));
                if (data == 0) return null;
                // The NSData length is cast to int and sizes the array that the single copy below
                // fills.
                var bytes = new byte[(int)MacObjC.Send(data, MacObjC.Selector("length"))];
                Marshal.Copy(MacObjC.Send(data, MacObjC.Selector("bytes")), bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                // Made with alloc, so it is released here rather than by the pool.
                MacObjC.Send(rep, MacObjC.Selector("release"));
            }
        });
    }
}
