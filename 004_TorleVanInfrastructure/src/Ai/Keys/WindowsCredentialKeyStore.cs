/*
 * Stores, reads and deletes one AI provider key per provider as a generic credential in the
 * Windows Credential Manager. Each public method maps the provider to a target name through the
 * injected function and runs the blocking native call on a pool thread. Write copies the key's
 * UTF-16 bytes into unmanaged memory for CredWriteW, and Read copies them back out of the buffer
 * CredReadW returns. Every managed and unmanaged copy of the key bytes is zeroed before the code
 * returns.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Ai.Keys;

/// <summary>
/// The Windows Credential Manager, through the direct API: the key is handed to <c>CredWriteW</c>
/// in unmanaged memory, which is wiped before it is freed, and never becomes a command line.
/// Generic credentials are user-scope by design — readable to any process running as the user.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCredentialKeyStore : IAiKeyStore
{
    private const int CredTypeGeneric = 1;     // CRED_TYPE_GENERIC
    private const int CredPersistLocalMachine = 2; // CRED_PERSIST_LOCAL_MACHINE
    private const int ErrorNotFound = 1168;    // ERROR_NOT_FOUND
    /// <summary>
    /// Byte cap shared by Write and Read. Keys are stored as UTF-16, so 2560 bytes holds 1280
    /// characters. A stored blob outside 1..2560 bytes reads back as no key.
    /// </summary>
    private const int MaxBlob = 2560;

    /// <summary>
    /// Maps a provider to its credential target name, so each provider gets its own entry.
    /// </summary>
    private readonly Func<AiProviderKind, string> _target;

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWriteW(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredReadW(string target, int type, int flags, out nint credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDeleteW(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(nint buffer);

    public WindowsCredentialKeyStore() : this(AiKeyNames.WindowsTarget) { }

    /// <summary>
    /// Lets target naming be replaced, for example to keep separate names apart from the default
    /// ones.
    /// </summary>
    internal WindowsCredentialKeyStore(Func<AiProviderKind, string> target) => _target = target;

    public bool IsPersistent => true;

    /// <summary>
    /// The token is passed to Task.Run, so it only stops work that has not started yet. A running
    /// native call is not interrupted.
    /// </summary>
    public Task<string?> GetAsync(AiProviderKind provider, CancellationToken cancellationToken = default) =>
        Task.Run(() => Read(_target(provider)), cancellationToken);

    public Task SaveAsync(AiProviderKind provider, string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        return Task.Run(() => Write(_target(provider), AiKeyNames.Label(provider), key), cancellationToken);
    }

    public Task DeleteAsync(AiProviderKind provider, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            // Success ends here. On failure the Win32 error is read immediately, before any other
            // call can overwrite it.
            if (CredDeleteW(_target(provider), CredTypeGeneric, 0)) return;
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound) throw Refused("delete", error); // deleting the absent key is just gone
        }, cancellationToken);

    private static string? Read(string target)
    {
        if (!CredReadW(target, CredTypeGeneric, 0, out var credential))
        {
            var error = Marshal.GetLastWin32Error();
            // A missing credential is a normal "no key" and returns null. Any other error surfaces
            // as an AiKeyStoreException.
            return error == ErrorNotFound ? null : throw Refused("read", error);
        }
        try
        {
            var raw = Marshal.PtrToStructure<Credential>(credential);
            // An empty, oversized or null blob returns null instead of throwing.
            if (raw.CredentialBlobSize is <= 0 or > MaxBlob || raw.CredentialBlob == IntPtr.Zero) return null;

            var bytes = new byte[raw.CredentialBlobSize];
            Marshal.Copy(raw.CredentialBlob, bytes, 0, bytes.Length);
            try
            {
                // Encoding.Unicode matches what Write stored: "ab" was saved as 4 bytes and
                // decodes back to 2 characters.
                return Encoding.Unicode.GetString(bytes);
            }
            finally
            {
                Array.Clear(bytes);
            }
        }
        finally
        {
            // The blob pointer lies inside the buffer CredReadW allocated, so the bytes must be
            // copied out before this free.
            CredFree(credential);
        }
    }

    private static void Write(string target, string label, string key)
    {
        var bytes = Encoding.Unicode.GetBytes(key);
        // Checked before any unmanaged memory is allocated, so an overlong key never reaches
        // native memory.
        if (bytes.Length > MaxBlob) throw new AiKeyStoreException("That key is too long to save.");

        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            // Local-machine persistence keeps the credential across logon sessions for this user.
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = target,
                Comment = label,
                CredentialBlobSize = bytes.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = "TorleVan",
            };
            if (!CredWriteW(ref credential, 0)) throw Refused("save", Marshal.GetLastWin32Error());
        }
        finally
        {
            Array.Clear(bytes);
            // Runs whether or not CredWriteW succeeded, so the unmanaged copy is zeroed on both
            // paths.
            Marshal.Copy(new byte[bytes.Length], 0, blob, bytes.Length); // wipe before freeing
            Marshal.FreeHGlobal(blob);
        }
    }

    private static AiKeyStoreException Refused(string what, int error) =>
        new($"Windows Credential Manager couldn't {what} the key (error {error}).");

    /// <summary>The native CREDENTIALW layout.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        /// <summary>
        /// Field order must follow the native struct. CharSet.Unicode marshals the string fields as
        /// UTF-16 pointers, and the two LastWritten ints hold the halves of a FILETIME.
        /// </summary>
        public int Flags;
        public int Type;
        public string? TargetName;
        public string? Comment;
        public int LastWrittenLow;
        public int LastWrittenHigh;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }
}
