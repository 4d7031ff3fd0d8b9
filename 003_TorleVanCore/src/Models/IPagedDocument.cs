namespace TorleVan.Core.Models;

/// <summary>
/// A document that can draw any of its pages on demand.
/// </summary>
public interface IPagedDocument
{
    /// <summary>How many pages the document has.</summary>
    int PageCount { get; }

    /// <summary>
    /// Draws one page as a PNG no wider than <paramref name="width"/> pixels.
    /// </summary>
    Task<byte[]> RenderPageAsync(int pageIndex, int width, CancellationToken cancellationToken = default);
}
