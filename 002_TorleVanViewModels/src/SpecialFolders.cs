using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

/// <summary>
/// The standard folders (Desktop, Downloads, drives, recycle bin...)
/// and the user's favorites.
/// </summary>
public sealed class SpecialFolders : IDisposable
{
    /// <summary>
    /// Hooking the watcher after the first snapshot is built means Reload always has a snapshot to
    /// read Places from.
    /// </summary>
    public SpecialFolders(
        IPlatformService platform,
        ITagService? tags = null,
        ISettingsService? settings = null,
        Func<string, bool>? directoryExists = null)
    {
        _platform = platform;
        _tags = tags;
        _settings = settings;
        // Injectable so tests can decide existence without touching the disk.
        _directoryExists = directoryExists ?? Directory.Exists;
        _favorites = ReadFavorites(settings);

        var places = _platform.GetRootLocations();
        // Built without disk checks so construction stays fast; the recheck below fills in missing
        // marks.
        _snapshot = new Snapshot(places, Compose(places, false));
        _watch = platform.WatchRootLocations(Reload);
        // A network share may have dropped since last time.
        RecheckFavorites();
    }

    /// <summary>
    /// Built-in places first, then the user's favorites, then the other
    /// places and the tag folders. One list, because the sidebar renders it
    /// as one.
    /// </summary>
    private IReadOnlyList<RootLocation> Compose(IReadOnlyList<RootLocation> places, bool checkDisk)
    {
        int builtIn = 0;
        // Relies on the platform listing its built-in places and volumes first, in enum order; the
        // first place past Volume ends the run, even if a volume comes after it.
        while (builtIn < places.Count && (int)places[builtIn].Kind <= (int)RootLocationKind.Volume)
            builtIn++;

        // Seeded with the places' own paths, so a favorite that repeats a place or an earlier
        // favorite is dropped, comparing without regard to case.
        var taken = places.Select(place => place.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var favorites = Favorites
            .Where(taken.Add) // First one wins.
            .Select(path => new RootLocation(FavoriteName(path), path, RootLocationKind.Favorite,
                false, IsMissing(path, checkDisk)));

        var composed = new List<RootLocation>();
        composed.AddRange(places.Take(builtIn));
        composed.AddRange(favorites);
        composed.AddRange(places.Skip(builtIn));
        // Concat is lazy over this list; ToList below copies the result, so later changes to
        // composed never reach the sidebar.
        IEnumerable<RootLocation> result = new Collection<RootLocation>(composed);
        if (_tags is not null)
            result = result.Concat(FileTag.Colors
                .Select(color => new RootLocation(_tags.ColorTag(color).Name,
                    TagFolders.PathFor(color), RootLocationKind.Tag, false, false)));
        return result.ToList();
    }

    private bool IsMissing(string path, bool checkDisk)
        => checkDisk ? _missing[path] = !Exists(path) : _missing.GetValueOrDefault(path);

    // Permissions and I/O both: a folder that cannot be reached counts as missing.
    private bool Exists(string path)
    {
        try { return _directoryExists(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return false; }
    }

    /// <summary>
    /// The name for something with no translation to borrow one from:
    /// the last segment of the path, or the whole path when it has none.
    /// </summary>
    private static string FavoriteName(string path)
    {
        var name = Path.GetFileName(path);
        return name is { Length: > 0 } ? name : path;
    }

    /// <summary>
    /// Never null and never half-updated, so the sidebar can walk it
    /// while the watcher is swapping in a new one.
    /// </summary>
    public IReadOnlyList<RootLocation> Roots => _snapshot.Roots;

    public event EventHandler? RootsChanged;

    /// <summary>
    /// Picks up volumes that appeared or disappeared while the app was running.
    /// </summary>
    public void Reload() => Publish(_platform.GetRootLocations(), true);

    /// <summary>
    /// Runs on the thread pool because listing volumes can block.
    /// </summary>
    public Task ReloadAsync() => Task.Run(Reload);

    /// <summary>
    /// Asks which of the favorites no longer exist. Awaitable, so a caller
    /// can tell when the answer is in.
    /// </summary>
    /// <remarks>
    /// Runs in the background: stat'ing a favorite is a disk access, and a
    /// favorite on a network drive is a network one. Requests that arrive
    /// while one is running are served by running it once more, not twice.
    /// </remarks>
    public Task RecheckFavorites()
    {
        // Nothing to check, so no background task is started.
        if (Favorites.Count is 0) return Task.CompletedTask;
        lock (_recheckLock)
        {
            if (_rechecking)
            {
                // The one already running started before the favorites
                // that just arrived, so say again instead of starting a
                // second one to ask about the same disk.
                _recheckAgain = true;
                // The caller gets the running task, which loops once more before it completes.
                return _recheck;
            }
            _rechecking = true;
            // Assigned inside the lock so a concurrent caller sees _rechecking and _recheck
            // together.
            return _recheck = Task.Run(RecheckUntilAskedNoMore);
        }
    }

    private void RecheckUntilAskedNoMore()
    {
        var done = false;
        try
        {
            while (true)
            {
                // A disk error only skips this pass; the loop still decides whether to run again.
                try { Publish(null, true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                // Taken under the same lock the caller reads _recheckAgain
                // under, so nothing is missed.
                lock (_recheckLock)
                    if (!_recheckAgain) { _rechecking = false; done = true; return; }
                    else _recheckAgain = false;
            }
        }
        finally
        {
            // Reached only when Publish threw something other than the caught exceptions; the
            // flags are cleared so the next request can start a new run.
            if (!done)
                lock (_recheckLock) _rechecking = _recheckAgain = false;
        }
    }

    /// <summary>True for a favorite that no longer exists.</summary>
    public bool IsMissingFavorite(string path) => Roots.Any(root =>
        root.Kind is RootLocationKind.Favorite && root.IsMissing &&
        string.Equals(root.FullPath, Path.TrimEndingDirectorySeparator(path), StringComparison.OrdinalIgnoreCase));

    private void Publish(IReadOnlyList<RootLocation>? places, bool checkDisk)
    {
        // Test existence off the lock as a missing volume can take long.
        if (checkDisk)
            foreach (var path in Favorites)
                IsMissing(path, true);
        lock (_favoritesLock)
        {
            // Null means the favorites changed, not the volumes: keep the last listed places.
            places ??= _snapshot.Places;
            var roots = Compose(places, false);
            // Nothing changed, nothing to announce.
            if (roots.SequenceEqual(_snapshot.Roots)) return;
            _snapshot = new Snapshot(places, roots);
        }
        // Outside the lock, so a handler can read Roots freely.
        RootsChanged?.Invoke(this, EventArgs.Empty);
    }

    // Replaced rather than changed.
    public IReadOnlyList<string> Favorites => _favorites;

    private static IReadOnlyList<string> ReadFavorites(ISettingsService? settings)
        => settings?.Load().Favorites?.Where(path => !string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path)).ToList()
           ?? [];

    public bool IsFavorite(string path) => Favorites.Contains(Path.TrimEndingDirectorySeparator(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether a path can be pinned: a rooted path, not a tag folder, shell item or inside the trash, that no built-in or pinned entry already covers.</summary>
    public bool CanPin(string path)
    {
        if (_settings is null || !Path.IsPathRooted(path) || TagFolders.IsTagFolder(path) || path.StartsWith("::", StringComparison.Ordinal))
            return false;
        var trash = TrashPath;
        if (trash is not null && PathText.IsSameOrInside(path, trash)) return false;
        var trimmed = Normalize(path);
        // Normalized on both sides so "D:\Work\" and "D:\Work" count as the same entry.
        return !Roots.Any(root => string.Equals(Normalize(root.FullPath), trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Adds the pinnable ones of <paramref name="paths"/> to the favorites; whether anything was added.</summary>
    public bool Pin(IEnumerable<string> paths)
    {
        lock (_favoritesLock)
        {
            // Reread from settings under the lock rather than taken from _favorites, so each edit
            // starts from the last saved list.
            var favorites = ReadFavorites(_settings).ToList();
            var pinned = false;
            // CanPin sees the trimmed path, the same form stored and compared against.
            foreach (var path in paths.Select(Path.TrimEndingDirectorySeparator).Where(CanPin))
            {
                // Also skips duplicates within paths itself, since each added path joins the list.
                if (favorites.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
                favorites.Add(path);
                pinned = true;
            }
            if (pinned) SaveFavorites(favorites);
            return pinned;
        }
    }

    public void Unpin(string path)
    {
        lock (_favoritesLock)
        {
            var favorites = ReadFavorites(_settings).ToList();
            if (favorites.RemoveAll(favorite => string.Equals(favorite, Path.TrimEndingDirectorySeparator(path), StringComparison.OrdinalIgnoreCase)) > 0)
                SaveFavorites(favorites);
        }
    }

    /// <summary>Moves a favorite to the place of another one: what dropping it on that one means.</summary>
    public void MoveFavorite(string path, string toPlaceOf)
    {
        lock (_favoritesLock)
        {
            var favorites = ReadFavorites(_settings).ToList();
            var from = favorites.FindIndex(favorite => string.Equals(favorite, path, StringComparison.OrdinalIgnoreCase));
            var to = favorites.FindIndex(favorite => string.Equals(favorite, toPlaceOf, StringComparison.OrdinalIgnoreCase));
            // Same index is no move; an unknown path on either side leaves the order unchanged.
            if (from < 0 || to < 0 || from == to) return;
            var moved = favorites[from];
            favorites.RemoveAt(from);
            // Inserting at the target's old index after the removal puts a favorite dragged down
            // after its target, and one dragged up before it: with [A,B,C], moving A to C gives
            // [B,C,A].
            favorites.Insert(to, moved);
            SaveFavorites(favorites);
        }
    }

    private void SaveFavorites(IReadOnlyList<string> favorites)
    {
        // Set before Publish, which composes from Favorites.
        _favorites = favorites;
        // Requires _settings; Pin, Unpin and MoveFavorite only reach here with a list read from
        // settings.
        _settings!.Save(_settings.Load() with { Favorites = favorites });
        // No disk check here, so the sidebar updates at once; the recheck marks missing ones
        // afterwards.
        Publish(null, false);
        // The new favorites are checked on disk in the background.
        RecheckFavorites();
    }

    /// <summary>The icon a navigation bar button shows for the place at <paramref name="path"/>.</summary>
    public FileIcon GetFolderIcon(string path)
        => _snapshot.IconsByPath.GetValueOrDefault(Normalize(path), FileIcon.Folder);

    /// <summary>What a volume is called, if <paramref name="path"/> is one: what the window title says instead of the drive letter.</summary>
    public string? GetRootDisplayName(string path) => Roots.FirstOrDefault(root => root.IsDriveOrVolume
        && string.Equals(Normalize(root.FullPath), Normalize(path), StringComparison.OrdinalIgnoreCase))?.DisplayName;

    /// <summary>Place or tag that <paramref name="path"/> is inside: its path and its name, for a drop onto the sidebar to act on.</summary>
    public (string Path, string Name)? GetNamedPlace(string path) => Roots.Where(root =>
        root.Kind is > RootLocationKind.Volume and <= RootLocationKind.Trash or RootLocationKind.Tag)
            .Where(root => PathText.IsSameOrInside(path, root.FullPath))
            .Select(root => ((string Path, string Name)?)(root.FullPath, root.DisplayName))
            .FirstOrDefault();

    /// <summary>A cloud service's folder, which gets its own little info box by the path bar.</summary>
    public static bool IsCloud(RootLocationKind kind)
        => kind is RootLocationKind.GoogleDrive or RootLocationKind.OneDrive or RootLocationKind.Dropbox or RootLocationKind.ICloudDrive;

    /// <summary>The service <paramref name="path"/> is inside, if it is one's folder.</summary>
    public RootLocation? CloudRootFor(string path) => Roots.FirstOrDefault(root => IsCloud(root.Kind) && PathText.IsSameOrInside(path, root.FullPath));

    /// <summary>The little info box of <paramref name="cloud"/>: one to a folder, so the box stays where it was while navigating the same service.</summary>
    public CloudInfoViewModel CloudInfoFor(RootLocation cloud)
    {
        // Keyed by path, so one box per cloud folder survives snapshot swaps that create new
        // RootLocation objects.
        lock (_clouds)
            return _clouds.TryGetValue(cloud.FullPath, out var info) ? info : _clouds[cloud.FullPath] = new CloudInfoViewModel(_platform, cloud);
    }

    /// <summary>The trash folder, if this platform has one.</summary>
    public string? TrashPath => Roots.FirstOrDefault(root => root.Kind is RootLocationKind.Trash)?.FullPath;

    public void Dispose() => _watch.Dispose();

    // Without trailing separators, except for a root that is nothing else.
    private static string Normalize(string path)
    {
        var trimmed = path.TrimEnd('/', '\\');
        // A path made only of separators, such as "/", keeps its first character rather than
        // becoming empty; an empty path throws here.
        return trimmed.Length != 0 ? trimmed : path[..1];
    }

    private sealed class Snapshot(IReadOnlyList<RootLocation> places, IReadOnlyList<RootLocation> roots)
    {
        public IReadOnlyList<RootLocation> Places { get; } = places;
        public IReadOnlyList<RootLocation> Roots { get; } = roots;
        // Precomputed, so looking up an icon is a dictionary lookup.
        public Dictionary<string, FileIcon> IconsByPath { get; } = roots
            .DistinctBy(root => root.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(root => Normalize(root.FullPath), FileTypes.GetIcon, StringComparer.OrdinalIgnoreCase);
    }

    private readonly IPlatformService _platform;
    private readonly Func<string, bool> _directoryExists;
    /// <summary>
    /// Ordinal, unlike the other path comparisons, so paths differing only in case are stored and
    /// checked separately.
    /// </summary>
    private readonly ConcurrentDictionary<string,bool> _missing = new(StringComparer.Ordinal);
    private readonly IDisposable _watch;
    private bool _recheckAgain;
    private bool _rechecking;
    private readonly object _recheckLock = new();
    private Task _recheck = Task.CompletedTask;
    private readonly object _favoritesLock = new();
    private volatile IReadOnlyList<string> _favorites = [];
    private readonly Dictionary<string, CloudInfoViewModel> _clouds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Volatile so a reader on another thread sees a whole new snapshot, never a stale reference.
    /// </summary>
    private volatile Snapshot _snapshot;
    private readonly ITagService? _tags;
    private readonly ISettingsService? _settings;
}
