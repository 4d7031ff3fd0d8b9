namespace TorleVan.Core.Abstractions;

/// <summary>
/// Makes image thumbnails as PNG bytes, with the size in pixels.
/// </summary>
public interface IThumbnailService
{
    /// <summary>
    /// Gets an image thumbnail for the file, scaled to fit within a size x size square,
    /// as PNG bytes. Returns <c>null</c> when there is no usable thumbnail.
    /// </summary>
    Task<byte[]?> GetThumbnailAsync(string path, int size, CancellationToken cancellationToken = default);
}
