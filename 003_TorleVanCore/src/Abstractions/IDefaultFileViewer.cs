namespace TorleVan.Core.Abstractions;

/// <summary>
/// Reports whether this file manager is the operating system's default file viewer, and lets the
/// person make it so.
/// </summary>
public interface IDefaultFileViewer
{
    /// <summary>False when the operating system has no setting of this kind.</summary>
    bool CanBecomeDefault { get; }

    /// <summary>The name of the application the operating system uses otherwise.</summary>
    string SystemViewerName { get; }

    /// <returns>
    /// <see langword="true"/> when this file manager is the default file viewer,
    /// <see langword="false"/> when something else is.
    /// </returns>
    bool IsDefault();

    /// <exception cref="UnauthorizedAccessException">
    /// The operating system refused the choice.
    /// </exception>
    void MakeDefault();

    /// <summary>
    /// Gives the default back to the application named by SystemViewerName.
    /// </summary>
    void RestoreSystemDefault();
}
