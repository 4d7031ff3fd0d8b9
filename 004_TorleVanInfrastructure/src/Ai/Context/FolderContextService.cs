using System.Globalization;
using System.IO.Abstractions;
using System.Security.Cryptography;
using System.Text;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure.Platform;
using Microsoft.Win32.SafeHandles;

namespace TorleVan.Infrastructure.Ai.Context;

/// <summary>
/// Builds folder context, the folder listing passed to a model. It produces the listing
/// as text and reads the contents of the selected files.
///
/// <para>A file's text is read through a handle opened inside the real root. Binary
/// content, secret content and files that cannot be read never leave. The reason a file
/// was left out is reported with the read.</para>
///
/// <para>The contract is defined in TorleVan.Core.Abstractions.IFolderContextService.</para>
///</summary>
public sealed partial class FolderContextService : IFolderContextService
{
    // Optional services. Without a TagService no tag is listed; without FileTypeService
    // no kind is listed.
    private readonly IFileSystem fileSystem;
    private readonly IFileTypeService fileTypes;
    private readonly ITagService tags;

    // Decides whether a folder is a package. Without it no folder is a package.
    private readonly Func<string, bool> isPackage;
    private readonly Func<string> newBoundary;

    // The mount a path lies on. null (default) = no mount lookup.
    private readonly Func<string, string> mountOf;

    // Bytes beyond the budget that the secret filter still sees.
    private const int SecretCheckMargin = 512;
    private const int MinDocumentRoom = 1024;

    /// <summary>
    /// Constructor. The dependencies other than the file system are optional; fileTypes and
    /// tags are the ones that enrich the entries in the listing.
    /// </summary>
    /// <param name="fileSystem">File system used to obtain paths.</param>
    /// <param name="fileTypes">When null, the entries are listed with no type.</param>
    /// <param name="tags">When null, no tag is listed.</param>
    /// <param name="isPackage">Decides packages. Defaults to no package.</param>
    /// <param name="newBoundary">Creates block boundaries. Defaults to random bytes.</param>
    /// <param name="mountOf">Returns the mount a path lies on.</param>
    public FolderContextService(IFileSystem fileSystem,
            IFileTypeService? fileTypes = null, 
            ITagService? tags = null, 
            Func<string, bool>? isPackage = null,
            Func<string>? newBoundary = null,
            Func<string, string>? mountOf = null)
    {
        this.fileSystem = fileSystem;
        this.fileTypes = fileTypes;
        this.tags = tags;
        this.isPackage = isPackage;
        this.newBoundary = newBoundary;
        this.mountOf = mountOf;
    }

    /// <summary>
    /// Listing is generated off the UI thread.
    /// </summary>
    /// <param name="folder">Folder path.</param>
    /// <param name="options">Options of the build.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The folder context.</returns>
    /// <remarks>The contract is defined in the application interface.</remarks>
    public Task<FolderContext> BuildAsync(string folder, FolderContextOptions options,
            CancellationToken cancellationToken = default)
        => Task.Run(() => Build(folder, options, cancellationToken), cancellationToken);


    /// <summary>
    /// Returns the identifier used to compare folders.
    /// </summary>
    /// <param name="folder">Path to the folder.</param>
    /// <returns>
    /// The folder identity, or null when there is none.
    /// </returns>
    public string? GetFolderId(string folder)
        => FolderIdentity.Of(folder);

    // Entries of a directory, hidden and system ones included, without the dot-entries.
    // Sorted ignoring case first, then ordinal within names that only differ by case,
    // so the order does not depend on the platform.
    private static List<IFileSystemInfo> List(IDirectoryInfo directory) 
        => [.. directory.EnumerateFileSystemInfos("*", new EnumerationOptions {
                AttributesToSkip = System.IO.FileAttributes.None,
                IgnoreInaccessible = false,
                RecurseSubdirectories = false,
                ReturnSpecialDirectories = false
            }).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Name, StringComparer.Ordinal)
        ];

    // Whether the directory has any entry (visible unless includeHidden). A directory
    // that cannot be read counts as having contents.
    private static bool HasContents(IDirectoryInfo directory, bool includeHidden)
    {
        try
        {
            // Enumeration is lazy, so an access error can surface during the loop; that is why the
            // try covers the whole foreach.
            foreach (var info in directory.EnumerateFileSystemInfos("*", new EnumerationOptions {
                            AttributesToSkip = System.IO.FileAttributes.None,
                            IgnoreInaccessible = false
                }))
            {
                // Hidden entries count only with includeHidden; a folder holding only hidden
                // entries is otherwise empty.
                if (includeHidden || !IsHidden(info))
                    return true;
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return true;
        }
        return false;
    }

    // Hidden: a dot name or the hidden attribute.
    private static bool IsHidden(IFileSystemInfo info)
        => info.Name.StartsWith('.')
                || (info.Attributes & System.IO.FileAttributes.Hidden) != 0;

    /// <summary>
    /// True when the path is inside a directory that is considered private.
    /// </summary>
    /// <param name="path">Item path.</param>
    /// <returns>
    /// True when any segment of the path is a private folder; false otherwise.
    /// </returns>
    private static bool InPrivateFolder(string? path)
        => path is not null && path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Any(SecretRules.IsPrivateFolder);

    // Whether the path lies on the root's mount; known is false when the mount of the
    // path could not be determined.
    private static bool OnMount(string path, string rootMount,
            Func<string, string> mountOfItem, out bool known)
    {
        string? mount = mountOfItem(path);
        known = mount is not null;
        // Two null mounts compare equal; known tells that case apart.
        return string.Equals(mount, rootMount, StringComparison.Ordinal);
    }

    // Last scope check before a child is listed: a link or reparse point is not inside,
    // and with a real root the folder's real path must lie within it.
    private bool IsStillInside(IDirectoryInfo directory, string? realRoot)
    {
        // A new info object reads the link target and attributes now, not the state captured when
        // the entry was listed.
        var current = fileSystem.DirectoryInfo.New(directory.FullName);
        if (current.LinkTarget is not null
                || (current.Attributes & System.IO.FileAttributes.ReparsePoint) != 0)
            return false;
        if (realRoot is not null)
        {
            string? real = RealPaths.OfFolder(current.FullName, false);
            if (real is null || !RealPaths.IsSameOrInside(real, realRoot))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Presentation name of the folder (inside the header).
    /// </summary>
    /// <param name="folder">Path to the folder.</param>
    /// <returns>
    /// "~" for the user's home folder; else the last segment of the path, or the full
    /// path for a root.
    /// </returns>
    private static string FolderName(string folder)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The comparison is case-sensitive only on Linux. An empty home path never matches.
        if (home.Length > 0 &&
                string.Equals(full, Path.TrimEndingDirectorySeparator(home),
                        OperatingSystem.IsLinux() 
                                ? StringComparison.Ordinal 
                                : StringComparison.OrdinalIgnoreCase))
            return "~";
        // "C:\" keeps its separator; the logical folder is named by that segment.
        string name = Path.GetFileName(full);
        return name.Length > 0 ? name : full;
    }

    /// <summary>
    /// Whether this folder is a package.
    /// </summary>
    /// <param name="directory">Folder to check.</param>
    /// <returns>True when the name has an extension and the package check accepts it.</returns>
    private bool IsPackage(IFileSystemInfo directory)
        => isPackage is not null
                && directory.Name.LastIndexOf('.') > 0
                && isPackage(directory.FullName);

    /// <summary>
    /// Get the lower case extension or an empty string for no extension or hidden files
    /// that begin with dot.
    /// </summary>
    /// <param name="name">name of the item</param>
    /// <returns>The lower case extension, or an empty string.</returns>
    private static string ExtensionOf(string name)
    {
        // The dot must come after the first character, so ".bashrc" has no extension, while
        // "Notes.TXT" gives ".txt".
        if (name.LastIndexOf('.') > 0)
            return Path.GetExtension(name).ToLowerInvariant();
        return string.Empty;
    }

    private string? KindOf(IFileSystemInfo info, bool isDirectory, bool package)
    {
        // Only packages among folders get a kind.
        if (isDirectory && !package)
            return null;
            
        try
        {
            var entry = new FileSystemEntry(info.Name,
                                                            info.FullName,
                                                            isDirectory,
                                                            isDirectory 
                                                                ? 0 
                                                                : SafeLength(info),
                                                            SafeDate(info),
                                                            false,
                                                            package);
            // Without a FileTypeService there is no kind.
            return fileTypes?.GetTypeName(entry);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Tags of the item. A link is not followed: its tags belong to its target, so a
    // link lists no tags.
    private IReadOnlyList<string> TagsOf(IFileSystemInfo info, bool isLink)
        => tags is null || isLink
                ? new List<string>()
                : [.. tags.GetTags(info.FullName).Select(tag => tag.Name)];

    /// <summary>
    /// Anything that is not a file has length 0; a length that cannot be read is also 0.
    /// </summary>
    private static long SafeLength(IFileSystemInfo info)
    {
        try
        {
            return info is IFileInfo file ? file.Length : 0;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    /// <summary>
    /// A date that cannot be read becomes default, which the listing omits.
    /// </summary>
    private static DateTime SafeDate(IFileSystemInfo info)
    {
        try
        {
            return info.LastWriteTime;
        }
        catch (IOException)
        {
            return default;
        }
    }

    private sealed record Candidate(FolderContextItem Item);

    // Reads the start of a file inside the real root, at most maxBytes. A missing file,
    // a link or a directory, a cloud-only file, binary content and secret content do not
    // leave; the reason is returned instead of the text.
    internal Read ReadText(string relative, 
                                    string realRoot, 
                                    int maxBytes, 
                                    out bool cut, 
                                    CancellationToken cancellationToken = default)
    {
        cut = false;
        try
        {
            // Relative paths use '/' and are converted to the platform separator.
            string full = Path.Combine(realRoot, relative.Replace('/', Path.DirectorySeparatorChar));

            var info = fileSystem.FileInfo.New(full);
            // A missing path, a link and a directory all report Link.
            if (!info.Exists
                    || info.LinkTarget is not null
                    || (info.Attributes & System.IO.FileAttributes.Directory) != 0)
                return new Read(null, FolderContextLeftOut.Link);
            // An empty file gives no text and no reason, so it is not reported as left out. This
            // check runs before the cloud checks.
            if (info.Length == 0)
                return new Read(null, null);
                
            if (TextFiles.IsCloudOnly(info))
                return new Read(null, FolderContextLeftOut.CloudOnly);
            // On macOS the read runs inside the NoDownloads scope, which is disposed when the
            // method returns. When the scope cannot be obtained, the file is reported as
            // cloud-only and is not read.
            using var noDownloads = OperatingSystem.IsMacOS() ? MacDataless.NoDownloads() : null;
            if (OperatingSystem.IsMacOS() && noDownloads is null)
                return new Read(null, FolderContextLeftOut.CloudOnly);

            // Every read below goes through this handle, not the path. A path that resolves
            // outside the real root reports Link; any other failure to open reports Unreadable.
            var handle = RealPaths.OpenInside(full, realRoot, out bool escaped);
            if (handle is null)
                return new Read(null, escaped
                        ? FolderContextLeftOut.Link
                        : FolderContextLeftOut.Unreadable);
            using (handle)
            {
                // The length comes from the opened handle, not from the earlier FileInfo, so it
                // describes the file actually read.
                long length = RandomAccess.GetLength(handle);

                var extension = ExtensionOf(Path.GetFileName(full));
                if (DocumentText.CanExtract(extension))
                    return ReadDocument(handle, length, extension, maxBytes, out cut, cancellationToken);

                // The buffer holds the budget plus SecretCheckMargin bytes, so the secret filter
                // also sees text that starts just past the cut. The addition is done in long so a
                // budget near int.MaxValue cannot overflow. Example: maxBytes 4096 and a
                // 10,000-byte file give a 4,608-byte buffer.
                byte[] buffer = new byte[(int)Math.Min(length, maxBytes + (long)SecretCheckMargin)];
                int filled = 0;
                while (filled < buffer.Length)
                {
                    // The read passes an explicit offset, so the handle's position plays no part.
                    // A short read loops, and 0 ends the loop when the file is shorter than its
                    // reported length.
                    int read = RandomAccess.Read(handle, buffer.AsSpan(filled), filled);
                    if (read <= 0)
                        break;
                    filled += read;
                }
                var span = buffer.AsSpan(0, filled);
                // A null byte without a UTF-16 mark means binary content: it doesn't leave.
                if (span.Contains((byte)0) && !TextFiles.HasUtf16Mark(span))
                    return new Read(null, null);
                // The secret check runs on everything read, margin included, before the cut. A
                // secret lying just beyond the budget still withholds the whole file.
                if (SecretRules.HasSecretContent(TextFiles.Decode(span)))
                    return new Read(null, FolderContextLeftOut.SecretContent);

                // The text is cut when more than the budget was read, or when the file is longer
                // than what was read. Example: maxBytes 4096 and a 4,100-byte file read 4,100
                // bytes, so only 4,096 are kept and cut is true.
                if (filled > maxBytes || length > filled)
                {
                    cut = true;
                    span = span.Slice(0, Math.Min(filled, maxBytes));
                }
                var text = TextFiles.Decode(span);
                
                // A multibyte character split by the cut can decode to a trailing U+FFFD, which is
                // trimmed. Trailing U+FFFD already in the file is trimmed as well.
                return new Read(cut ? text.TrimEnd('�') : text, null);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException)
        {
            // I/O errors, access errors and unsupported paths all report Unreadable rather than
            // throwing.
            return new Read(null, FolderContextLeftOut.Unreadable);
        }
    }

    // A document is read whole into memory and its text extracted; the extracted text
    // goes through the secret filter and is cut to the budget.
    private static Read ReadDocument(SafeFileHandle handle, long length, string extension,
            int maxBytes, out bool cut, CancellationToken cancellationToken)
    {
        cut = false;
        // The size limit is checked before the whole file is allocated in memory.
        if (length > DocumentText.MaxFileBytes)
            return new Read(null, FolderContextLeftOut.TooLarge);
        var buffer = new byte[length];
        int filled = 0;
        while (filled < buffer.Length)
        {
            var read = RandomAccess.Read(handle, buffer.AsSpan(filled), filled);
            if (read <= 0)
                break;
            filled += read;
        }
        // When the file shrank after its length was taken, the buffer keeps only the bytes
        // actually read.
        if (filled < buffer.Length)
            Array.Resize(ref buffer, filled);
        // The extractor gets the same budget plus margin as plain text, so the secret filter sees
        // past the cut here too.
        var extracted = DocumentText.Extract(buffer, extension, maxBytes + SecretCheckMargin, cancellationToken);
        if (extracted.Reason is not null)
            return new Read(null, extracted.Reason.Value);
        if (extracted.Text is not { } text)
            return new Read(null, null);
        if (SecretRules.HasSecretContent(text))
            return new Read(null, FolderContextLeftOut.SecretContent);
        var encoded = Encoding.UTF8.GetBytes(text);
        // The text is whole only when it fits the budget and the extractor reports nothing more.
        if (encoded.Length <= maxBytes && !extracted.More)
            return new Read(text, null);
        cut = true;
        // A byte cut can split a UTF-8 sequence, which GetString decodes to a trailing U+FFFD;
        // that character is trimmed.
        return new Read(Encoding.UTF8.GetString(encoded, 0, Math.Min(encoded.Length, maxBytes)).TrimEnd('�'), null);
    }

    /// <summary>
    /// Byte count of the framing around one file block, including the cut note, so it is the
    /// largest framing a block can take. Example: block 3 with a default 28-character boundary
    /// costs 100 bytes.
    /// </summary>
    private static int BlockFraming(int number, string boundary)
        =>
            Encoding.UTF8.GetByteCount($"<<<f{number} {boundary}\n\n{boundary} f{number}>>> (only the start of the file)\n");

    /// <summary>
    /// The default is "asx-" followed by 24 lowercase hex digits from 12 random bytes: 28
    /// characters, new on every call.
    /// </summary>
    private string NewBoundary()
        => newBoundary is not null
                ? newBoundary()
                : "asx-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));

    private static void WriteList(StringBuilder text, string folderName,
            IReadOnlyList<FolderContextItem> items, int notListed, FolderContextLevel level)
    {
        // Invariant culture keeps the listing identical across locales; N0 adds group separators,
        // as in 1,234.
        var culture = CultureInfo.InvariantCulture;
        text.Append("The folder \"").Append(Clean(folderName)).Append("\": ")
            .Append(items.Count.ToString("N0", culture))
            .Append(items.Count == 1 ? " item" : " items")
            .Append(", paths relative to it, each with its number [fN]")
            .Append(level == FolderContextLevel.NamesOnly ? "; names only, no file contents" : "")
            .Append(".\n");
        foreach (var item in items)
        {
            text.Append("[f").Append(item.Number).Append("] ").Append(Clean(item.RelativePath));
            if (item.IsLink)
                text.Append(" — link, not followed");
            else if (item.IsFolder)
                text.Append("/ — folder");
            else
                text.Append(" — ").Append(item.Size.ToString("N0", culture)).Append(" bytes");
            // A default date means unknown, so it is not written.
            if (item.LastModified != default)
                text.Append(", modified ").Append(item.LastModified.ToString("yyyy-MM-dd HH:mm", culture));
            if (item.Kind is { Length: > 0 } kind)
                text.Append(", ").Append(Clean(kind));
            if (item.Tags.Count > 0)
                text.Append(", tags: ")
                    .Append(String.Join(", ", item.Tags.Select(Clean)));
            text.Append('\n');
        }
        // A cut listing is reported explicitly.
        if (notListed > 0)
            text.Append("Not listed: ").Append(notListed.ToString("N0", culture))
                .Append(" more items (over the limit).\n");
    }

    // A name is folder data: a CR or LF (valid in file names) could forge listing lines for
    // the model. Line and paragraph separators, controls, format characters and unpaired
    // surrogates are replaced with U+FFFD.
    internal static string Clean(string name)
    {
        var builder = new StringBuilder(name.Length);
        
        foreach (var rune in name.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            builder.Append(category
                            is UnicodeCategory.LineSeparator
                            or UnicodeCategory.ParagraphSeparator
                            or UnicodeCategory.Control
                            or UnicodeCategory.Format
                            or UnicodeCategory.Surrogate
                            ? "�"
                            : rune.ToString());
        }
        
        return builder.ToString();
    }

    // Outcome of ReadText: the text, or the reason the file was left out.
    internal readonly record struct Read(string? Text, FolderContextLeftOut? Reason);
}
