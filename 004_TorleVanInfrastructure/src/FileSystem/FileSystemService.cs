using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure.Platform;

namespace TorleVan.Infrastructure.FileSystem;

/// <summary>
/// Folders and items read straight from the disk with .NET, the same on every system. Hidden means a
/// dot name or the hidden attribute; a folder that can't be read throws UnauthorizedAccessException,
/// which the listing shows as its permission-denied state.
/// </summary>
/// <param name="isPackage">Decides which folders are packages. Defaults to none.</param>
public sealed class FileSystemService(Func<string, bool>? isPackage = null) : IFileSystemService
{
    /// <summary>How long changes in a watched folder are gathered before the callback runs.</summary>
    private static readonly TimeSpan WatchDelay = TimeSpan.FromMilliseconds(200);
    /// <summary>How long a search gathers matches before it hands them on as a batch.</summary>
    private static readonly TimeSpan BatchTime = TimeSpan.FromMilliseconds(150);
    /// <summary>Larger files are not read for a content search.</summary>
    private const long MaxContentBytes = 20L * 1024 * 1024;

    // Hidden and system items are listed too, so this service decides what counts as hidden.
    private static readonly EnumerationOptions Everything = new() { AttributesToSkip = 0, IgnoreInaccessible = false };

    public Task<IReadOnlyList<FileSystemEntry>> GetDirectoriesAsync(string path, bool includeHidden = false, CancellationToken cancellationToken = default)
        => Task.Run(() => List(path, includeHidden, foldersOnly: true, cancellationToken), cancellationToken);

    public Task<IReadOnlyList<FileSystemEntry>> GetEntriesAsync(string path, bool includeHidden = false, CancellationToken cancellationToken = default)
        => Task.Run(() => List(path, includeHidden, foldersOnly: false, cancellationToken), cancellationToken);

    private IReadOnlyList<FileSystemEntry> List(string path, bool includeHidden, bool foldersOnly, CancellationToken cancellationToken)
    {
        var entries = new List<FileSystemEntry>();
        // Enumerated at once, so a missing or unreadable folder throws here, to the caller.
        foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", Everything))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = ToEntry(info);
            if ((includeHidden || !entry.IsHidden) && (!foldersOnly || entry.IsFolder))
                entries.Add(entry);
        }
        return entries;
    }

    private FileSystemEntry ToEntry(FileSystemInfo info)
    {
        bool isDirectory = info is DirectoryInfo;
        long size = 0;
        if (!isDirectory)
        {
            // A link whose target is gone has no length of its own to read.
            try { size = ((FileInfo)info).Length; }
            catch (IOException) { }
        }
        return new FileSystemEntry(info.Name, info.FullName, isDirectory, size, info.LastWriteTime,
            IsHidden(info), isDirectory && IsPackage(info))
        {
            LinkTarget = info.LinkTarget,
        };
    }

    private static bool IsHidden(FileSystemInfo info)
        => info.Name.StartsWith('.') || (info.Attributes & FileAttributes.Hidden) != 0;

    private bool IsPackage(FileSystemInfo directory)
        => isPackage is not null && directory.Name.LastIndexOf('.') > 0 && isPackage(directory.FullName);

    public async IAsyncEnumerable<IReadOnlyList<FileSystemEntry>> SearchSubfoldersAsync(
        string path, NameSearch search, bool includeHidden = false, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var batches = Channel.CreateUnbounded<IReadOnlyList<FileSystemEntry>>();
        // The walk runs on a worker and hands over what it found every BatchTime; its end, or its
        // failure, completes the channel.
        var walk = Task.Run(async () =>
        {
            try
            {
                if (OperatingSystem.IsMacOS() && !search.IsEmpty)
                    await SpotlightSearchAsync(path, search, includeHidden, batches.Writer, cancellationToken);
                else
                    Walk(path, search, includeHidden, batches.Writer, cancellationToken);
                batches.Writer.TryComplete();
            }
            catch (Exception exception)
            {
                batches.Writer.TryComplete(exception);
            }
        }, CancellationToken.None);
        await foreach (var batch in batches.Reader.ReadAllAsync(cancellationToken))
            yield return batch;
        await walk;
    }

    private void Walk(string path, NameSearch search, bool includeHidden,
        ChannelWriter<IReadOnlyList<FileSystemEntry>> batches, CancellationToken cancellationToken)
    {
        var batch = new Batcher(batches);
        foreach (var info in Below(path, includeHidden))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (search.Matches(info.Name) || (info is FileInfo file && ContentsMatch(file, search)))
                batch.Add(ToEntry(info));
            batch.SendIfDue();
        }
        batch.Send();
    }

    /// <summary>
    /// Everything below a folder, at any depth, that can be read. A link is listed but never
    /// followed, so a link back up can't make the walk endless; a hidden folder's contents stay
    /// out with it.
    /// </summary>
    internal static IEnumerable<FileSystemInfo> Below(string folder, bool includeHidden = true)
    {
        var options = new EnumerationOptions
        {
            AttributesToSkip = includeHidden ? 0 : FileAttributes.Hidden,
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
        };
        // Dot names are hidden on every system, not only where they carry the attribute.
        return new System.IO.Enumeration.FileSystemEnumerable<FileSystemInfo>(folder, (ref System.IO.Enumeration.FileSystemEntry e) => e.ToFileSystemInfo(), options)
        {
            ShouldRecursePredicate = (ref System.IO.Enumeration.FileSystemEntry e)
                => (e.Attributes & FileAttributes.ReparsePoint) == 0 && (includeHidden || !e.FileName.StartsWith('.')),
            ShouldIncludePredicate = (ref System.IO.Enumeration.FileSystemEntry e) => includeHidden || !e.FileName.StartsWith('.'),
        };
    }

    /// <summary>
    /// On a Mac, Spotlight finds the names, and with a content search the texts, from its index.
    /// </summary>
    private async Task SpotlightSearchAsync(string path, NameSearch search, bool includeHidden,
        ChannelWriter<IReadOnlyList<FileSystemEntry>> batches, CancellationToken cancellationToken)
    {
        var batch = new Batcher(batches);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var found in new[] { MacSpotlight.FindByName(path, search, cancellationToken), MacSpotlight.FindByContent(path, search, cancellationToken) })
        {
            await foreach (var match in found)
            {
                // Only what lies below the folder, once, and nothing under a dot name unless
                // hidden items are shown.
                var relative = Path.GetRelativePath(path, match);
                if (relative.StartsWith("..", StringComparison.Ordinal) || !seen.Add(match)
                    || (!includeHidden && relative.Split(Path.DirectorySeparatorChar).Any(part => part.StartsWith('.'))))
                    continue;
                FileSystemInfo info = Directory.Exists(match) ? new DirectoryInfo(match) : new FileInfo(match);
                if (info.Exists && (includeHidden || !IsHidden(info)))
                    batch.Add(ToEntry(info));
                batch.SendIfDue();
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        batch.Send();
    }

    /// <summary>Whether the file's text has every word a content search asks for; binary files never do.</summary>
    private static bool ContentsMatch(FileInfo file, NameSearch search)
    {
        if (!search.SearchesContents || file.Length == 0 || file.Length > MaxContentBytes)
            return false;
        try
        {
            using var reader = new StreamReader(file.FullName, detectEncodingFromByteOrderMarks: true);
            var text = reader.ReadToEnd();
            // A NUL character in text read without a UTF-16 mark means the file is binary.
            return (reader.CurrentEncoding.CodePage is 1200 or 1201 || !text.Contains('\0')) && search.MatchesContents(text);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Gathers matches and hands them on once BatchTime has passed since the last batch.</summary>
    private sealed class Batcher(ChannelWriter<IReadOnlyList<FileSystemEntry>> writer)
    {
        private List<FileSystemEntry> _found = [];
        private long _sent = Stopwatch.GetTimestamp();

        public void Add(FileSystemEntry entry) => _found.Add(entry);

        public void SendIfDue()
        {
            if (Stopwatch.GetElapsedTime(_sent) >= BatchTime)
                Send();
        }

        public void Send()
        {
            _sent = Stopwatch.GetTimestamp();
            if (_found.Count == 0)
                return;
            writer.TryWrite(_found);
            _found = [];
        }
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public FileSystemItemDetails GetDetails(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (!info.Exists && info.LinkTarget is null)
            throw new FileNotFoundException($"Could not find '{path}'.", path);
        bool isDirectory = info is DirectoryInfo;
        // A root has no name of its own, so it is named by its path.
        string name = info.Name.Length > 0 ? info.Name : info.FullName;
        return new FileSystemItemDetails(name, info.FullName, isDirectory,
            isDirectory || !info.Exists ? 0 : ((FileInfo)info).Length,
            info.CreationTime, info.LastWriteTime, info.LastAccessTime,
            (info.Attributes & FileAttributes.ReadOnly) != 0, IsHidden(info),
            isDirectory && IsPackage(info));
    }

    public Task<FolderContents> MeasureAsync(IReadOnlyList<string> paths, IProgress<FolderContents>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            long size = 0;
            int files = 0, folders = 0;
            long reported = Stopwatch.GetTimestamp();
            foreach (var path in paths)
            {
                // A folder counts its contents; in a selection of several, the folder itself
                // counts too. Links are counted, never followed.
                if (Directory.Exists(path) && new DirectoryInfo(path).LinkTarget is null)
                {
                    if (paths.Count > 1)
                        folders++;
                    foreach (var info in Below(path))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (info is FileInfo || info.LinkTarget is not null)
                        {
                            files++;
                            size += info is FileInfo { LinkTarget: null } file ? file.Length : 0;
                        }
                        else
                        {
                            folders++;
                        }
                        if (progress is not null && Stopwatch.GetElapsedTime(reported) >= BatchTime)
                        {
                            reported = Stopwatch.GetTimestamp();
                            progress.Report(new FolderContents(size, files, folders));
                        }
                    }
                }
                else if (File.Exists(path))
                {
                    files++;
                    size += new FileInfo(path).Length;
                }
            }
            return new FolderContents(size, files, folders);
        }, cancellationToken);

    public IDisposable WatchFolder(string path, Action changed) => new FolderWatch(path, changed);

    /// <summary>
    /// Changes arriving within WatchDelay of the first one come to a single callback, so a copy of
    /// many files refreshes the folder a few times, not once per file.
    /// </summary>
    private sealed class FolderWatch : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private readonly Timer _timer;
        private int _pending;

        public FolderWatch(string path, Action changed)
        {
            _timer = new Timer(_ =>
            {
                Interlocked.Exchange(ref _pending, 0);
                changed();
            });
            _watcher = new FileSystemWatcher(path)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                    | NotifyFilters.LastWrite | NotifyFilters.Attributes,
            };
            _watcher.Created += (_, _) => Changed();
            _watcher.Deleted += (_, _) => Changed();
            _watcher.Changed += (_, _) => Changed();
            _watcher.Renamed += (_, _) => Changed();
            // A lost event (an overflowing buffer) may hide any change, so it counts as one.
            _watcher.Error += (_, _) => Changed();
            _watcher.EnableRaisingEvents = true;
        }

        private void Changed()
        {
            if (Interlocked.Exchange(ref _pending, 1) == 0)
                _timer.Change(WatchDelay, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            _watcher.Dispose();
            _timer.Dispose();
        }
    }
}
