using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TorleVan.Infrastructure.Tags;

/// <summary>
/// Reads and writes extended attributes (<c>getxattr(2)</c> and family).
/// </summary>
internal static class ExtendedAttributes
{
    // The values most users actually meet. A missing tag is the usual answer and must not throw;
    // the rest are the filesystem refusing, which is worth saying plainly.
    const int NoAttributeMac = 93           /* ENOATTR */;
    /// <summary>
    /// Error numbers differ between Darwin and Linux, so each platform's value is listed
    /// separately.
    /// </summary>
    const int NoAttributeLinux = 61         /* ENODATA */;
    const int NotSupportedMac = 45          /* ENOTSUP */;
    /// <summary>
    /// This is 95 on Linux, where ENOTSUP and EOPNOTSUPP share one value.
    /// </summary>
    const int NotSupportedLinux = 95        /* EOPNOTSUPP, which on Linux is ENOTSUP */;
    const int AccessDenied = 13             /* EACCES */;
    const int NotPermitted = 1              /* EPERM */;
    const int ReadOnlyFileSystem = 30       /* EROFS */;
    const int RangeError = 34               /* ERANGE, as given when the buffer is too small */;

    /* XATTR_NOFOLLOW on Darwin; Linux uses the l-variants instead. */
    const int NoFollowMac = 1;

    // getxattr/setxattr/removexattr in the C library, switching on the platform; the
    // attribute syscalls each have a macOS shape (trailing offset/options, no separate l
    // variants) and a Linux shape (trailing flags, and l variants for not-following).
    // When `followLinks` is false on macOS these pass `XATTR_NOFOLLOW` to the same
    // calls, because lgetxattr/lsetxattr on macOS are that flag rather than their own symbols.
    [DllImport("libc", EntryPoint = "getxattr", SetLastError = true)]
    static extern long getxattr_mac(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value, long size, uint position, int options);

    [DllImport("libc", EntryPoint = "setxattr", SetLastError = true)]
    static extern int setxattr_mac(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value, long size, uint position, int options);

    [DllImport("libc", EntryPoint = "removexattr", SetLastError = true)]
    static extern int removexattr_mac(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        int options);

    /// <summary>
    /// Same symbol as the macOS import but with Linux's shorter argument list. Only Get picks
    /// between the two, by platform.
    /// </summary>
    [DllImport("libc", EntryPoint = "getxattr", SetLastError = true)]
    static extern long getxattr_linux(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value, long size);

    [DllImport("libc", EntryPoint = "setxattr", SetLastError = true)]
    static extern int setxattr_linux(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value, long size, int flags);

    /// <summary>
    /// The l-variant acts on a symbolic link itself rather than on its target.
    /// </summary>
    [DllImport("libc", EntryPoint = "lgetxattr", SetLastError = true)]
    static extern long lgetxattr_linux(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value, long size);

    [DllImport("libc", EntryPoint = "lsetxattr", SetLastError = true)]
    static extern int lsetxattr_linux(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value, long size, int flags);

    [DllImport("libc", EntryPoint = "removexattr", SetLastError = true)]
    static extern int removexattr_linux(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// The attribute's bytes, or <see langword="null"/> when the item has no such attribute.
    /// The size is learned with a short call first, so a tag of any length gets back whole.
    /// </summary>
    public static byte[]? Read(string path, string name, bool followLinks = true)
    {
        // Three tries at most. If the attribute keeps outgrowing the buffer every time, the loop
        // ends and the item reads as having no tags instead of throwing.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // A null buffer with size 0 asks only for the attribute's length. Nothing is copied.
            long size = Get(path, name, null, 0, followLinks);

            if (size < 0)
            {
                int error = Marshal.GetLastPInvokeError();

                if (!IsMissing(error)) throw Error(path, error);

                return null;
            }

            // A present but empty attribute gives a zero-length array here and is returned as
            // such, so it stays distinct from the null that means "missing".
            byte[] buffer = new byte[size];

            long copied = Get(path, name, buffer, buffer.Length, followLinks);

            // The attribute grew between the two calls: take the size again
            // rather than give back a half-filled buffer.
            if (copied < 0)
            {
                int error = Marshal.GetLastPInvokeError();

                // ERANGE means the buffer is now too small, so the size is learned again on the
                // next attempt.
                if (error == RangeError) continue;

                if (!IsMissing(error)) throw Error(path, error);

                return null;
            }

            // The attribute may have shrunk between the two calls. For example, a 40-byte buffer
            // with 32 returned gives back a 32-byte copy, never trailing zeros.
            return copied == buffer.Length ? buffer : buffer[..(int)copied];
        }

        return null;
    }

    /// <summary>Sets the attribute. Does not follow links when <paramref name="followLinks"/> is <c>false</c>.</summary>
    public static void Write(string path, string name, byte[] value, bool followLinks = true)
    {
        // Flags 0 means create the attribute or replace it, whichever applies.
        int result = OperatingSystem.IsMacOS()
            ? setxattr_mac(path, name, value, value.Length, 0, followLinks ? 0 : NoFollowMac)
            : followLinks
                ? setxattr_linux(path, name, value, value.Length, 0)
                : lsetxattr_linux(path, name, value, value.Length, 0);

        if (result != 0) throw Error(path, Marshal.GetLastPInvokeError());
    }

    /// <summary>Removes the attribute. An item that never had it is already in the right state.</summary>
    public static void Remove(string path, string name)
    {
        int result = OperatingSystem.IsMacOS()
            ? removexattr_mac(path, name, 0)
            : removexattr_linux(path, name);

        // A missing attribute, or a file system without attribute support, counts as success
        // because the item already has no tag.
        if (result != 0 && !IsMissing(Marshal.GetLastPInvokeError()))
            throw Error(path, Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// The null-forgiving buffer is deliberate. Native code receives a null pointer together with
    /// size 0 and treats the call as a length query.
    /// </summary>
    static long Get(string path, string name, byte[]? buffer, long size, bool followLinks)
    {
        if (OperatingSystem.IsMacOS())
            return getxattr_mac(path, name, buffer!, size, 0, followLinks ? 0 : NoFollowMac);

        return followLinks
            ? getxattr_linux(path, name, buffer!, size)
            : lgetxattr_linux(path, name, buffer!, size);
    }

    /// <summary>
    /// Unsupported file systems are folded in with "missing" so that Read returns no tags and
    /// Remove succeeds on them. Write still reports them through Error.
    /// </summary>
    static bool IsMissing(int error) => error is
        NoAttributeMac or NoAttributeLinux
        or NotSupportedMac or NotSupportedLinux;

    /// <summary>
    /// Messages name only the file, not its full path. Unlisted errno values fall back to the
    /// system's own text.
    /// </summary>
    static Exception Error(string path, int error) => error switch
    {
        AccessDenied or NotPermitted =>
            new UnauthorizedAccessException($"You don't have permission to change \"{Path.GetFileName(path)}\"."),

        ReadOnlyFileSystem =>
            new IOException($"\"{Path.GetFileName(path)}\" is on a disk that can't be changed."),

        NotSupportedMac or NotSupportedLinux =>
            new IOException($"The disk \"{Path.GetFileName(path)}\" is on can't keep tags."),

        _ => new IOException(
            $"The tags of \"{Path.GetFileName(path)}\" could not be changed ({Marshal.GetPInvokeErrorMessage(error)})."),
    };
}
