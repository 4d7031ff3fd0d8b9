using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

/// <summary>
/// Keeps the keys the person has typed in, so they do not have to type one in every time.
/// </summary>
public interface IAiKeyStore
{
    /// <summary>Whether a key saved now is still there the next time the application starts.</summary>
    bool IsPersistent { get; }

    /// <returns>The key that was saved, or <see langword="null"/> when none has been.</returns>
    Task<string?> GetAsync(AiProviderKind provider, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces any key already saved for this provider, since GetAsync returns just one key per
    /// provider.
    /// </summary>
    Task SaveAsync(AiProviderKind provider, string key, CancellationToken cancellationToken = default);

    /// <summary>Does nothing when no key has been saved.</summary>
    Task DeleteAsync(AiProviderKind provider, CancellationToken cancellationToken = default);
}
