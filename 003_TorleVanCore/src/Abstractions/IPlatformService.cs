using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

/// <summary>
/// Work that depends on the operating system: sidebar locations, opening files, trash, cloud
/// clients and servers.
/// </summary>
public interface IPlatformService
{
    /// <summary>Gets the drives, special folders and bookmarks shown in the sidebar.</summary>
    IReadOnlyList<RootLocation> GetRootLocations();

    /// <summary>
    /// Raises <paramref name="changed"/> when the list of root locations changes (e.g. a drive is plugged in).
    /// Returns a disposable that stops watching.
    /// </summary>
    IDisposable WatchRootLocations(Action changed);

    /// <summary>Ejects the drive mounted at the given path.</summary>
    Task EjectAsync(string volumePath);

    /// <summary>Opens the file with the operating system's default application.</summary>
    void OpenWithDefaultApplication(string path);

    /// <summary>Opens a terminal window at the given folder.</summary>
    void OpenTerminal(string folder);

    /// <summary>Lists the applications able to open a file.</summary>
    Task<IReadOnlyList<ApplicationInfo>> GetApplicationsForAsync(string path);

    /// <summary>Opens the file with one of the applications
    /// <see cref="GetApplicationsForAsync"/> listed.</summary>
    void OpenWith(string path, string applicationPath);

    /// <summary>Whether <see cref="SetDefaultApplicationAsync"/> can make an application the
    /// default.</summary>
    bool CanSetDefaultApplication { get; }

    /// <summary>
    /// Makes the application the default one for files like this.
    /// </summary>
    Task SetDefaultApplicationAsync(string path, string applicationPath);

    /// <summary>The application's own icon as PNG bytes, or null when it has none.</summary>
    Task<byte[]?> GetApplicationIconAsync(string applicationPath);

    /// <summary>
    /// Shows the operating system's own list of applications that can open the file. Returns false
    /// when the operating system has no such dialog.
    /// </summary>
    bool TryShowOpenWithDialog(string path);

    /// <summary>
    /// Moves items to the trash and returns where each one went, which is how a restore can put
    /// it back.
    /// </summary>
    Task<IReadOnlyList<TrashedItem>> MoveToTrashAsync(IReadOnlyList<string> paths);

    /// <returns><see langword="false"/> for items that cannot be moved to the trash.</returns>
    bool CanMoveToTrash(string path);

    /// <returns>
    /// Whether the application has access to every file on the system.
    /// </returns>
    bool HasFullDiskAccess();

    /// <returns>False where the operating system has no such settings panel to open.</returns>
    bool TryOpenFullDiskAccessSettings();

    /// <exception cref="InvalidOperationException">If the operating system cannot do it.</exception>
    Task EmptyTrashAsync();

    /// <summary>The state of a cloud folder's own client.</summary>
    Task<CloudStatus> GetCloudStatusAsync(RootLocation cloud);

    /// <summary>Starts the cloud folder's own client.</summary>
    Task ConnectCloudAsync(RootLocation cloud);

    /// <summary>Stops the cloud folder's own client; the folder itself is untouched.</summary>
    Task DisconnectCloudAsync(RootLocation cloud);

    /// <exception cref="InvalidOperationException">If the operating system cannot undo the move.</exception>
    Task RestoreFromTrashAsync(IReadOnlyList<TrashedItem> items);

    /// <returns><see langword="false"/> on platforms where no connection is made from a typed
    /// address.</returns>
    bool CanConnectToServer { get; }

    /// <summary>
    /// Connects to the server an address names, and returns the path of the folder it reached.
    /// </summary>
    Task<string> ConnectToServerAsync(Uri address);
}
