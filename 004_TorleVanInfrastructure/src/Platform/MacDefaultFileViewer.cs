using System.Runtime.Versioning;
using TorleVan.Core.Abstractions;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// Default-viewer role on macOS: a pair of Launch Services values, the folder handler and the
/// global NSFileViewer preference, both set to this app's bundle identifier.
/// </summary>
public sealed class MacDefaultFileViewer : IDefaultFileViewer
{
    /// <summary>The folder handler macOS always has — Finder, shipped with the system.</summary>
    public const string FinderBundleIdentifier = "com.apple.finder";

    private readonly IMacFileViewerSettings _settings;
    private readonly string _bundleIdentifier;

    internal MacDefaultFileViewer(IMacFileViewerSettings settings, string bundleIdentifier)
    {
        _settings = settings;
        // Blank or whitespace identifiers collapse to null, so every later check only has to test
        // for null.
        _bundleIdentifier = string.IsNullOrWhiteSpace(bundleIdentifier) ? null : bundleIdentifier;
    }

    [SupportedOSPlatform("macos")]
    public static MacDefaultFileViewer ForThisApp()
    {
        return new MacDefaultFileViewer(new MacFileViewerSettings(), MacFileViewerSettings.RunningAppBundleIdentifier());
    }

    // Meaningful only when the process belongs to an .app bundle — otherwise macOS has no name
    // to give the handler and both calls below would fail. Unbundled runs see Finder instead.
    public bool CanBecomeDefault => _bundleIdentifier != null;
    public string SystemViewerName => "Finder";

    public bool IsDefault()
    {
        // Either value naming this app counts, so a half-applied state still reports as default
        // and RestoreSystemDefault can clear it.
        return _bundleIdentifier != null
            && (IsThisApp(_settings.FolderHandler()) || IsThisApp(_settings.GlobalFileViewer()));
    }

    public void MakeDefault()
    {
        if (_bundleIdentifier == null)
        {
            throw new IOException("Only the installed TorleVan app can be the default file viewer.");
        }

        // Read before writing so a failed second write can put this value back.
        var previous = _settings.FolderHandler();
        _settings.SetFolderHandler(_bundleIdentifier);
        try
        {
            _settings.SetGlobalFileViewer(_bundleIdentifier);
        }
        catch (IOException)
        {
            // The second write failed, so putting the first one back keeps the pair together
            // rather than leaving one of them claimed.
            try { _settings.SetFolderHandler(string.IsNullOrEmpty(previous) ? FinderBundleIdentifier : previous); }
            catch (IOException) { }
            // The rollback's own failure is swallowed so the caller sees the original error from
            // the global viewer write.
            throw;
        }
    }

    public void RestoreSystemDefault()
    {
        // Both values are attempted even if the first fails; only the first failure is rethrown.
        IOException failure = null;

        // Finder rather than "the previous handler": Launch Services never remembers one of those.
        if (IsThisApp(_settings.FolderHandler()))
        {
            try { _settings.SetFolderHandler(FinderBundleIdentifier); }
            catch (IOException x) { failure = x; }
        }

        // The global viewer is only removed when it is ours. One the user claimed for another
        // program is theirs to keep, and clearing it would quietly undo that.
        if (IsThisApp(_settings.GlobalFileViewer()))
        {
            try { _settings.SetGlobalFileViewer(null); }
            catch (IOException x) { failure ??= x; }
        }

        if (failure != null)
        {
            throw failure;
        }
    }

    /// <summary>
    /// A null identifier never matches, including a null handler from Launch Services. Comparison
    /// ignores case, so "Com.Example" matches "com.example".
    /// </summary>
    private bool IsThisApp(string bundleIdentifier)
    {
        return _bundleIdentifier != null
            && string.Equals(bundleIdentifier, _bundleIdentifier, StringComparison.OrdinalIgnoreCase);
    }
}
