using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure.Ai.Context;
using TorleVan.Infrastructure.Platform;

namespace TorleVan.Infrastructure.FileSystem;

/// <summary>
/// File work with .NET, the same on every system. Nothing is ever written over an existing name unless
/// a Replace says so; a copy takes its colour tags and its download mark with it.
/// </summary>
/// <param name="tags">Copies the colour tags onto each copy, when the system has them.</param>
public sealed class FileOperationService(ITagService? tags = null) : IFileOperationService
{
    private const int BufferSize = 1 << 20;
    private static readonly TimeSpan ReportEvery = TimeSpan.FromMilliseconds(100);
    private static readonly EnumerationOptions Everything = new() { AttributesToSkip = 0, IgnoreInaccessible = false };
    private readonly DownloadMark _mark = DownloadMark.ForThisSystem();

    public async Task<IReadOnlyList<string>> CopyAsync(IReadOnlyList<string> sources, string destinationFolder,
        IProgress<FileOperationProgress>? progress = null, CancellationToken cancellationToken = default)
        => ResultPaths(sources, destinationFolder,
            await TransferAsync(sources, destinationFolder, false, NameConflictChoices.None, progress, cancellationToken));

    public async Task<IReadOnlyList<string>> MoveAsync(IReadOnlyList<string> sources, string destinationFolder,
        IProgress<FileOperationProgress>? progress = null, CancellationToken cancellationToken = default)
        => ResultPaths(sources, destinationFolder,
            await TransferAsync(sources, destinationFolder, true, NameConflictChoices.None, progress, cancellationToken));

    /// <summary>Each source's new path: where it was written, or, for a merged folder, its own name in the folder.</summary>
    private static IReadOnlyList<string> ResultPaths(IReadOnlyList<string> sources, string destinationFolder,
        IReadOnlyList<(string SourcePath, string ResultPath)> done)
        => [.. sources.Select(Trim).Select(source =>
            done.FirstOrDefault(pair => pair.SourcePath == source).ResultPath
            ?? Path.Combine(destinationFolder, Path.GetFileName(source)))];

    public IReadOnlyList<NameConflict> FindNameConflicts(IReadOnlyList<string> sources, string destinationFolder, bool move)
        => [.. sources.Select(Trim)
            .Select(source => (source, target: Path.Combine(destinationFolder, Path.GetFileName(source))))
            // An item going to the place it already is stays, or is copied under a new name,
            // without asking.
            .Where(pair => !SamePath(pair.source, pair.target) && Occupied(pair.target))
            .Select(pair => Conflict(pair.source, pair.target))];

    public IReadOnlyList<NameConflict> FindNameConflictsInside(NameConflict conflict)
        => [.. Directory.EnumerateFileSystemEntries(conflict.Source, "*", Everything)
            .Select(child => (child, target: Path.Combine(conflict.Target, Path.GetFileName(child))))
            .Where(pair => Occupied(pair.target))
            .Select(pair => Conflict(pair.child, pair.target))];

    private static NameConflict Conflict(string source, string target)
        => new(source, target, IsFolder(source), IsFolder(target))
        {
            TargetHoldsSource = IsFolder(target) && RealPaths.IsSameOrInside(Path.GetFullPath(source), Path.GetFullPath(target)),
        };

    public Task<IReadOnlyList<(string SourcePath, string ResultPath)>> TransferAsync(
        IReadOnlyList<string> sources, string destinationFolder, bool move, NameConflictChoices choices,
        IProgress<FileOperationProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => new Transfer(this, move, choices, progress, cancellationToken).Run(sources, destinationFolder),
            CancellationToken.None);

    public Task<string> RenameAsync(string path, string newName) => Task.Run(() =>
    {
        if (newName is "" or "." or ".." || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException($"“{newName}” can't be used as a name.", nameof(newName));
        path = Trim(path);
        string target = Path.Combine(Path.GetDirectoryName(path)!, newName);
        MoveItem(path, target);
        return target;
    });

    public Task<string> CreateFolderAsync(string parentFolder) => Task.Run(() =>
    {
        string path = FreeName(parentFolder, OperatingSystem.IsWindows() ? "New folder" : "untitled folder", isFolder: true);
        Directory.CreateDirectory(path);
        return path;
    });

    public Task<string> CreateFileAsync(string parentFolder, NewFileType type) => Task.Run(() =>
    {
        string path = FreeName(parentFolder, (OperatingSystem.IsWindows() ? "New " + type.Name : "untitled") + type.Extension, isFolder: false);
        using var file = new FileStream(path, FileMode.CreateNew);
        file.Write(Encoding.UTF8.GetBytes(type.Content));
        return path;
    });

    public Task MoveItemAsync(string sourcePath, string destinationPath, string? makeFoldersBelow = null) => Task.Run(() =>
    {
        // Putting an item back into a folder that has gone since makes the folder again, but only
        // at or below the one given.
        string folder = Path.GetDirectoryName(Trim(destinationPath))!;
        if (makeFoldersBelow is not null && !Directory.Exists(folder)
            && RealPaths.IsSameOrInside(Path.GetFullPath(folder), Path.GetFullPath(makeFoldersBelow)))
            Directory.CreateDirectory(folder);
        MoveItem(Trim(sourcePath), Trim(destinationPath));
    });

    /// <summary>Moves one item to a path that must be free, by a rename where the volume allows it.</summary>
    private void MoveItem(string source, string target)
    {
        if (string.Equals(source, target, StringComparison.Ordinal))
            return;
        // Where names ignore case, a change of case only finds the item itself at the new name.
        if (!OperatingSystem.IsLinux() && string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            if (IsFolder(source)) Directory.Move(source, target);
            else File.Move(source, target);
            return;
        }
        if (Occupied(target))
            throw new IOException($"The name “{Path.GetFileName(target)}” is already taken. Please choose a different name.");
        new Transfer(this, true, NameConflictChoices.None, null, CancellationToken.None).Put(source, target);
    }

    public Task<string> CompressAsync(IReadOnlyList<string> sources, string destinationFolder,
        IProgress<FileOperationProgress>? progress = null, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        // One item gives its own name to the archive, several give "Archive"; Windows names it
        // after the first item either way.
        string first = Trim(sources[0]);
        string name = OperatingSystem.IsWindows() ? Path.GetFileNameWithoutExtension(first)
            : sources.Count == 1 ? Path.GetFileName(first) : "Archive";
        string zip = FreeName(destinationFolder, name + ".zip", isFolder: false);
        try
        {
            using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
            for (int i = 0; i < sources.Count; i++)
            {
                string source = Trim(sources[i]);
                progress?.Report(new FileOperationProgress(Path.GetFileName(source), i, sources.Count));
                AddToZip(archive, source, Path.GetFileName(source), cancellationToken);
            }
        }
        catch
        {
            TryDelete(zip);
            throw;
        }
        return zip;
    }, cancellationToken);

    private static void AddToZip(ZipArchive archive, string path, string entryName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A link to a folder is not followed, so a link back up can't make the archive endless.
        if (Directory.Exists(path))
        {
            if (new DirectoryInfo(path).LinkTarget is not null)
                return;
            archive.CreateEntry(entryName + "/");
            foreach (string child in Directory.EnumerateFileSystemEntries(path, "*", Everything))
                AddToZip(archive, child, entryName + "/" + Path.GetFileName(child), cancellationToken);
        }
        else
        {
            archive.CreateEntryFromFile(path, entryName, CompressionLevel.Optimal);
        }
    }

    public Task<string> ExtractAsync(string zipPath, IProgress<FileOperationProgress>? progress = null,
        CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        string folder = FreeName(Path.GetDirectoryName(zipPath)!, Path.GetFileNameWithoutExtension(zipPath), isFolder: true);
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            Directory.CreateDirectory(folder);
            string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            for (int i = 0; i < archive.Entries.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = archive.Entries[i];
                progress?.Report(new FileOperationProgress(entry.Name, i, archive.Entries.Count));
                // No entry may land outside the folder, whatever its name says.
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!target.StartsWith(root, StringComparison.Ordinal))
                    throw new IOException($"“{Path.GetFileName(zipPath)}” can't be extracted: “{entry.FullName}” lies outside it.");
                if (entry.FullName.EndsWith('/'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target);
            }
        }
        catch (Exception exception)
        {
            // Half an extraction is no use to anyone.
            TryDelete(folder);
            if (exception is InvalidDataException)
                throw new IOException($"“{Path.GetFileName(zipPath)}” can't be extracted: {exception.Message}", exception);
            throw;
        }
        return folder;
    }, cancellationToken);

    public Task DeletePermanentlyAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        foreach (string path in paths.Select(Trim))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Occupied(path))
                Delete(path);
        }
    }, cancellationToken);

    public bool AreOnSameVolume(string path, string otherPath)
    {
        // Mount ids on Linux and devices on the Mac; elsewhere, or for a path not yet there, the root.
        if (FolderIdentity.MountOf(path) is { } mount && FolderIdentity.MountOf(otherPath) is { } otherMount)
            return mount == otherMount;
        return string.Equals(Path.GetPathRoot(Path.GetFullPath(path)), Path.GetPathRoot(Path.GetFullPath(otherPath)),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves an item in one step on its own volume; false when it is on another and has to be copied.
    /// </summary>
    private bool TryRename(string source, string target)
    {
        if (NoReplaceRename.TryMove(source, target))
            return true;
        if (!AreOnSameVolume(source, Path.GetDirectoryName(target)!))
            return false;
        if (IsFolder(source)) Directory.Move(source, target);
        else File.Move(source, target, overwrite: false);
        return true;
    }

    /// <summary>Gives the copy the source's download mark and colour tags; a volume that keeps neither leaves them off.</summary>
    private void CopyMarks(string source, string target, bool isFolder)
    {
        try
        {
            if (_mark.Read(source) is { Length: > 0 } mark)
                _mark.Write(target, mark, isFolder);
            tags?.CopyTags(source, target);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The name itself when it is free, else the first of "name 2", "name 3"… ("name (2)" on
    /// Windows) that is.
    /// </summary>
    private static string FreeName(string folder, string name, bool isFolder)
    {
        string extension = !isFolder && name.LastIndexOf('.') > 0 ? Path.GetExtension(name) : "";
        string stem = name[..^extension.Length];
        string path = Path.Combine(folder, name);
        for (int number = 2; Occupied(path); number++)
            path = Path.Combine(folder, stem + (OperatingSystem.IsWindows() ? $" ({number})" : $" {number}") + extension);
        return path;
    }

    /// <summary>"name copy.txt", or "name - Copy.txt" on Windows, made free.</summary>
    private static string CopyName(string folder, string name, bool isFolder)
    {
        string extension = !isFolder && name.LastIndexOf('.') > 0 ? Path.GetExtension(name) : "";
        return FreeName(folder, name[..^extension.Length] + (OperatingSystem.IsWindows() ? " - Copy" : " copy") + extension, isFolder);
    }

    /// <summary>Whether anything, a dangling link included, has this path.</summary>
    private static bool Occupied(string path)
        => File.Exists(path) || Directory.Exists(path) || new FileInfo(path).LinkTarget is not null;

    /// <summary>A real folder: a link to one is an item of its own.</summary>
    private static bool IsFolder(string path) => Directory.Exists(path) && new DirectoryInfo(path).LinkTarget is null;

    private static bool SamePath(string path, string other)
        => string.Equals(Path.GetFullPath(path), Path.GetFullPath(other),
            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    private static string Trim(string path) => Path.TrimEndingDirectorySeparator(path);

    /// <summary>Deletes for good; a link goes, never what it points at.</summary>
    private static void Delete(string path)
    {
        if (IsFolder(path)) Directory.Delete(path, recursive: true);
        else if (Directory.Exists(path)) Directory.Delete(path);
        else File.Delete(path);
    }

    private static bool TryDelete(string path)
    {
        try
        {
            if (Occupied(path))
                Delete(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// One copy or move: each item done, as the path it was at and the path it was written to (a merged
    /// folder's items one by one), for the caller to undo.
    /// </summary>
    private sealed class Transfer(FileOperationService service, bool move, NameConflictChoices choices,
        IProgress<FileOperationProgress>? progress, CancellationToken cancellationToken)
    {
        private readonly List<(string Source, string Target)> _completed = [];
        private readonly List<string> _partlyMoved = [];
        private string? _leftBehind;
        private byte[]? _buffer;
        private string _current = "";
        private int _done, _total;
        private long _bytesDone, _bytesTotal, _reported;

        public IReadOnlyList<(string SourcePath, string ResultPath)> Run(IReadOnlyList<string> sources, string destination)
        {
            try
            {
                foreach (string source in sources.Select(Trim))
                {
                    if (IsFolder(source) && RealPaths.IsSameOrInside(Path.GetFullPath(destination), Path.GetFullPath(source)))
                        throw new IOException($"“{Path.GetFileName(source)}” can't be {(move ? "moved" : "copied")} into itself.");
                }
                _total = sources.Count;
                // Bytes are counted only for what will be copied: a move on one volume is a rename.
                _bytesTotal = sources.Select(Trim)
                    .Where(source => !move || !service.AreOnSameVolume(source, destination)).Sum(Measure);
                foreach (string source in sources.Select(Trim))
                {
                    _current = Path.GetFileName(source);
                    Report(force: true);
                    Item(source, destination);
                    _done++;
                }
                Report(force: true);
                return _completed;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                throw new FileOperationCanceledException(_completed, cancellationToken) { LeftBehind = _leftBehind };
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new FileOperationFailedException(exception.Message, _completed, exception) { PartlyMoved = _partlyMoved };
            }
        }

        private void Item(string source, string folder)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string name = Path.GetFileName(source);
            string target = Path.Combine(folder, name);
            if (SamePath(source, target))
            {
                // A move to where it already is is done; a copy there is the item's duplicate.
                if (move)
                {
                    _completed.Add((source, target));
                    return;
                }
                target = CopyName(folder, name, IsFolder(source));
            }
            else if (Occupied(target))
            {
                switch (choices[target])
                {
                    case NameConflictChoice.Skip:
                        return;
                    case NameConflictChoice.Merge when IsFolder(source) && IsFolder(target):
                        Merge(source, target);
                        return;
                    // Replacing a folder that holds the item would take the item with it, so
                    // both are kept instead.
                    case NameConflictChoice.Replace when !(IsFolder(target) && RealPaths.IsSameOrInside(Path.GetFullPath(source), Path.GetFullPath(target))):
                        Delete(target);
                        break;
                    default:
                        target = FreeName(folder, name, IsFolder(source));
                        break;
                }
            }
            Put(source, target);
            _completed.Add((source, target));
        }

        /// <summary>Takes the folder's items into the folder of the same name, each by its own answer.</summary>
        private void Merge(string source, string target)
        {
            try
            {
                foreach (string child in Directory.EnumerateFileSystemEntries(source, "*", Everything).ToList())
                    Item(child, target);
            }
            catch when (move)
            {
                if (_completed.Any(done => RealPaths.IsSameOrInside(done.Source, source)))
                    _partlyMoved.Add(source);
                throw;
            }
            // A moved folder goes once everything in it has; one that kept a skipped item stays.
            if (move && !Directory.EnumerateFileSystemEntries(source, "*", Everything).Any())
                Directory.Delete(source);
        }

        /// <summary>Copies or moves an item to a free path; a copy stopped part-way is removed.</summary>
        public void Put(string source, string target)
        {
            if (move && service.TryRename(source, target))
                return;
            try
            {
                Copy(source, target);
            }
            catch
            {
                if (!TryDelete(target))
                    _leftBehind = target;
                throw;
            }
            if (!move)
                return;
            try
            {
                Delete(source);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The copy is whole, but some of the source is still there.
                _completed.Add((source, target));
                _partlyMoved.Add(source);
                throw;
            }
        }

        private void Copy(string source, string target)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool isDirectory = Directory.Exists(source);
            FileSystemInfo info = isDirectory ? new DirectoryInfo(source) : new FileInfo(source);
            if (info.LinkTarget is { } link)
            {
                if (isDirectory) Directory.CreateSymbolicLink(target, link);
                else File.CreateSymbolicLink(target, link);
                return;
            }
            if (isDirectory)
            {
                Directory.CreateDirectory(target);
                foreach (string child in Directory.EnumerateFileSystemEntries(source, "*", Everything))
                    Copy(child, Path.Combine(target, Path.GetFileName(child)));
            }
            else
            {
                CopyFile(source, target);
            }
            service.CopyMarks(source, target, isDirectory);
            // The mode comes last: a read-only copy would refuse the marks.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(target, info.UnixFileMode);
        }

        private void CopyFile(string source, string target)
        {
            _buffer ??= new byte[BufferSize];
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan))
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1))
            {
                int read;
                while ((read = input.Read(_buffer)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    output.Write(_buffer, 0, read);
                    _bytesDone += read;
                    Report();
                }
            }
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
            if (OperatingSystem.IsWindows()) File.SetAttributes(target, File.GetAttributes(source));
        }

        private static long Measure(string path)
        {
            if (!IsFolder(path))
                return File.Exists(path) ? new FileInfo(path).Length : 0;
            return FileSystemService.Below(path).OfType<FileInfo>().Where(file => file.LinkTarget is null).Sum(file => file.Length);
        }

        private void Report(bool force = false)
        {
            if (progress is null || (!force && Stopwatch.GetElapsedTime(_reported) < ReportEvery))
                return;
            _reported = Stopwatch.GetTimestamp();
            progress.Report(new FileOperationProgress(_current, _done, _total, _bytesDone, _bytesTotal));
        }
    }
}
