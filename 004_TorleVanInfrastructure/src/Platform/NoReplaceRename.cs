/*
 * Moves a file on Linux or macOS with a native rename that refuses to replace an existing target.
 * TryMove returns true once the move is done and false when the platform, library or filesystem
 * cannot do this kind of rename. Any other native error is turned into a .NET exception by
 * ToException. A shared flag turns off the native call for the rest of the process once the
 * library or entry point is found missing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TorleVan.Infrastructure.Platform;

internal static class NoReplaceRename
{
    private const int AtCurrentDirectory = -100;
    private const uint LinuxNoReplace = 1;
    private const uint MacExclusive = 0x0004;

    /// <summary>
    /// Set once and never cleared, so later calls skip the native attempt after the first failed
    /// load.
    /// </summary>
    private static volatile bool unavailable;

    [DllImport("libc", SetLastError = true)]
    private static extern int renameat2(
        int oldFolder,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string oldPath,
        int newFolder,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string newPath,
        uint flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int renamex_np(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string oldPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string newPath,
        uint flags);

    public static bool TryMove(string source, string target)
    {
        if (unavailable || (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS()))
        {
            return false;
        }

        // Full paths make the result independent of the folder arguments passed to renameat2.
        source = Path.GetFullPath(source);
        target = Path.GetFullPath(target);
        int result;

        try
        {
            result = OperatingSystem.IsMacOS()
                ? renamex_np(source, target, MacExclusive)
                : renameat2(AtCurrentDirectory, source, AtCurrentDirectory, target, LinuxNoReplace);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            unavailable = true;
            return false;
        }

        if (result == 0)
        {
            return true;
        }

        // Read right away, before another native call can overwrite the saved error.
        int error = Marshal.GetLastPInvokeError();
        // These codes mean the rename kind is unsupported here, so the method returns false
        // instead of throwing.
        if (IsUnsupported(error))
        {
            return false;
        }

        throw ToException(error, source, target);
    }

    private static bool IsUnsupported(int error)
    {
        return OperatingSystem.IsMacOS()
            ? error is 18 or 22 or 45 or 78 or 102
            : error is 18 or 22 or 38 or 95;
    }

    internal static Exception ToException(int error, string source, string target)
    {
        // Error 2 is split by checking the source: if it is missing, the file was not found;
        // otherwise part of the target path is assumed missing.
        Exception exception = error switch
        {
            1 or 13 => new UnauthorizedAccessException($"Access to the path '{source}' is denied."),
            2 when !File.Exists(source) => new FileNotFoundException($"Could not find file '{source}'.", source),
            2 => new DirectoryNotFoundException($"Could not find a part of the path '{target}'."),
            17 => new IOException($"The file '{target}' already exists."),
            _ => new IOException(Marshal.GetPInvokeErrorMessage(error) + " : '" + target + "'")
        };
        // The raw native error number is kept in HResult.
        exception.HResult = error;
        return exception;
    }
}
