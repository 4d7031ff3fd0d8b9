namespace TorleVan.Core.Models;

/// <summary>
/// The connection state the sidebar shows for a cloud folder.
/// </summary>
public enum CloudConnection
{
    /// <summary>
    /// The client is signed in and running.
    /// </summary>
    Connected,

    /// <summary>
    /// The client is installed but stopped, for example after DisconnectCloudAsync.
    /// </summary>
    Disconnected,

    /// <summary>The folder and its client are there, but the client is not signed in.</summary>
    SignInRequired,

    /// <summary>The folder is there but its client is not.</summary>
    NotInstalled,

    /// <summary>The folder's client now keeps it somewhere else.</summary>
    MovedElsewhere,

    /// <summary>
    /// The state could not be found out.
    /// </summary>
    Unknown
}
