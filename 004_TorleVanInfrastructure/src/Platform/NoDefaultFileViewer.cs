using TorleVan.Core.Abstractions;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// A platform we know, but have nothing to put in the file manager's place on. Declaring it
/// "CanBecomeDefault == false" lets the UI say why, instead of taking the button away and leaving
/// the user to wonder whether the app broke.
/// </summary>
public sealed class NoDefaultFileViewer(string systemViewerName) : IDefaultFileViewer
{
    /// <summary>
    /// Always false, so the UI can explain the limit instead of hiding the option.
    /// </summary>
    public bool CanBecomeDefault => false;
    public string SystemViewerName { get; } = systemViewerName;

    /// <summary>
    /// Never true: nothing here can have been claimed.
    /// </summary>
    public bool IsDefault() => false;

    /// <summary>
    /// Matches the Mac viewer's exception type so callers handle one failure kind.
    /// </summary>
    public void MakeDefault() => throw new IOException(
        "TorleVan can't be the default file manager on this system yet.");

    public void RestoreSystemDefault()
    {
        // Nothing here was ever ours.
    }
}
