// Real paths, without following links.
//
// OpenInside and OfFolder split the design's single RealPath contract:
//   - A file is read through the handle OpenInside returns: there is no check followed by a
//     pathname reopen.
//   - A folder is enumerated by path; only its reported real path needs a boundary test.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TorleVan.Infrastructure.Ai.Context;

/// <summary>
/// Every failure is either null or an IOException; neither ever returns a handle for a path outside
/// the root.
/// </summary>
internal static class RealPaths
{
    private const int MacNonBlock = 0x00000004, MacCloseOnExec = 0x01000000, MacNoFollowAny = 0x20000000, MacLoop = 62;
    /// <summary>
    /// Linux O_NOFOLLOW has a different value on ARM, so the flag is chosen by process architecture
    /// below.
    /// </summary>
    private const int LinuxNonBlock = 0x0800, LinuxCloseOnExec = 0x00080000, LinuxNoFollow = 0x00020000, LinuxNoFollowArm = 0x00008000, LinuxLoop = 40;

    private const uint FileShareAll = 0x00000007;
    private const uint OpenExisting = 0x00000003;
    private const uint BackupSemantics = 0x02000000;
    private const uint OpenReparsePoint = 0x00200000;
    private const uint GenericRead = 0x80000000;
    private const uint FileReadAttributes = 0x00000080;
    private const uint FileAttributeReparsePoint = 0x00000400;
    private const uint NameSurrogateBit = 0x20000000;
    private const int FileAttributeTagInfo = 9;

    [StructLayout(LayoutKind.Sequential)]
    private struct AttributeTagInfo { public uint FileAttributes; public uint ReparseTag; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(
        SafeFileHandle file, int infoClass, out AttributeTagInfo info, uint size);

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc")]
    private static extern nint realpath([MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint resolved);

    [DllImport("libc")]
    private static extern void free(nint pointer);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle file, [Out] char[] path, uint length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, nint security, uint disposition,
        uint flags, nint template);
    /// <summary>
    /// Returns an open handle only for a non-link file whose real path is inside realRoot.
    /// Otherwise it returns null with isLink true for a link or an escape, or throws IOException
    /// when the path cannot be opened.
    /// </summary>
    public static SafeFileHandle OpenInside(string path, string realRoot, out bool isLink)
    {
        isLink = false;
        SafeFileHandle handle;

        if (OperatingSystem.IsWindows())
        {
            // FILE_FLAG_OPEN_REPARSE_POINT opens a reparse point itself instead of its target,
            // so a link is detected rather than followed.
            handle = CreateFileW(path, GenericRead, FileShareAll, nint.Zero, OpenExisting,
                OpenReparsePoint, nint.Zero);
            if (handle.IsInvalid)
            {
                // The error is read before Dispose so no later P/Invoke overwrites it.
                int error = Marshal.GetLastPInvokeError();
                handle.Dispose();
                throw new IOException($"open failed ({error})");
            }
            // A non-surrogate reparse point falls through and is still subject to the containment
            // test below.
            if (IsNameSurrogate(handle)) { handle.Dispose(); isLink = true; return null!; }
        }
        else
        {
            // O_NONBLOCK keeps open from hanging on a FIFO or device; close-on-exec keeps the
            // descriptor out of child processes.
            int flags = OperatingSystem.IsMacOS()
                ? MacNonBlock | MacCloseOnExec | MacNoFollowAny
                : LinuxNonBlock | LinuxCloseOnExec
                    | (RuntimeInformation.ProcessArchitecture is Architecture.Arm or Architecture.Arm64
                        ? LinuxNoFollowArm : LinuxNoFollow);

            // On Linux O_NOFOLLOW refuses only a final-component link; intermediate links are
            // caught by the containment test on the handle's real path.
            int descriptor = open(path, flags);
            if (descriptor < 0)
            {
                int error = Marshal.GetLastPInvokeError();
                // ELOOP signals a symbolic link; other failures remain unreadable.
                isLink = error == (OperatingSystem.IsMacOS() ? MacLoop : LinuxLoop);
                if (isLink) return null!;
                throw new IOException($"open failed ({error})");
            }

            handle = new SafeFileHandle(descriptor, ownsHandle: true);

            // macOS has no /proc link to ask; O_NOFOLLOW_ANY has already refused
            // every symbolic link along the path.
            if (OperatingSystem.IsMacOS()) return handle;
        }

        // The path the handle names, rather than whatever is now at the path,
        // decides containment, so this test closes the walk-versus-read race.
        string? real = OfHandle(handle);
        if (real != null && IsSameOrInside(real, realRoot)) return handle;

        handle.Dispose();
        // A handle whose path cannot be read is refused without being marked a link; one read but
        // outside the root is treated as a link.
        isLink = real != null;
        return null!;
    }

    // Windows asks the handle for FILE_NAME_NORMALIZED\VOLUME_NAME_DOS: a drive
    // letter or UNC path with the long-path prefix stripped. Linux
    // resolves the magic link /proc/self/fd/<int>, whose target is the
    // kernel's pathname for the open descriptor.
    private static string? OfHandle(SafeFileHandle handle)
    {
        try
        {
            if (OperatingSystem.IsWindows()) return FinalPath(handle);

            // The descriptor number is the raw fd; the handle must stay open until LinkTarget has
            // been read.
            return new FileInfo($"/proc/self/fd/{(int)handle.DangerousGetHandle()}").LinkTarget;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // The real path of a folder. Windows opens the folder and asks the handle, refusing a
    // reparse point when links are not followed; elsewhere realpath(3) resolves it.
    public static string? OfFolder(string path, bool followLinks = true)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using SafeFileHandle handle = CreateFileW(path,
                    followLinks ? 0 : FileReadAttributes, FileShareAll, nint.Zero, OpenExisting,
                    BackupSemantics | (followLinks ? 0 : OpenReparsePoint), nint.Zero);
                // Without following links, only metadata access is requested, so a reparse point
                // is detected and refused before its target is reached.
                if (handle.IsInvalid || (!followLinks && IsReparsePoint(handle))) return null; // Cannot open as listable
                return FinalPath(handle);
            }

            // realpath follows links even when followLinks is false; only Windows honours the
            // flag.
            nint result = realpath(path, nint.Zero);
            if (result == nint.Zero) return null;
            // realpath allocated the buffer with malloc, so it is freed here even if conversion
            // throws.
            try { return Marshal.PtrToStringUTF8(result); }
            finally { free(result); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    // Case-insensitive everywhere but Linux, so a handle that reports different letter case
    // than the path the user entered is still inside its own root.
    // Segment-aware -- "/root" must not appear to contain "/rootx".
    public static bool IsSameOrInside(string path, string root)
    {
        StringComparison comparison = OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;
        root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Equal length means containment only when the strings are the same folder.
        if (path.Length == root.Length) return string.Equals(path, root, comparison);
        // Example: root "/root" contains "/root/a" but not "/rootx". An empty root, from trimming
        // "/", contains every path.
        return path.StartsWith(root, comparison)
            && (path[root.Length] == Path.DirectorySeparatorChar
                || path[root.Length] == Path.AltDirectorySeparatorChar || root.Length == 0);
    }


    private static bool TryAttributeTag(SafeFileHandle handle, out uint attributes, out uint tag)
    {
        // On failure info is default, so attributes and tag read as zero; callers must check the
        // return value first.
        bool fetched = GetFileInformationByHandleEx(handle, FileAttributeTagInfo, out AttributeTagInfo info,
            (uint)Marshal.SizeOf<AttributeTagInfo>());
        attributes = info.FileAttributes;
        tag = info.ReparseTag;
        return fetched;
    }

    // A handle that cannot be asked refuses both traversal and byte reads.
    private static bool IsReparsePoint(SafeFileHandle handle)
    {
        return !TryAttributeTag(handle, out uint attributes, out _) ||
            (attributes & FileAttributeReparsePoint) != 0;
    }

    // A reparse point with the name-surrogate bit (a symlink or junction) is a link.
    // One without the bit, such as a cloud placeholder, is read as a file.
    // A handle that cannot be asked counts as a link.
    private static bool IsNameSurrogate(SafeFileHandle handle)
    {
        return !TryAttributeTag(handle, out uint attributes, out uint tag) ||
            ((attributes & FileAttributeReparsePoint) != 0 && (tag & NameSurrogateBit) != 0);
    }

    // GetFinalPathNameByHandleW's 32,767 characters bounds the buffer; this is not a MAX_PATH walk.
    private static string? FinalPath(SafeFileHandle handle)
    {
        const uint VolumeDosName = 0, FileNameNormalized = 0x0;
        char[] buffer = new char[32768];
        uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, FileNameNormalized | VolumeDosName);
        // A result of the buffer length or more is the size needed, not a path, so it is refused
        // rather than truncated.
        if (length == 0 || length >= buffer.Length) return null;

        string absolute = new(buffer, 0, (int)length);
        const string LongUnc = @"\\?\UNC\", LongDisk = @"\\?\";
        // "\\?\UNC\server\share" becomes "\\server\share", so it matches roots written in UNC
        // form.
        if (absolute.StartsWith(LongUnc, StringComparison.OrdinalIgnoreCase))
            return @"\\" + absolute[LongUnc.Length..];
        return absolute.StartsWith(LongDisk, StringComparison.Ordinal) ? absolute[LongDisk.Length..] : absolute;
    }
}
