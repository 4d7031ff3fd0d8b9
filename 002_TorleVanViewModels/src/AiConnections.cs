using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorleVan.ViewModels;

// One place that knows which providers exist and what each is connected to.
// A connection is saved in settings when the key store keeps keys between
// launches, and held for the session only when it does not.
public sealed class AiConnections
{
    private readonly IAiKeyStore _keys;
    private readonly ISettingsService _settings;

    // Session-only connections, one per provider: connecting a second service
    // must not sign the first one out.
    private readonly Dictionary<AiProviderKind, string> _sessionOnly = new();

    public const string MissingKeyMessage =
        "Couldn't read the key: the keyring may be locked. Unlock it and try " +
        "again, or disconnect and paste the key again.";

    public AiConnections(
        IAiKeyStore keys, IReadOnlyList<IAiProvider> providers, ISettingsService settings)
    {
        _keys = keys;
        _settings = settings;
        Providers = providers;
    }

    public IReadOnlyList<IAiProvider> Providers { get; }

    // Whether the key store keeps keys between launches. Null until the store
    // has been used.
    public bool? KeysPersist { get; private set; }

    // A provider's connection changed: a key saved or removed, or its model
    // chosen. The argument is the provider whose account changed.
    public event EventHandler<AiProviderKind>? Changed;

    /// <summary>
    /// Throws InvalidOperationException for a kind that has no provider in Providers.
    /// </summary>
    public IAiProvider Provider(AiProviderKind kind) =>
        Providers.First(p => p.Kind == kind);

    // Which model is in play for this provider: the session's connection,
    // else the saved account's pick, else null.
    public string? ModelFor(AiProviderKind kind) =>
        _sessionOnly.TryGetValue(kind, out var model)
            ? model
            : Saved(_settings.Load()).FirstOrDefault(a => a.Provider == kind)?.Model;

    /// <summary>
    /// Null entries and entries with a blank model are dropped, so such an account reads as not
    /// connected.
    /// </summary>
    private static IEnumerable<AiAccount> Saved(AppSettings settings) =>
        (settings.AiAccounts ?? Array.Empty<AiAccount>())
            .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Model));

    public bool IsConnected(AiProviderKind kind) => ModelFor(kind) != null;

    public bool IsSessionOnly(AiProviderKind kind) => _sessionOnly.ContainsKey(kind);

    // Tests the key first, so an invalid key is never saved. The test also
    // yields the models this account can use.
    public async Task<IReadOnlyList<AiModel>> ConnectAsync(
        AiProviderKind kind, string key, CancellationToken cancellationToken = default)
    {
        var provider = Provider(kind);
        var trimmed = key.Trim();
        // An invalid key throws here, before anything is stored. The key is trimmed so whitespace
        // from a paste reaches neither the provider nor the store.
        var models = await provider.ListModelsAsync(trimmed, cancellationToken);

        try
        {
            await Task.Run(() => _keys.SaveAsync(kind, trimmed, cancellationToken), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelled: take back out a key the store may already hold.
            await ForgetKeyAsync(kind);
            throw;
        }

        // This is read after the store has been used, because only then does IsPersistent say
        // whether keys survive.
        KeysPersist = _keys.IsPersistent;

        // A re-paste keeps the model the user had chosen, when there still is one.
        var earlier = ModelFor(kind);
        // For example, if "m2" was chosen and the new key still lists "m2", it stays. If the list
        // no longer has it, the provider's default is used.
        var model = earlier is not null && models.Any(m => m.Id == earlier)
            ? earlier
            : provider.DefaultModel;
        Record(kind, model);

        return models;
    }

    public async Task DisconnectAsync(AiProviderKind kind, CancellationToken cancellationToken = default)
    {
        // If the delete throws, the session entry and the settings are left as they were and no
        // Changed event is raised.
        await Task.Run(() => _keys.DeleteAsync(kind, cancellationToken), cancellationToken);
        KeysPersist = _keys.IsPersistent;
        _sessionOnly.Remove(kind);
        RemoveAccount(kind);
        Changed?.Invoke(this, kind);
    }

    public void SetModel(AiProviderKind kind, string model)
    {
        var earlier = ModelFor(kind);
        // Nothing is connected to pick a model for, or the model is already
        // the chosen one.
        if (earlier is null || earlier == model) return;

        // A session-only connection stays session-only; only a saved connection is written to
        // settings.
        if (_sessionOnly.ContainsKey(kind)) _sessionOnly[kind] = model;
        else SaveAccount(kind, model);
        Changed?.Invoke(this, kind);
    }

    // A missing key surfaces as an AiException.
    public async Task<IReadOnlyList<AiModel>> ListModelsAsync(
        AiProviderKind kind, CancellationToken cancellationToken = default) =>
        await Provider(kind).ListModelsAsync(await ReadKeyAsync(kind, cancellationToken), cancellationToken);

    public async Task<AiAnswer> AskAsync(
        AiProviderKind kind, AiRequest request, Action<string> onText,
        CancellationToken cancellationToken = default)
    {
        var key = await ReadKeyAsync(kind, cancellationToken);
        return await Task.Run(() => Provider(kind).AskAsync(key, request, onText, cancellationToken), cancellationToken);
    }

    private async Task<string> ReadKeyAsync(AiProviderKind kind, CancellationToken cancellationToken)
    {
        var key = await Task.Run(() => _keys.GetAsync(kind, cancellationToken), cancellationToken);
        KeysPersist = _keys.IsPersistent;

        // Callers get an AiException, never a null key.
        return key
            ?? throw new AiException(AiErrorKind.KeyRejected, MissingKeyMessage);
    }

    // Runs after a cancelled connect, so it gets its own five-second limit
    // rather than the cancelled token.
    private async Task ForgetKeyAsync(AiProviderKind kind)
    {
        try
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await Task.Run(() => _keys.DeleteAsync(kind, limit.Token), limit.Token);
        }
        catch (Exception ex) when (ex is AiKeyStoreException or OperationCanceledException)
        {
            // Best effort: this ran as cleanup.
        }
    }

    // A connection is not remembered between launches when the store could
    // not keep its key.
    private void Record(AiProviderKind kind, string model)
    {
        // An unknown persistence (null) is treated as persistent, so the account is saved.
        if (KeysPersist == false)
        {
            _sessionOnly[kind] = model;
            RemoveAccount(kind);
        }
        else
        {
            _sessionOnly.Remove(kind);
            SaveAccount(kind, model);
        }

        Changed?.Invoke(this, kind);
    }

    // Writes the whole settings record back with only this field changed.
    private void SaveAccount(AiProviderKind kind, string model)
    {
        var saved = _settings.Load();
        // The list is sorted by provider, so the saved order does not depend on connection order.
        _settings.Save(saved with
        {
            AiAccounts = Saved(saved)
                .Where(a => a.Provider != kind)
                .Append(new AiAccount(kind, model))
                .OrderBy(a => a.Provider)
                .ToList(),
        });
    }

    // Writes only when there is no account list yet or there is something to
    // take out.
    private void RemoveAccount(AiProviderKind kind)
    {
        var saved = _settings.Load();
        // A missing list is written out as an empty one; a list without this provider causes no
        // write.
        if (saved.AiAccounts is null || saved.AiAccounts.Any(a => a?.Provider == kind))
        {
            _settings.Save(saved with
            {
                AiAccounts = Saved(saved).Where(a => a.Provider != kind).ToList(),
            });
        }
    }
}
