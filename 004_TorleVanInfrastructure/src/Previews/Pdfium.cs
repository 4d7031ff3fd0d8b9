using System.Runtime.InteropServices;
using SkiaSharp;

namespace TorleVan.Infrastructure.Previews;

/// <summary>
/// The PDFium calls the previews make. PDFium is not thread-safe, so every call, from loading a
/// document to closing it, is made while holding <see cref="Lock"/>.
/// </summary>
public static class Pdfium
{
    /// <summary>Serialises every PDFium call in the process (DocumentText holds it too).</summary>
    public static readonly SemaphoreSlim Lock = new(1, 1);

    private const string Library = "pdfium";
    private const int RenderAnnotations = 0x01;

    [DllImport(Library)] private static extern void FPDF_InitLibrary();
    [DllImport(Library)] private static extern nint FPDF_LoadMemDocument64(
        nint data, nuint size, [MarshalAs(UnmanagedType.LPStr)] string? password);
    [DllImport(Library)] private static extern void FPDF_CloseDocument(nint document);
    [DllImport(Library)] private static extern int FPDF_GetPageCount(nint document);
    [DllImport(Library)] private static extern nint FPDF_LoadPage(nint document, int index);
    [DllImport(Library)] private static extern void FPDF_ClosePage(nint page);
    [DllImport(Library)] private static extern double FPDF_GetPageWidth(nint page);
    [DllImport(Library)] private static extern double FPDF_GetPageHeight(nint page);
    [DllImport(Library)] private static extern nint FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport(Library)] private static extern void FPDFBitmap_FillRect(
        nint bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Library)] private static extern void FPDF_RenderPageBitmap(
        nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [DllImport(Library)] private static extern nint FPDFBitmap_GetBuffer(nint bitmap);
    [DllImport(Library)] private static extern int FPDFBitmap_GetStride(nint bitmap);
    [DllImport(Library)] private static extern void FPDFBitmap_Destroy(nint bitmap);

    /// <summary>The number of pages, or null when PDFium can't open the bytes.</summary>
    internal static int? PageCount(byte[] pdf, CancellationToken cancellationToken) =>
        WithDocument(pdf, cancellationToken, document => (int?)FPDF_GetPageCount(document));

    /// <summary>
    /// One page as a PNG that fits within <paramref name="maxWidth"/> by
    /// <paramref name="maxHeight"/> pixels, on white; null when the document or page can't be
    /// opened.
    /// </summary>
    internal static byte[]? RenderPage(byte[] pdf, int pageIndex, int maxWidth, int maxHeight,
        CancellationToken cancellationToken) =>
        WithDocument(pdf, cancellationToken, document =>
        {
            var page = FPDF_LoadPage(document, pageIndex);
            if (page == nint.Zero) return null;
            try
            {
                double pageWidth = FPDF_GetPageWidth(page), pageHeight = FPDF_GetPageHeight(page);
                if (pageWidth <= 0 || pageHeight <= 0) return null;
                var scale = Math.Min(maxWidth / pageWidth, maxHeight / pageHeight);
                int width = Math.Max(1, (int)Math.Round(pageWidth * scale)),
                    height = Math.Max(1, (int)Math.Round(pageHeight * scale));

                var bitmap = FPDFBitmap_Create(width, height, 1);
                if (bitmap == nint.Zero) return null;
                try
                {
                    FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, RenderAnnotations);
                    // PDFium draws BGRA, opaque here since the page was filled white first.
                    var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                    using var image = SKImage.FromPixelCopy(
                        info, FPDFBitmap_GetBuffer(bitmap), FPDFBitmap_GetStride(bitmap));
                    using var png = image.Encode(SKEncodedImageFormat.Png, 100);
                    return png.ToArray();
                }
                finally { FPDFBitmap_Destroy(bitmap); }
            }
            finally { FPDF_ClosePage(page); }
        });

    /// <summary>
    /// Opens the bytes as a document under the lock, runs <paramref name="use"/> on it, and
    /// closes it; the default of T when PDFium can't open them.
    /// </summary>
    private static T? WithDocument<T>(byte[] pdf, CancellationToken cancellationToken, Func<nint, T?> use)
    {
        Lock.Wait(cancellationToken);
        // Pinned while PDFium reads from the array's address.
        var handle = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        try
        {
            FPDF_InitLibrary();
            var document = FPDF_LoadMemDocument64(handle.AddrOfPinnedObject(), (nuint)pdf.Length, null);
            if (document == nint.Zero) return default;
            try { return use(document); }
            finally { FPDF_CloseDocument(document); }
        }
        finally
        {
            handle.Free();
            Lock.Release();
        }
    }
}
