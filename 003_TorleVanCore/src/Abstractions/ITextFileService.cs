using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

/// <summary>
/// Opens and saves plain text for the editor; files that are not text give NonText.
/// </summary>
public interface ITextFileService
{
    /// <summary>
    /// Loads the document at the path for editing; <see cref="TextDocument.NonText"/> when it
    /// cannot be edited safely as text.
    /// </summary>
    Task<TextDocument> LoadAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the text back to the document's file and returns the document as saved.
    /// </summary>
    Task<TextDocument> SaveAsync(TextDocument document, string text);
}
