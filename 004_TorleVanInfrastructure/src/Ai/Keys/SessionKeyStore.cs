using System.Collections.Concurrent;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Ai.Keys;

/// <summary>
/// Keys held in memory for this run only: where no keyring can be reached, and in the
/// self-test, which must never ask one.
/// </summary>
public sealed class SessionKeyStore : IAiKeyStore
{
    private readonly ConcurrentDictionary<AiProviderKind, string> _keys = new();

    public bool IsPersistent => false;

    public Task<string?> GetAsync(AiProviderKind provider, CancellationToken cancellationToken = default) =>
        Task.FromResult(_keys.TryGetValue(provider, out var key) ? key : null);

    public Task SaveAsync(AiProviderKind provider, string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        _keys[provider] = key;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(AiProviderKind provider, CancellationToken cancellationToken = default)
    {
        _keys.TryRemove(provider, out _);
        return Task.CompletedTask;
    }
}
