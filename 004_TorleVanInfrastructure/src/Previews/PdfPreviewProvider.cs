using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Previews;

/// <summary>PDF pages drawn by PDFium: the first page as a thumbnail, or any page for the preview.</summary>
public static class PdfPreviewProvider
{
    /// <summary>The first page as a PNG fitting a <paramref name="size"/> square; null when unreadable.</summary>
    public static Task<byte[]?> RenderFirstPageAsync(string path, int size, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            var pdf = Read(path);
            return pdf is null ? null : Pdfium.RenderPage(pdf, 0, size, size, cancellationToken);
        }, cancellationToken);

    /// <summary>The document, its pages drawn on demand; null when unreadable or without pages.</summary>
    public static IPagedDocument? Open(string path)
    {
        var pdf = Read(path);
        if (pdf is null) return null;
        var pages = Pdfium.PageCount(pdf, CancellationToken.None);
        return pages > 0 ? new PdfDocument(pdf, pages.Value) : null;
    }

    private static byte[]? Read(string path)
    {
        try { return File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OutOfMemoryException)
        { return null; }
    }

    /// <summary>
    /// Holds the file's bytes rather than an open PDFium document, since nothing closes a preview:
    /// each page opens and closes the document under the lock.
    /// </summary>
    private sealed class PdfDocument(byte[] pdf, int pageCount) : IPagedDocument
    {
        public int PageCount => pageCount;

        public Task<byte[]> RenderPageAsync(int pageIndex, int width, CancellationToken cancellationToken = default) =>
            Task.Run(() => Pdfium.RenderPage(pdf, pageIndex, width, int.MaxValue, cancellationToken)
                ?? throw new InvalidDataException($"Page {pageIndex + 1} could not be drawn."),
                cancellationToken);
    }
}
