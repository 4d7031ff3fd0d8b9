using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

/// <summary>
/// Asks whether a newer release than the running one is out.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Checks for the latest release.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> when there is no newer release to offer.
    /// </returns>
    /// <exception cref="OperationCanceledException">The check was cancelled.</exception>
    Task<UpdateInfo?> GetLatestAsync(CancellationToken cancellationToken = default);
}
