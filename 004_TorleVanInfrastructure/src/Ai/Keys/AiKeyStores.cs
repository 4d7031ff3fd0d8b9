using System.Security.Cryptography;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Ai.Keys;

public static class AiKeyStores
{
    /// <summary>
    /// In the self-test the keyring is never asked: reading it on macOS can
    /// raise the Keychain prompt, and the prompt waits for a click no test has.
    /// During a real run that click is the point; only the harness hides it.
    /// </summary>
    public static IAiKeyStore ForThisSystem() =>
        For(!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORLEVAN_INPUT_SCRIPT")));

    internal static IAiKeyStore For(bool selfTest)
    {
        // Self-test takes precedence over the platform checks.
        if (selfTest) return new SessionKeyStore();
        if (OperatingSystem.IsMacOS()) return new MacKeychainKeyStore();
        if (OperatingSystem.IsWindows()) return new WindowsCredentialKeyStore();
        // Only the Linux store can fall back to memory. The macOS and Windows stores are returned
        // unwrapped, and any other OS gets a session-only store.
        if (OperatingSystem.IsLinux()) return new FallbackKeyStore(new LinuxSecretKeyStore());
        return new SessionKeyStore();
    }
}

/// <summary>
/// Uses the system keyring, and keeps the key in memory only for this session
/// when that keyring can't be reached, as on a headless server with no secret
/// service running.
/// </summary>
/// <remarks>
/// If the keyring is reachable but won't take the key, that's reported as-is:
/// silently falling back then would change how the key is kept without anyone
/// choosing it.
/// </remarks>
public sealed class FallbackKeyStore(IAiKeyStore system) : IAiKeyStore
{
    /// <summary>
    /// Unknown means the keyring hasn't answered yet, System means it has, and Memory means it
    /// proved unreachable.
    /// </summary>
    private const int Unknown = 0;
    private const int System = 1;
    private const int Memory = 2;

    private readonly SessionKeyStore _session = new();
    /// <summary>
    /// The field is volatile so that a state set after one call's await is seen by calls continuing
    /// on other threads.
    /// </summary>
    private volatile int _state = Unknown;

    /// <summary>
    /// True while keys are being saved to the system keyring; false once it
    /// proved unreachable and keys are being held in memory for this session.
    /// The app has to say a key given here won't be there after a restart.
    /// </summary>
    public bool IsPersistent => _state != Memory;

    public Task<string?> GetAsync(AiProviderKind provider, CancellationToken cancellationToken = default) =>
        RunAsync(store => store.GetAsync(provider, cancellationToken));

    public Task SaveAsync(AiProviderKind provider, string key, CancellationToken cancellationToken = default) =>
        RunAsync<object?>(async store =>
        {
            await store.SaveAsync(provider, key, cancellationToken);
            return null;
        });

    public Task DeleteAsync(AiProviderKind provider, CancellationToken cancellationToken = default) =>
        RunAsync<object?>(async store =>
        {
            await store.DeleteAsync(provider, cancellationToken);
            return null;
        });

    private async Task<T> RunAsync<T>(Func<IAiKeyStore, Task<T>> action)
    {
        // Memory is final for the session, and the keyring is not asked again.
        if (_state == Memory) return await action(_session);

        try
        {
            var result = await action(system);
            _state = System;
            return result;
        }
        catch (AiKeyStoreException)
        {
            // A keyring that answers, even with a refusal, counts as reachable. Later
            // unavailability then can't trigger a silent fallback.
            _state = System;
            throw;
        }
        catch (KeyStoreUnavailableException) when (_state == Unknown)
        {
            _state = Memory;
            return await action(_session);
        }
        catch (KeyStoreUnavailableException)
        {
            throw new AiKeyStoreException(
                "The keyring can't be reached right now. Try again in a moment.");
        }
    }
}

/// <summary>
/// Thrown when the system keyring can't be reached at all (no service on a
/// headless host, no entitlement, a seccomp-filtered Flatpak, "service
/// unknown"), as opposed to it being reachable but refusing.
/// </summary>
public sealed class KeyStoreUnavailableException(string message) : Exception(message);
