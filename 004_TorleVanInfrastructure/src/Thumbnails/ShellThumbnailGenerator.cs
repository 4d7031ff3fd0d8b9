/*
 * Produces PNG thumbnails or icons for files through the Windows shell image factory, running
 * every request on one dedicated STA thread. CreateAsync and CreateIconAsync differ only in the
 * flags they pass; Queue wraps the work in a closure on a blocking queue, the worker thread runs
 * it, and the returned task completes with PNG bytes, null or cancellation. Create asks the shell
 * for an HBITMAP, and ToPng copies its pixels through GDI into a top-down 32-bit buffer, repairs
 * the alpha channel and encodes it with SkiaSharp. The COM object and bitmap handle are released
 * in finally blocks.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SkiaSharp;

namespace TorleVan.Infrastructure.Thumbnails;

/// <summary>
/// Windows shell thumbnails — every icon, movie frame and anything else a
/// shell thumbnail handler can draw. A single STA worker, because shell
/// objects must never be touched from a different thread than the one that
/// created them.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ShellThumbnailGenerator : IThumbnailGenerator
{
    private static readonly Guid IidShellItemImageFactory =
        new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

    private const int ThumbnailOnly = 0x8; // decode only on a real thumbnail
    private const int BiggerSizeOk = 0x1; // could be downscaled to fit
    private const int IconOnly = 0x4; // the plain icon, no heavy decoding

    /// <summary>
    /// Requests from any thread land here and the single worker takes them in turn; the worker is a
    /// background thread, so it does not keep the process alive.
    /// </summary>
    private readonly BlockingCollection<Action> _work = new();

    public ShellThumbnailGenerator()
    {
        var worker = new Thread(() =>
        {
            // Blocks while the queue is empty, and runs each action to completion before taking
            // the next, so shell calls never overlap.
            foreach (var work in _work.GetConsumingEnumerable())
                work();
        })
        {
            IsBackground = true,
            Name = "Shell thumbnails",
        };
        // Must happen before Start, because the apartment state cannot be changed once the thread
        // is running.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    public Task<byte[]?> CreateAsync(
        string path, int size, CancellationToken cancellationToken) =>
        Queue(() => Create(path, size, ThumbnailOnly | BiggerSizeOk), cancellationToken);

    public Task<byte[]?> CreateIconAsync(string path, int size) =>
        Queue(() => Create(path, size, IconOnly | BiggerSizeOk), CancellationToken.None);

    private Task<byte[]?> Queue(
        Func<byte[]?> create, CancellationToken cancellationToken)
    {
        // Without this, code awaiting the task could run inline on the STA worker inside
        // TrySetResult and stall every queued request behind it.
        var completion = new TaskCompletionSource<byte[]?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Add(() =>
        {
            // Cancellation is checked only when the item reaches the front of the queue; once
            // create() has started it runs to the end.
            if (cancellationToken.IsCancellationRequested)
            {
                completion.TrySetCanceled(cancellationToken);
                return;
            }

            try
            {
                completion.TrySetResult(create());
            }
            catch (Exception exception) when (
                exception is COMException or InvalidCastException or ArgumentException)
            {
                // A shell extension being uncooperative is not our error.
                completion.TrySetResult(null);
            }
        });
        return completion.Task;
    }

    private static byte[]? Create(string path, int size, int flags)
    {
        var iid = IidShellItemImageFactory;
        // A non-zero HRESULT, for a path the shell cannot parse or an item without the factory
        // interface, means no thumbnail.
        if (SHCreateItemFromParsingName(
            path, nint.Zero, ref iid, out var factory) != 0)
            return null;

        try
        {
            // The requested size is always square; a success HRESULT with a null handle is also
            // treated as no image.
            if (factory.GetImage(new Size(size, size), flags, out var bitmap) != 0
                || bitmap == nint.Zero) return null;
            // DeleteObject frees the HBITMAP whether ToPng returns or throws.
            try
            { return ToPng(bitmap); }
            finally { DeleteObject(bitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    private static byte[]? ToPng(nint bitmap)
    {
        if (GetObject(bitmap, Marshal.SizeOf<BITMAP>(), out var info) == 0
            || info.Width <= 0 || info.Height <= 0)
            return null;

        // A negative height makes GetDIBits write rows top-down, the order Skia expects; 32 bits
        // per pixel leaves no row padding.
        var header = new BITMAPINFOHEADER
        {
            Size = Marshal.SizeOf<BITMAPINFOHEADER>(),
            Width = info.Width,
            Height = -info.Height, // top-down
            Planes = 1,
            BitCount = 32,
        };
        // Four bytes per pixel, so a 256 by 256 bitmap needs 262,144 bytes.
        var pixels = new byte[info.Width * info.Height * 4]; // BGRA
        var dc = GetDC(nint.Zero);
        try
        {
            // GetDIBits returns the number of scan lines copied, so zero means the copy failed.
            if (GetDIBits(dc, bitmap, 0, (uint)info.Height,
                pixels, ref header, 0) == 0)
                return null;
        }
        finally
        {
            ReleaseDC(nint.Zero, dc);
        }

        // Shell hands back a 32-bit BGRA bitmap whose alpha is unused when the
        // image has none — treat an all-zero alpha channel as fully opaque.
        var hasAlpha = false;
        // Only the alpha byte of each pixel is checked, and the scan stops at the first non-zero
        // one.
        for (var index = 3; index < pixels.Length && !hasAlpha; index += 4)
            hasAlpha = pixels[index] != 0;

        if (!hasAlpha)
            for (var index = 3; index < pixels.Length; index += 4)
                pixels[index] = 255;

        using var skia = new SKBitmap(new SKImageInfo(
            info.Width, info.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        Marshal.Copy(pixels, 0, skia.GetPixels(), pixels.Length);
        using var encoded = skia.Encode(SKEncodedImageFormat.Png, 100);
        return encoded?.ToArray();
    }

    /// <summary>
    /// Passed by value to GetImage, so it must stay two consecutive ints, matching the native SIZE
    /// layout.
    /// </summary>
    private readonly struct Size(int width, int height)
    {
        public readonly int Width = width;
        public readonly int Height = height;
    }

    /// <summary>
    /// GetObject fills this struct, so the field order and types must match the native BITMAP
    /// layout.
    /// </summary>
    private struct BITMAP
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public ushort Planes;
        public ushort BitsPixel;
        public nint Bits;
    }

    private struct BITMAPINFOHEADER
    {
        public int Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path, nint bindContext, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    /// <summary>
    /// This GUID must equal IidShellItemImageFactory, the IID that Create passes to
    /// SHCreateItemFromParsingName.
    /// </summary>
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig makes failures come back as the HRESULT return value instead of a thrown
        /// COMException.
        /// </summary>
        [PreserveSig]
        int GetImage(Size size, int flags, out nint bitmap);
    }

    [DllImport("gdi32.dll")]
    private static extern int GetObject(nint bitmap, int size, out BITMAP info);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(
        nint dc, nint bitmap, uint start, uint lines, byte[] bits,
        ref BITMAPINFOHEADER info, uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);
}
