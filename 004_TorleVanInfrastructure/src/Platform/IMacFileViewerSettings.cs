namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// The two Launch Services values behind "default file viewer" on macOS, apart from the
/// calls that change them, so the default-viewer logic can be checked without a Mac.
/// </summary>
internal interface IMacFileViewerSettings
{
    /// <summary>The folder handler's bundle identifier, or null when none is set.</summary>
    string? FolderHandler();

    void SetFolderHandler(string bundleIdentifier);

    /// <summary>The NSFileViewer preference, or null when none is set.</summary>
    string? GlobalFileViewer();

    /// <summary>Null removes the preference.</summary>
    void SetGlobalFileViewer(string? bundleIdentifier);
}
