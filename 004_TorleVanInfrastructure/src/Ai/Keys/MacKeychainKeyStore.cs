using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Ai.Keys;

/// <summary>
/// The login keychain, as a generic password under <see cref="AiKeyNames.Service"/> and the
/// provider's account name. The key is handed to Security in unmanaged memory, which is wiped
/// before it is freed, and never becomes a command line.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacKeychainKeyStore : IAiKeyStore
{
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const int ItemNotFound = -25300;        // errSecItemNotFound
    private const uint LabelAttribute = 0x6C61626C;  // 'labl', kSecLabelItemAttr

    [StructLayout(LayoutKind.Sequential)]
    private struct Attribute
    {
        public uint Tag;
        public uint Length;
        public nint Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AttributeList
    {
        public uint Count;
        public nint Attributes;
    }

    [DllImport(Security)]
    private static extern int SecKeychainFindGenericPassword(nint keychain, uint serviceLength, byte[] service,
        uint accountLength, byte[] account, out uint passwordLength, out nint password, out nint item);

    [DllImport(Security)]
    private static extern int SecKeychainAddGenericPassword(nint keychain, uint serviceLength, byte[] service,
        uint accountLength, byte[] account, uint passwordLength, nint password, out nint item);

    [DllImport(Security)]
    private static extern int SecKeychainItemModifyAttributesAndData(nint item, ref AttributeList attributes, uint length, nint data);

    [DllImport(Security)]
    private static extern int SecKeychainItemDelete(nint item);

    [DllImport(Security)]
    private static extern int SecKeychainItemFreeContent(nint attributes, nint data);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint value);

    public bool IsPersistent => true;

    public Task<string?> GetAsync(AiProviderKind provider, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var status = Find(provider, out var length, out var password, out var item);
            if (status == ItemNotFound) return null;
            if (status != 0) throw Refused("read", status);
            try
            {
                var bytes = new byte[length];
                Marshal.Copy(password, bytes, 0, bytes.Length);
                try { return bytes.Length == 0 ? null : Encoding.UTF8.GetString(bytes); }
                finally { Array.Clear(bytes); }
            }
            finally
            {
                SecKeychainItemFreeContent(0, password);
                CFRelease(item);
            }
        }, cancellationToken);

    public Task SaveAsync(AiProviderKind provider, string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        return Task.Run(() =>
        {
            var bytes = Encoding.UTF8.GetBytes(key);
            var secret = Marshal.AllocHGlobal(bytes.Length);
            var label = Encoding.UTF8.GetBytes(AiKeyNames.Label(provider));
            var labelData = Marshal.AllocHGlobal(label.Length);
            var attribute = Marshal.AllocHGlobal(Marshal.SizeOf<Attribute>());
            try
            {
                Marshal.Copy(bytes, 0, secret, bytes.Length);
                Marshal.Copy(label, 0, labelData, label.Length);
                Marshal.StructureToPtr(new Attribute { Tag = LabelAttribute, Length = (uint)label.Length, Data = labelData }, attribute, false);
                var attributes = new AttributeList { Count = 1, Attributes = attribute };

                // An existing entry gets the new key in place; otherwise one is added and named.
                var status = Find(provider, out _, out _, out var item, withPassword: false);
                if (status == ItemNotFound)
                {
                    var account = Encoding.UTF8.GetBytes(AiKeyNames.Account(provider));
                    var service = Encoding.UTF8.GetBytes(AiKeyNames.Service);
                    status = SecKeychainAddGenericPassword(0, (uint)service.Length, service,
                        (uint)account.Length, account, (uint)bytes.Length, secret, out item);
                    if (status != 0) throw Refused("save", status);
                    status = SecKeychainItemModifyAttributesAndData(item, ref attributes, 0, 0);
                }
                else if (status == 0)
                {
                    status = SecKeychainItemModifyAttributesAndData(item, ref attributes, (uint)bytes.Length, secret);
                }
                if (item != 0) CFRelease(item);
                if (status != 0) throw Refused("save", status);
            }
            finally
            {
                Array.Clear(bytes);
                // Zeros go over the unmanaged copy so the key does not linger in freed memory.
                Marshal.Copy(new byte[bytes.Length], 0, secret, bytes.Length);
                Marshal.FreeHGlobal(secret);
                Marshal.FreeHGlobal(labelData);
                Marshal.FreeHGlobal(attribute);
            }
        }, cancellationToken);
    }

    public Task DeleteAsync(AiProviderKind provider, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var status = Find(provider, out _, out _, out var item, withPassword: false);
            // Deleting a key that was never stored succeeds quietly.
            if (status == ItemNotFound) return;
            if (status != 0) throw Refused("delete", status);
            status = SecKeychainItemDelete(item);
            CFRelease(item);
            if (status != 0) throw Refused("delete", status);
        }, cancellationToken);

    private static int Find(AiProviderKind provider, out uint length, out nint password, out nint item, bool withPassword = true)
    {
        var account = Encoding.UTF8.GetBytes(AiKeyNames.Account(provider));
        var service = Encoding.UTF8.GetBytes(AiKeyNames.Service);
        var status = SecKeychainFindGenericPassword(0, (uint)service.Length, service,
            (uint)account.Length, account, out length, out password, out item);
        if (status == 0 && !withPassword)
        {
            SecKeychainItemFreeContent(0, password);
            password = 0;
        }
        return status;
    }

    private static AiKeyStoreException Refused(string what, int status) =>
        new($"The macOS Keychain couldn't {what} the key (error {status}).");
}
