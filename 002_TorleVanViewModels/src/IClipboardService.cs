/*
 * Defines asynchronous clipboard access for lists of file paths, a cut flag, clearing and plain
 * text.
 */
namespace TorleVan.ViewModels;

public interface IClipboardService
{
    /// <summary>
    /// isCut defaults to false, so callers that omit it mark the files as not cut.
    /// </summary>
    Task SetFilesAsync(IReadOnlyList<string> paths, bool isCut = false);
    Task<IReadOnlyList<string>> GetFilesAsync();
    Task<bool> AreFilesCutAsync();
    Task ClearAsync();
    Task SetTextAsync(string text);
}
