namespace TorleVan.Infrastructure.Thumbnails;

/// <summary>
/// The system's own thumbnailer, for the files ThumbnailService can't draw itself.
/// </summary>
internal interface IThumbnailGenerator
{
    /// <summary>A PNG no larger than <paramref name="size"/>, or null when there is none.</summary>
    Task<byte[]?> CreateAsync(string path, int size, CancellationToken cancellationToken);
}
