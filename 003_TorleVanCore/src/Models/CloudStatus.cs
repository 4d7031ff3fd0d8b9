/*
 * Immutable snapshot of a cloud provider's sync state; IsConnected is true only when Connection
 * equals Connected.
 */
namespace TorleVan.Core.Models;

public sealed record CloudStatus(
    string Provider,
    CloudConnection Connection,
    string Message,
    int SyncErrors,
    bool IsUpdating,
    string? AppName,
    bool IsAppRunning,
    bool CanDisconnect)
{
    public bool IsConnected => Connection == CloudConnection.Connected;
}
