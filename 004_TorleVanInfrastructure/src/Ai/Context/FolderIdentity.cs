// File and directory identity probes, by OS.
//
// The physical Linux identity is the device number plus inode number. The
// Linux mount id serves only to ask whether two identities share a mount;
// Darwin has no mount id, so the device number stands in for the mount.
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TorleVan.Infrastructure.Ai.Context;

/// <summary>
/// Folder identities are strings that compare equal only for the same physical folder on the same
/// OS; null means no identity could be read, never a match.
/// </summary>
internal static class FolderIdentity
{
    private const int StatxSize = 256;
    private const int MacStatSize = 256;
    private const int AtCurrentFolder = -100;
    private const uint StatxType = 0x00000001;
    private const uint StatxIno = 0x00000100;
    private const uint StatxBirthTime = 0x00000800;
    private const uint StatxMountId = 0x00001000;
    // Do not follow the final component's symlink.
    private const int AtSymlinkNoFollow = 0x100;
    // Do not trigger an automount.
    private const int AtNoAutomount = 0x800;
    private const int AtStatxDontSync = 0x4000;
    private const int FileTypeMask = 0xF000;
    private const int DirectoryType = 0x4000;

    private const uint FileShareAll = 0x00000007;
    private const uint OpenExisting = 0x00000003;
    private const uint BackupSemantics = 0x02000000;
    private const uint FileAttributeDirectory = 0x00000010;

    [DllImport("libc", SetLastError = true)]
    private static extern int statx(
        int folderFd, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask,
        [Out] byte[] buffer);

    [DllImport("libc", SetLastError = true)]
    private static extern int stat(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] buffer);

    // On x86_64 Darwin the stat layout with 64-bit inodes sits behind the
    // INODE64 symbol; the plain symbol serves every other Darwin architecture.
    [DllImport("libc", EntryPoint = "stat$INODE64", SetLastError = true)]
    private static extern int stat_inode64(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] buffer);

    [DllImport("libc", SetLastError = true)]
    private static extern int lstat(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] buffer);

    [DllImport("libc", EntryPoint = "lstat$INODE64", SetLastError = true)]
    private static extern int lstat_inode64(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        SafeFileHandle file, out ByHandleFileInformation information);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, nint security, uint disposition,
        uint flags, nint template);

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>
    /// Returns null on an unsupported OS, when the folder is not a directory, when a field is
    /// missing, or when the native call or entry point is absent.
    /// </summary>
    public static string? Of(string folder)
    {
        try
        {
            if (OperatingSystem.IsWindows()) return OfWindowsFolder(folder);
            if (OperatingSystem.IsMacOS()) return OfMacFolder(folder);
            if (OperatingSystem.IsLinux()) return OfLinuxFolder(folder);
            return null;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // The mount the path lives on. On Linux statx supplies the mount id, with
    // the device number as fallback; macOS exposes a device number alone.
    public static string? MountOf(string path)
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                byte[] buffer = new byte[StatxSize];
                // AT_SYMLINK_NOFOLLOW reports the link itself rather than its target, so a link
                // cannot borrow the mount of the folder it points to.
                if (statx(AtCurrentFolder, path, AtSymlinkNoFollow | AtNoAutomount | AtStatxDontSync,
                    StatxMountId | StatxType, buffer) != 0) return null;

                // stx_mask is rewritten by the kernel: only fields it actually filled are set, so
                // the mount id is trusted only when its bit comes back.
                uint maskBits = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(0));
                if ((maskBits & StatxMountId) != 0)
                    return "#" + BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(144));

                // stx_dev_major and stx_dev_minor, joined as "major.minor", the same shape
                // OfLinuxFolder uses so the two can be compared.
                uint major = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(136));
                uint minor = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(140));
                return $"{major}.{minor}";
            }

            if (OperatingSystem.IsMacOS())
            {
                byte[] buffer = new byte[MacStatSize];
                // lstat, not stat, so a symbolic link yields its own device rather than its
                // target's.
                int result = RuntimeInformation.ProcessArchitecture == Architecture.X64
                    ? lstat_inode64(path, buffer)
                    : lstat(path, buffer);
                // A mount here is just st_dev, so two folders on one device always share a
                // "mount".
                return result != 0 ? null
                    : BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(0))
                        .ToString(CultureInfo.InvariantCulture);
            }

            return null;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    // Linux statx.stx_mask advertises only the requested fields the kernel filled;
    // birth time is optional and otherwise omitted instead of guessed.
    private static string? OfLinuxFolder(string folder)
    {
        byte[] buffer = new byte[StatxSize];
        // Flags of zero follow symlinks, so the identity is that of the folder a link finally
        // names.
        if (statx(AtCurrentFolder, folder, 0, StatxType | StatxIno | StatxBirthTime, buffer) != 0) return null;

        uint resultMask = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(0));
        ushort mode = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(28));
        // Both type and inode must have been filled; a partial result or a non-directory yields
        // null rather than a weak identity.
        if ((resultMask & (StatxType | StatxIno)) != (StatxType | StatxIno) || (mode & FileTypeMask) != DirectoryType)
            return null;

        ulong inode = BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(32));
        uint major = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(136));
        uint minor = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(140));
        // stx_btime: seconds, then nanoseconds.
        string birth = (resultMask & StatxBirthTime) != 0
            ? $"@{BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(80))}.{BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(88)):D9}"
            : "";
        return $"{major}.{minor}:{inode}{birth}";
    }

    // The target must be a directory. st_dev is the leading int32, st_mode the
    // uint16 after it, and st_ino the uint64 at offset 8.
    private static string? OfMacFolder(string folder)
    {
        byte[] buffer = new byte[MacStatSize];
        // The x64 branch must call the INODE64 entry point; the plain symbol there has a different
        // layout and the offsets below would be wrong.
        int result = RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? stat_inode64(folder, buffer) : stat(folder, buffer);
        if (result != 0) return null;

        ushort mode = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(4));
        if ((mode & FileTypeMask) != DirectoryType) return null;

        int device = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(0));
        ulong inode = BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(8));
        return $"{device}:{inode}";
    }

    // Windows has no inode API. Its effective equivalent is the volume serial number
    // and file index read from a handle opened with backup semantics, which a
    // directory needs.
    private static string? OfWindowsFolder(string folder)
    {
        using SafeFileHandle handle = CreateFileW(
            folder, 0, FileShareAll, nint.Zero, OpenExisting, BackupSemantics, nint.Zero);
        // Access of zero reads metadata only; the directory attribute check rejects a regular file
        // opened by the same name.
        if (handle.IsInvalid || !GetFileInformationByHandle(handle, out ByHandleFileInformation information) ||
            (information.FileAttributes & FileAttributeDirectory) == 0) return null;

        // Example: FileIndexHigh 0x1 and FileIndexLow 0x2 give index 0x0000000100000002, printed
        // as 16 hex digits after the 8-digit volume serial.
        ulong index = ((ulong)information.FileIndexHigh << 32) | information.FileIndexLow;
        return $"{information.VolumeSerialNumber:x8}:{index:x16}";
    }
}
