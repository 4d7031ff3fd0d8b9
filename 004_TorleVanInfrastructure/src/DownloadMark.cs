using System;
using System.IO;
using TorleVan.Infrastructure.Tags;

namespace TorleVan.Infrastructure;

/// <summary>
/// Per-OS "this file came from the internet" marker. Windows uses the Zone.Identifier
/// NTFS alternate stream; macOS uses the com.apple.quarantine extended attribute.
/// Anywhere else it does nothing.
/// </summary>
internal abstract partial class DownloadMark
{
    /// <summary>No mark exists on this system: <see cref="Write"/> does nothing, and
    /// <see cref="Read"/> always comes back null.</summary>
    public static readonly DownloadMark None = new Nothing();

    /// <summary>
    /// Chosen once by OS at run time; any system other than Windows or macOS gets None, so callers
    /// never need their own OS checks.
    /// </summary>
    public static DownloadMark ForThisSystem() =>
        OperatingSystem.IsWindows() ? new ZoneIdentifier()
        : OperatingSystem.IsMacOS() ? new AttributeMark("com.apple.quarantine")
        : None;

    /// <summary>The marker's raw bytes, or null/empty when the file carries none.</summary>
    public abstract byte[] Read(string path);
    public abstract void Write(string path, byte[] mark, bool isFolder);

    // macOS's quarantine attribute, stored as an extended attribute.
    internal sealed class AttributeMark : DownloadMark
    {
        private readonly string _attribute;

        public AttributeMark(string name) => _attribute = name;

        /// <summary>
        /// Read follows links and Write does not; keep that asymmetry when changing either
        /// call.
        /// </summary>
        public override byte[] Read(string path) =>
            ExtendedAttributes.Read(path, _attribute, followLinks: true);

        public override void Write(string path, byte[] mark, bool isFolder) =>
            ExtendedAttributes.Write(path, _attribute, mark, followLinks: false);
    }

    private sealed partial class ZoneIdentifier : DownloadMark
    {
        // Alternate data stream, where Windows expects Zone.Identifier.
        private const string Stream = ":Zone.Identifier";

        // The ways NTFS says no: illegal name, bad parameter, and a filesystem
        // that doesn't do streams at all.
        private const int InvalidName = unchecked((int)0x8007007B);
        /// <summary>
        /// These HRESULTs mark failures that mean the stream cannot exist here, as distinct from
        /// ordinary I/O errors.
        /// </summary>
        private const int InvalidParameter = unchecked((int)0x80070057);
        private const int NotSupported = unchecked((int)0x80070032);

        public override byte[] Read(string path)
        {
            try
            {
                return File.ReadAllBytes(path + Stream);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (IOException exception) when (exception.HResult is InvalidName or InvalidParameter or NotSupported)
            {
                return null;
            }
        }

        public override void Write(string path, byte[] mark, bool isFolder)
        {
            // Folders and links are skipped: a link's stream would follow the link, and the mark
            // is written only for regular files.
            if (isFolder || new FileInfo(path).LinkTarget is not null)
                return;
            // Appending the stream suffix writes the bytes into the file's Zone.Identifier
            // alternate stream, leaving its main content unchanged.
            File.WriteAllBytes(path + Stream, mark);
        }
    }

    private sealed class Nothing : DownloadMark
    {
        public override byte[] Read(string path) => null;

        public override void Write(string path, byte[] mark, bool isFolder) { }
    }
}
