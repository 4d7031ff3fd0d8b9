using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure.Ai.Context;
using TorleVan.Infrastructure.FileSystem;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// The operating system's side of the app, written for Linux: the XDG user folders, the
/// freedesktop trash, <c>xdg-open</c>, desktop entries and <c>mimeapps.list</c>, and <c>gio</c>
/// for volumes and servers. On macOS it hands the trash to <see cref="MacTrash"/> and cloud
/// status to <see cref="MacCloudStatus"/>.
/// </summary>
public sealed class PlatformService : IPlatformService
{
    private readonly TrashRecord _record;
    private readonly XdgDirectories _dirs;
    private readonly string _home;

    public PlatformService(TrashRecord record)
        : this(record, XdgDirectories.FromEnvironment(),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify))
    {
    }

    internal PlatformService(TrashRecord record, XdgDirectories dirs, string home)
    {
        _record = record;
        _dirs = dirs;
        _home = home;
    }

    /// <summary>
    /// The folder the sidebar's trash shows: the home trash's files, or ~/.Trash on macOS. The
    /// composition root hands it to <see cref="RecordedTrashFileSystemService"/>.
    /// </summary>
    public string TrashPath => OperatingSystem.IsMacOS()
        ? Path.Combine(_home, ".Trash")
        : Path.Combine(_dirs.DataHome, "Trash", "files");

    private string GvfsFolder => Path.Combine(
        XdgDirectories.GetRootedEnvironmentPath("XDG_RUNTIME_DIR") ?? $"/run/user/{getuid()}", "gvfs");

    public IReadOnlyList<RootLocation> GetRootLocations()
    {
        var roots = new List<RootLocation> { new("Home", _home, RootLocationKind.Home) };
        var userDirs = UserDirs();
        foreach (var (key, kind) in UserFolderKinds)
        {
            // A user folder set to the home folder itself is switched off (xdg-user-dirs).
            var path = userDirs.GetValueOrDefault(key) ?? Path.Combine(_home, kind.ToString());
            if (Path.TrimEndingDirectorySeparator(path) != Path.TrimEndingDirectorySeparator(_home) && Directory.Exists(path))
                roots.Add(new(Path.GetFileName(Path.TrimEndingDirectorySeparator(path)), path, kind));
        }
        if (OperatingSystem.IsLinux())
        {
            roots.Add(new("File System", "/", RootLocationKind.Drive));
            foreach (var mount in Mounts().Where(IsVolume))
                roots.Add(new(Path.GetFileName(mount.Point), mount.Point, RootLocationKind.Volume,
                    IsEjectable: mount.Point.StartsWith("/media/", StringComparison.Ordinal) || mount.Point.StartsWith("/run/media/", StringComparison.Ordinal)));
            foreach (var share in ListDirectories(GvfsFolder))
                roots.Add(new(ShareName(Path.GetFileName(share)), share, RootLocationKind.Volume, IsEjectable: true));
        }
        try { Directory.CreateDirectory(TrashPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        roots.Add(new("Trash", TrashPath, RootLocationKind.Trash));
        return roots;
    }

    private static readonly (string Key, RootLocationKind Kind)[] UserFolderKinds =
    [
        ("XDG_DESKTOP_DIR", RootLocationKind.Desktop), ("XDG_DOCUMENTS_DIR", RootLocationKind.Documents),
        ("XDG_DOWNLOAD_DIR", RootLocationKind.Downloads), ("XDG_PICTURES_DIR", RootLocationKind.Pictures),
        ("XDG_MUSIC_DIR", RootLocationKind.Music), ("XDG_VIDEOS_DIR", RootLocationKind.Videos),
    ];

    /// <summary>The folders <c>user-dirs.dirs</c> names, as <c>XDG_DESKTOP_DIR="$HOME/Desktop"</c>.</summary>
    private Dictionary<string, string> UserDirs()
    {
        var dirs = new Dictionary<string, string>();
        foreach (var line in LinuxDefaultFileViewer.ReadLines(Path.Combine(_dirs.ConfigHome, "user-dirs.dirs")))
        {
            var at = line.IndexOf('=');
            if (line.StartsWith('#') || at < 0) continue;
            var value = line[(at + 1)..].Trim().Trim('"').Replace("$HOME", _home);
            if (Path.IsPathRooted(value)) dirs[line[..at].Trim()] = value;
        }
        return dirs;
    }

    /// <summary>"share on server" for a gvfs folder such as <c>smb-share:server=host,share=docs</c>.</summary>
    private static string ShareName(string folder)
    {
        var parts = folder[(folder.IndexOf(':') + 1)..].Split(',')
            .Select(part => part.Split('=', 2)).Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0], pair => pair[1]);
        return parts.TryGetValue("server", out var server)
            ? (parts.TryGetValue("share", out var share) ? $"{share} on {server}" : server)
            : folder;
    }

    /// <summary>Removable media (udisks mounts them under /media or /run/media), /mnt mounts and network shares.</summary>
    private static bool IsVolume(Mount mount) =>
        (mount.Point.StartsWith("/media/", StringComparison.Ordinal) || mount.Point.StartsWith("/run/media/", StringComparison.Ordinal)
            || mount.Point.StartsWith("/mnt/", StringComparison.Ordinal))
        && (mount.Source.StartsWith("/dev/", StringComparison.Ordinal) || mount.Type is "cifs" or "smb3" or "nfs" or "nfs4" or "fuse.sshfs");

    /// <summary>Checks the mount table and the gvfs folder every two seconds.</summary>
    public IDisposable WatchRootLocations(Action changed)
    {
        string State() => string.Join('\n', Mounts().Select(mount => mount.Point).Concat(ListDirectories(GvfsFolder)));
        var last = State();
        return new Timer(_ =>
        {
            var now = State();
            if (now == last) return;
            last = now;
            changed();
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    public async Task EjectAsync(string volumePath)
    {
        // A share that gio mounted is unmounted; a removable disk is ejected, which also powers it off.
        var inGvfs = volumePath.StartsWith(GvfsFolder + "/", StringComparison.Ordinal);
        await RunGioAsync("mount", inGvfs ? "-u" : "-e", volumePath);
    }

    /// <summary>Files, folders and links go through the system's opener: xdg-open on Linux.</summary>
    public void OpenWithDefaultApplication(string path)
    {
        using var process = Process.Start(OperatingSystem.IsLinux() ? new ProcessStartInfo("xdg-open", [path]) : new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>$TERMINAL, else the first of the usual terminals on PATH, started in the folder.</summary>
    public void OpenTerminal(string folder) =>
        Launch([Terminal()], folder);

    private static string Terminal() =>
        new[] { Environment.GetEnvironmentVariable("TERMINAL"), "x-terminal-emulator", "gnome-terminal", "konsole", "xfce4-terminal", "xterm" }
            .OfType<string>().FirstOrDefault(name => name.Length > 0 && FindOnPath(name) != null)
        ?? throw new InvalidOperationException("No terminal program was found.");

    public async Task<IReadOnlyList<ApplicationInfo>> GetApplicationsForAsync(string path)
    {
        if (!OperatingSystem.IsLinux()) return [];
        return await Task.Run(() =>
        {
            var entries = DesktopEntries.ForType(_dirs, DesktopEntries.MimeType(_dirs, path), out var defaultId);
            return entries.Select(entry => new ApplicationInfo(entry.Name, entry.Path, entry.Id == defaultId)
            {
                Icon = DesktopEntries.IconBytes(_dirs, _home, entry.Icon)
            }).ToList();
        });
    }

    /// <summary>A desktop entry runs its Exec line; any other program gets the file as its argument.</summary>
    public void OpenWith(string path, string applicationPath)
    {
        if (!applicationPath.EndsWith(".desktop", StringComparison.Ordinal))
        {
            Launch([applicationPath, path], null);
            return;
        }
        var entry = DesktopEntries.Read(applicationPath, Path.GetFileName(applicationPath))
            ?? throw new InvalidOperationException($"\"{Path.GetFileName(applicationPath)}\" is not an application.");
        var command = DesktopEntries.Command(entry, path);
        Launch(entry.Terminal ? [Terminal(), "-e", .. command] : command, null);
    }

    public bool CanSetDefaultApplication => OperatingSystem.IsLinux();

    /// <summary>
    /// Puts the application first for the file's type in the user's mimeapps.list. A program that
    /// isn't a desktop entry gets one of its own, as <c>userapp-NAME.desktop</c>.
    /// </summary>
    public Task SetDefaultApplicationAsync(string path, string applicationPath) => Task.Run(() =>
    {
        var applications = Path.Combine(_dirs.DataHome, "applications");
        var id = Path.GetFileName(applicationPath);
        if (!id.EndsWith(".desktop", StringComparison.Ordinal))
        {
            id = $"userapp-{Path.GetFileNameWithoutExtension(applicationPath)}.desktop";
            LinuxDefaultFileViewer.WriteAtomically(Path.Combine(applications, id),
                $"[Desktop Entry]\nType=Application\nName={Path.GetFileNameWithoutExtension(applicationPath)}\nExec={LinuxDefaultFileViewer.EscapeString(LinuxDefaultFileViewer.ExecProgram(applicationPath))} %f\nNoDisplay=true\n");
        }
        else if (!Path.GetFullPath(applicationPath).StartsWith(applications + "/", StringComparison.Ordinal)
            && !_dirs.DataDirs.Any(dir => Path.GetFullPath(applicationPath).StartsWith(Path.Combine(dir, "applications") + "/", StringComparison.Ordinal)))
        {
            // mimeapps.list names entries by id, so an entry from elsewhere is copied in first.
            Directory.CreateDirectory(applications);
            File.Copy(applicationPath, Path.Combine(applications, id), overwrite: true);
        }
        var type = DesktopEntries.MimeType(_dirs, path);
        var list = Path.Combine(_dirs.ConfigHome, "mimeapps.list");
        var lines = LinuxDefaultFileViewer.ReadLines(list);
        var ids = LinuxDefaultFileViewer.FolderDefaults(lines, "[Default Applications]", type).Where(other => other != id).Prepend(id).ToList();
        LinuxDefaultFileViewer.WriteAtomically(list, string.Join('\n', LinuxDefaultFileViewer.SetFolderDefaults(lines, ids, type)) + "\n");
    });

    public Task<byte[]?> GetApplicationIconAsync(string applicationPath) => Task.Run(() =>
        applicationPath.EndsWith(".desktop", StringComparison.Ordinal)
            ? DesktopEntries.IconBytes(_dirs, _home, DesktopEntries.Read(applicationPath, Path.GetFileName(applicationPath))?.Icon)
            : null);

    /// <summary>Linux has no system-wide Open With dialog to show.</summary>
    public bool TryShowOpenWithDialog(string path) => false;

    public Task<IReadOnlyList<TrashedItem>> MoveToTrashAsync(IReadOnlyList<string> paths) => Task.Run(() =>
    {
        var trashed = new List<TrashedItem>();
        foreach (var path in paths)
        {
            try
            {
                var original = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
                var trashPath = OperatingSystem.IsMacOS()
                    ? MacTrash.MoveToTrash(original) ?? throw new IOException($"\"{Path.GetFileName(original)}\" was not moved to the Trash.")
                    : OperatingSystem.IsLinux() ? MoveToFreedesktopTrash(original)
                    : throw new InvalidOperationException("The Recycle Bin can't be reached from here.");
                _record.Add(trashPath, original);
                trashed.Add(new TrashedItem(original, trashPath, DateTime.Now));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // What already moved is handed back with the error, so it can still be undone.
                throw new TrashFailedException(trashed, e.Message);
            }
        }
        return (IReadOnlyList<TrashedItem>)trashed;
    });

    /// <summary>Only Linux's and macOS's trash are reached from here.</summary>
    public bool CanMoveToTrash(string path)
    {
        if (OperatingSystem.IsMacOS()) return true;
        if (!OperatingSystem.IsLinux()) return false;
        try { return TrashFor(Path.GetFullPath(path)) != null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Nothing here needs a permission that the system grants separately.</summary>
    public bool HasFullDiskAccess() => true;

    public bool TryOpenFullDiskAccessSettings() => false;

    /// <summary>Erases the home trash and the trash folders of the mounted volumes, with their .trashinfo files.</summary>
    public Task EmptyTrashAsync()
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            throw new InvalidOperationException("The trash can't be emptied from here.");
        return Task.Run(() =>
        {
            var folders = new List<string> { TrashPath };
            if (OperatingSystem.IsLinux())
            {
                foreach (var trash in Mounts().SelectMany(mount => new[] { Path.Combine(mount.Point, ".Trash", getuid().ToString()), Path.Combine(mount.Point, $".Trash-{getuid()}") })
                    .Prepend(Path.GetDirectoryName(TrashPath)!))
                    folders.AddRange([Path.Combine(trash, "files"), Path.Combine(trash, "info")]);
            }
            foreach (var entry in folders.Distinct().SelectMany(ListEntries))
            {
                Delete(entry);
                _record.Remove(entry);
            }
        });
    }

    public async Task<CloudStatus> GetCloudStatusAsync(RootLocation cloud)
    {
        if (!OperatingSystem.IsMacOS())
            return new CloudStatus(cloud.DisplayName, CloudConnection.Unknown, "", 0, false, null, false, false);
        var (_, dump, _) = await RunAsync("/usr/bin/fileproviderctl", "dump");
        var state = MacCloudStatus.Parse(dump, Path.GetFileName(Path.TrimEndingDirectorySeparator(cloud.FullPath)));
        return new CloudStatus(MacCloudStatus.ProviderName(cloud), state?.Connection ?? CloudConnection.Unknown, state?.Message ?? "",
            state?.Errors ?? 0, state?.IsUpdating ?? false, state?.AppBundleId, state?.Connection == CloudConnection.Connected, false);
    }

    public Task ConnectCloudAsync(RootLocation cloud) =>
        throw new InvalidOperationException("Cloud clients are not started from here.");

    public Task DisconnectCloudAsync(RootLocation cloud) =>
        throw new InvalidOperationException("Cloud clients are not stopped from here.");

    /// <summary>Moves each item back where it came from, recreating its folder, and drops its .trashinfo.</summary>
    public Task RestoreFromTrashAsync(IReadOnlyList<TrashedItem> items) => Task.Run(() =>
    {
        foreach (var item in items)
        {
            if (Path.Exists(item.OriginalPath))
                throw new IOException($"\"{Path.GetFileName(item.OriginalPath)}\" can't be put back: {Path.GetDirectoryName(item.OriginalPath)} already holds an item of that name.");
            Directory.CreateDirectory(Path.GetDirectoryName(item.OriginalPath)!);
            Move(item.TrashPath, item.OriginalPath);
            _record.Remove(item.TrashPath);
            if (OperatingSystem.IsLinux())
                File.Delete(TrashedItem.FreedesktopInfoPath(item.TrashPath));
        }
    });

    public bool CanConnectToServer => OperatingSystem.IsLinux();

    /// <summary>Mounts the address with <c>gio mount</c> and returns the local folder gvfs gives it.</summary>
    public async Task<string> ConnectToServerAsync(Uri address)
    {
        var uri = address.AbsoluteUri;
        // Without a user name, gio is told to log in as a guest rather than ask on a terminal.
        var (code, _, error) = await RunAsync("gio", address.UserInfo.Length > 0 ? ["mount", uri] : ["mount", "-a", uri]);
        var (_, info, _) = await RunAsync("gio", "info", uri);
        var local = info.Split('\n').FirstOrDefault(line => line.StartsWith("local path: ", StringComparison.Ordinal));
        // A share that was already mounted makes gio mount fail, but still has its folder.
        if (local != null) return local["local path: ".Length..].Trim();
        throw new IOException(code != 0 && error.Trim().Length > 0 ? error.Trim() : $"\"{address}\" has no folder to open.");
    }

    // --- the freedesktop trash ---

    /// <summary>
    /// Moves an item into its trash under a free name, with the .trashinfo written first, as the
    /// trash specification asks, and returns where it went.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private string MoveToFreedesktopTrash(string path)
    {
        if (!Path.Exists(path)) throw new FileNotFoundException($"\"{Path.GetFileName(path)}\" is no longer there.", path);
        var (trash, top) = TrashFor(path) ?? throw new IOException($"\"{Path.GetFileName(path)}\" is on a disk without a trash.");
        Directory.CreateDirectory(Path.Combine(trash, "files"));
        Directory.CreateDirectory(Path.Combine(trash, "info"));
        var recorded = top == null ? path : Path.GetRelativePath(top, path);
        var name = Path.GetFileName(path);
        for (var n = 1; ; n++)
        {
            var candidate = n == 1 ? name : $"{Path.GetFileNameWithoutExtension(name)}.{n}{Path.GetExtension(name)}";
            var info = Path.Combine(trash, "info", candidate + ".trashinfo");
            var target = Path.Combine(trash, "files", candidate);
            if (Path.Exists(target)) continue;
            try
            {
                using var stream = new FileStream(info, FileMode.CreateNew, FileAccess.Write);
                stream.Write(Encoding.UTF8.GetBytes(
                    $"[Trash Info]\nPath={string.Join('/', recorded.Split('/').Select(Uri.EscapeDataString))}\nDeletionDate={DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}\n"));
            }
            catch (IOException) when (File.Exists(info)) { continue; }
            try { Move(path, target); }
            catch
            {
                File.Delete(info);
                throw;
            }
            return target;
        }
    }

    /// <summary>
    /// The home trash for items on the same mount as it; otherwise the volume's own
    /// <c>.Trash/UID</c> (when .Trash is a sticky folder) or <c>.Trash-UID</c>, with the volume's
    /// top folder. Null when the volume can't hold one.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private (string Trash, string? Top)? TrashFor(string path)
    {
        var home = Path.GetDirectoryName(TrashPath)!;
        Directory.CreateDirectory(home);
        var mounts = Mounts();
        var folder = Path.GetDirectoryName(path) ?? path;
        var top = MountOf(mounts, RealPaths.OfFolder(folder) ?? folder);
        if (top == MountOf(mounts, RealPaths.OfFolder(home) ?? home)) return (home, null);
        var shared = Path.Combine(top, ".Trash");
        if (Directory.Exists(shared) && new DirectoryInfo(shared).LinkTarget == null
            && File.GetUnixFileMode(shared).HasFlag(UnixFileMode.StickyBit))
        {
            var own = Path.Combine(shared, getuid().ToString());
            try
            {
                Directory.CreateDirectory(own, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                return (own, top);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        var single = Path.Combine(top, $".Trash-{getuid()}");
        try
        {
            Directory.CreateDirectory(single, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return (single, top);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // --- helpers ---

    private sealed record Mount(string Point, string Type, string Source);

    /// <summary>The mount table, from /proc/self/mountinfo (mount point is field 5, type and source follow the " - ").</summary>
    private static List<Mount> Mounts()
    {
        var mounts = new List<Mount>();
        try
        {
            foreach (var line in File.ReadAllLines("/proc/self/mountinfo"))
            {
                var fields = line.Split(' ');
                var dash = Array.IndexOf(fields, "-");
                if (fields.Length < 5 || dash < 0 || dash + 2 >= fields.Length) continue;
                mounts.Add(new Mount(Unescape(fields[4]), fields[dash + 1], Unescape(fields[dash + 2])));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return mounts;
    }

    /// <summary>mountinfo writes a space as \040, a tab \011, a newline \012 and a backslash \134.</summary>
    private static string Unescape(string field) =>
        System.Text.RegularExpressions.Regex.Replace(field, @"\\([0-7]{3})", match => ((char)Convert.ToInt32(match.Groups[1].Value, 8)).ToString());

    private static string MountOf(List<Mount> mounts, string path) => mounts
        .Select(mount => mount.Point)
        .Where(point => point == "/" || path == point || path.StartsWith(point + "/", StringComparison.Ordinal))
        .MaxBy(point => point.Length) ?? "/";

    private static IEnumerable<string> ListDirectories(string folder)
    {
        try { return Directory.Exists(folder) ? Directory.GetDirectories(folder) : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private static IEnumerable<string> ListEntries(string folder) =>
        Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder) : [];

    private static void Move(string from, string to)
    {
        if (Directory.Exists(from) && new DirectoryInfo(from).LinkTarget == null) Directory.Move(from, to);
        else File.Move(from, to);
    }

    private static void Delete(string path)
    {
        if (Directory.Exists(path) && new DirectoryInfo(path).LinkTarget == null) Directory.Delete(path, recursive: true);
        else File.Delete(path);
    }

    internal static string? FindOnPath(string name) => name.Contains('/')
        ? (File.Exists(name) ? name : null)
        : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name)).FirstOrDefault(File.Exists);

    /// <summary>Starts a program and leaves it running.</summary>
    private static void Launch(IReadOnlyList<string> command, string? workingDirectory)
    {
        var start = new ProcessStartInfo(command[0]) { UseShellExecute = false };
        foreach (var argument in command.Skip(1)) start.ArgumentList.Add(argument);
        if (workingDirectory != null) start.WorkingDirectory = workingDirectory;
        using var process = Process.Start(start);
    }

    private static async Task RunGioAsync(params string[] arguments)
    {
        var (code, _, error) = await RunAsync("gio", arguments);
        if (code != 0) throw new IOException(error.Trim().Length > 0 ? error.Trim() : $"gio {arguments[0]} failed.");
    }

    /// <summary>Runs a helper to its end with no input, as (exit code, output, errors).</summary>
    private static async Task<(int Code, string Output, string Error)> RunAsync(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        Process process;
        try { process = Process.Start(start)!; }
        catch (Win32Exception e) { throw new IOException($"{program} could not be run: {e.Message}", e); }
        using (process)
        {
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return (process.ExitCode, await output, await error);
        }
    }

    [DllImport("libc")]
    private static extern uint getuid();
}
