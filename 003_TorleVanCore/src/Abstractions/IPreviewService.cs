using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

/// <summary>
/// Reads a file for the preview pane; a file that cannot be shown gives NoPreview instead of an
/// error.
/// </summary>
public interface IPreviewService
{
    /// <summary>
    /// Loads whatever the file can be shown as; <see cref="NoPreview"/> when it cannot
    /// be shown.
    /// </summary>
    Task<PreviewContent> LoadAsync(string path, CancellationToken cancellationToken = default);
}
