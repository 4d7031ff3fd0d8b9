using System.IO;
using System.Text;
using TorleVan.Core.Abstractions;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// The XDG state one user has: where their settings live and which folder is which.
/// Read only once a <see cref="LinuxDefaultFileViewer"/> is made.
/// </summary>
internal sealed record XdgDirectories(
    string ConfigHome,
    IReadOnlyList<string> ConfigDirs,
    string DataHome,
    IReadOnlyList<string> DataDirs,
    IReadOnlyList<string> CurrentDesktops)
{
    public static XdgDirectories FromEnvironment()
    {
        var home = Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
        return new XdgDirectories(
            GetRootedEnvironmentPath("XDG_CONFIG_HOME") ?? Path.Combine(home, ".config"),
            GetEnvironmentPathList("XDG_CONFIG_DIRS", ':') ?? ["/etc/xdg"],
            GetRootedEnvironmentPath("XDG_DATA_HOME") ?? Path.Combine(home, ".local", "share"),
            GetEnvironmentPathList("XDG_DATA_DIRS", ':') ?? ["/usr/local/share", "/usr/share"],
            GetEnvironmentPathList("XDG_CURRENT_DESKTOP", ':') is { } desktops
                ? [.. desktops.Where(name => !name.Contains('/') && !name.Contains("..", StringComparison.Ordinal))]
                : []);
    }

    internal static string? GetRootedEnvironmentPath(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // An empty or relative value is treated as unset, which makes the caller use the XDG
        // default.
        return value is { Length: > 0 } && Path.IsPathRooted(value) ? value : null;
    }

    /// <summary>
    /// The directories in <paramref name="name"/>, listed by the character that separates them,
    /// or <c>null</c> if that leaves none.
    /// </summary>
    internal static IReadOnlyList<string>? GetEnvironmentPathList(string name, char separator)
    {
        var entries = (Environment.GetEnvironmentVariable(name) ?? "")
            .Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => name == "XDG_CURRENT_DESKTOP" || Path.IsPathRooted(part))
            .ToArray();
        return entries.Length == 0 ? null : entries;
    }
}

/// <summary>
/// Makes the app the default viewer for folders on Linux, by pointing the <c>inode/directory</c>
/// entry of the user's <c>mimeapps.list</c> (and of the current desktops' <c>*-mimeapps.list</c>
/// in <c>XDG_CONFIG_HOME</c> that already name a folder viewer) at a desktop entry that runs
/// this executable.
///
/// Only the app's own executable, or the AppImage it runs from, can be chosen; a copy run from
/// an AppImage's <c>/tmp/.mount_*</c> directory without a usable AppImage path can't.
///
/// The viewer the system falls back to is looked up in the user's and the system's
/// <c>*-mimeapps.list</c> and <c>mimeapps.list</c> files, <c>applications/defaults.list</c>
/// and <c>applications/mimeinfo.cache</c>.
/// </summary>
public sealed class LinuxDefaultFileViewer : IDefaultFileViewer
{
    internal const string DesktopId = "torlevan-default.desktop";
    internal const string FolderType = "inode/directory";

    /// <summary>
    /// Written into the desktop entry so the app can tell that the file is its own.
    /// </summary>
    internal const string MarkerKey = "X-TorleVan-Default";
    private const string DefaultsSection = "[Default Applications]";
    internal const string EntrySection = "[Desktop Entry]";
    private const string TryExecKey = "TryExec=";

    private readonly XdgDirectories _dirs;
    private readonly string? _appPath;

    internal LinuxDefaultFileViewer(XdgDirectories dirs, string? appPath)
    {
        _dirs = dirs;
        _appPath = appPath;
    }

    public static LinuxDefaultFileViewer ForThisApp() =>
        new(XdgDirectories.FromEnvironment(), AppPath(
            Environment.GetEnvironmentVariable("APPIMAGE"),
            Environment.GetEnvironmentVariable("APPDIR"),
            Environment.ProcessPath));

    internal static string? AppPath(string? appImage, string? appDir, string? processPath)
    {
        static bool IsUsable(string path) => path.StartsWith('/') && !path.Contains('%')
            && path.All(c => !char.IsControl(c));
        // A process whose file isn't named TorleVan, such as the dotnet host, is never chosen. A
        // path with '%' or control characters would be misread on the Exec line.
        if (processPath == null || Path.GetFileName(processPath) != "TorleVan" || !IsUsable(processPath))
            return null;
        // When the process runs from inside APPDIR, only the AppImage file outlives the mount, so
        // it is used if it exists; otherwise nothing is used.
        if (!string.IsNullOrEmpty(appDir) && appDir.StartsWith('/') &&
            processPath.StartsWith(Path.TrimEndingDirectorySeparator(appDir) + "/", StringComparison.Ordinal))
        {
            return !string.IsNullOrEmpty(appImage) && IsUsable(appImage) && File.Exists(appImage) ? appImage : null;
        }
        // A path under an AppImage mount disappears when the app exits, so it can't be the
        // default.
        return processPath.StartsWith("/tmp/.mount_", StringComparison.Ordinal) ? null : processPath;
    }

    public bool CanBecomeDefault => _appPath != null;

    public string SystemViewerName => FallbackName() ?? "";

    private string UserMimeApps => Path.Combine(_dirs.ConfigHome, "mimeapps.list");
    /// <summary>
    /// Desktop lists with no folder entry are left out, so making the app default doesn't add one
    /// where there was none. The user's mimeapps.list is always included, and it comes last.
    /// </summary>
    private IEnumerable<string> UserListsForFolders() =>
        _dirs.CurrentDesktops
            .Select(desktop => Path.Combine(_dirs.ConfigHome, $"{desktop.ToLowerInvariant()}-mimeapps.list"))
            .Where(list => FolderDefaults(ReadLines(list), DefaultsSection).Count > 0)
            .Append(UserMimeApps)
            .Distinct();
    private string OwnDesktopFile => Path.Combine(_dirs.DataHome, "applications", DesktopId);

    public bool IsDefault()
    {
        try
        {
            var first = UserListsForFolders()
                .Select(list => FolderDefaults(ReadLines(list), DefaultsSection))
                .FirstOrDefault(ids => ids.Count > 0);
            // Only the first list that names any folder viewer counts. When there is an app path,
            // the desktop entry must also still run this same executable, so an entry left over
            // from a moved or renamed copy isn't reported as default.
            return first is { Count: >= 1 } && first[0] == DesktopId &&
                   (_appPath == null || File.Exists(OwnDesktopFile) && TryExecIn(OwnDesktopFile) == _appPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    public void MakeDefault()
    {
        if (_appPath == null)
        {
            throw new IOException(
                "Only the TorleVan app itself (the AppImage or the TorleVan program) can be the default file manager.");
        }
        var desktopFile = OwnDesktopFile;
        // This is checked before anything is written, so the rollback below can tell whether this
        // call created the desktop entry.
        var existed = File.Exists(desktopFile);
        Change(() =>
        {
            // A file with this id but without the marker line belongs to someone else, and it is
            // never overwritten.
            if (existed && !IsOwnDesktopFile(desktopFile))
            {
                throw new IOException(
                    $"A file named {DesktopId} that TorleVan didn't make is already in {Path.GetDirectoryName(desktopFile)}. Rename or remove it first.");
            }
            WriteAtomically(desktopFile, DesktopFileText(_appPath));
        });
        try
        {
            Change(() =>
            {
                // The lists are fixed before writing starts, because writing the app's id could
                // change which desktop lists pass the "already names a folder viewer" filter while
                // the loop runs.
                foreach (var list in UserListsForFolders().ToList())
                {
                    var oldLines = ReadLines(list);
                    var rest = FolderDefaults(oldLines, DefaultsSection).Where(id => id != DesktopId);
                    // The app goes first and the other viewers keep their order behind it, so
                    // removing the app later gives back the previous default. Example:
                    // "a.desktop;torlevan-default.desktop;" becomes
                    // "torlevan-default.desktop;a.desktop;".
                    var merged = rest.Prepend(DesktopId).ToList();
                    WriteAtomically(list, string.Join('\n', SetFolderDefaults(oldLines, merged)) + "\n");
                }
            });
        }
        catch (IOException)
        {
            // Undoing is best effort and must not hide the first failure, so a failing removal is
            // dropped and the original exception is rethrown. The desktop entry is deleted only if
            // this call created it, so a file made by an earlier call stays in place.
            try { RemoveFromLists(); } catch (IOException) { }
            if (!existed) TryDelete(desktopFile);
            throw;
        }
    }

    public void RestoreSystemDefault()
    {
        // Both the list cleanup and the file deletion are always attempted; the first error is
        // kept and rethrown after both have run.
        IOException? caught = null;
        try { RemoveFromLists(); } catch (IOException e) { caught = e; }
        try
        {
            Change(() =>
            {
                if (File.Exists(OwnDesktopFile) && IsOwnDesktopFile(OwnDesktopFile))
                    File.Delete(OwnDesktopFile);
            });
        }
        catch (IOException e) { caught ??= e; }
        if (caught != null) throw caught;
    }

    private void RemoveFromLists()
    {
        Change(() =>
        {
            IOException? caught = null;
            // Unlike UserListsForFolders, every desktop list is checked here, so the id is removed
            // even from a list whose only folder entry was the app's.
            foreach (var list in _dirs.CurrentDesktops
                         .Select(desktop => Path.Combine(_dirs.ConfigHome, $"{desktop.ToLowerInvariant()}-mimeapps.list"))
                         .Append(UserMimeApps)
                         .Distinct())
            {
                try
                {
                    var oldLines = ReadLines(list);
                    var oldIds = FolderDefaults(oldLines, DefaultsSection);
                    if (!oldIds.Contains(DesktopId)) continue;
                    WriteAtomically(list, string.Join('\n', SetFolderDefaults(oldLines,
                        oldIds.Where(id => id != DesktopId).ToList())) + "\n");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // One bad list doesn't stop the others from being cleaned up; only the first
                    // error is reported.
                    caught ??= e as IOException ?? new IOException(e.Message, e);
                }
            }
            if (caught != null) throw caught;
        });
    }

    internal static string DesktopFileText(string appPath) =>
        $"""
        {EntrySection}
        Type=Application
        Name=TorleVan
        GenericName=File Explorer
        Comment=Opens folders in TorleVan (made by its "Make TorleVan the default file manager")
        TryExec={EscapeString(appPath)}
        Exec={EscapeString(ExecProgram(appPath))} %f
        Icon=torlevan
        Terminal=false
        NoDisplay=true
        MimeType={FolderType};
        StartupWMClass=TorleVan
        {MarkerKey}=true

        """.Replace("\r\n", "\n");

    /// <summary>
    /// <paramref name="path"/>, quoted if a plain word split on spaces wouldn't still be it.
    /// </summary>
    internal static string ExecProgram(string path) =>
        path.Any(Reserved.Contains) ? QuoteArgument(path) : path;

    private const string Reserved = " \t\"'\\><~|&;$*?#()`";

    /// <summary>
    /// One arg for the shell rule <c>.desktop</c> files run programs by (desktop-entry-spec
    /// § The Exec key) — double quotes, the characters allowed inside them are escaped. The
    /// result is escaped again for the <c>Exec=</c> line's own string rules.
    /// </summary>
    private static string QuoteArgument(string path)
    {
        var argument = new StringBuilder("\"");
        foreach (var c in path)
        {
            // Inside double quotes these four characters keep a special meaning, so each gets a
            // backslash; EscapeString then doubles every backslash for the Exec line.
            if (c is '"' or '$' or '\\' or '`') argument.Append('\\');
            argument.Append(c);
        }
        return argument.Append('"').ToString();
    }

    /// <summary>
    /// Doubles the backslashes so the desktop-entry string rule (spec § Value encoding) reads
    /// the character the spec's key types say after undoing them.
    /// </summary>
    internal static string EscapeString(string value) => value.Replace("\\", "\\\\");

    private static string? TryExecIn(string desktopFile) =>
        ReadLines(desktopFile).Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith(TryExecKey, StringComparison.Ordinal))
            is { } line
            ? line[TryExecKey.Length..].Replace("\\\\", "\\")
            : null;

    private static bool IsOwnDesktopFile(string path) =>
        ReadLines(path).Any(line => line.Trim() == $"{MarkerKey}=true");

    /// <summary>
    /// The ids <paramref name="lines"/> say files of <paramref name="type"/> (the folder type unless given) open with in
    /// <paramref name="section"/>, in order, each only once.
    /// </summary>
    internal static List<string> FolderDefaults(IReadOnlyList<string> lines, string section, string type = FolderType)
    {
        var ids = new List<string>();
        var inSection = false;
        foreach (var fromFile in lines)
        {
            var line = fromFile.Trim();
            if (line.StartsWith('['))
            {
                inSection = line == section;
                continue;
            }
            if (!inSection || KeyOf(line) != type) continue;
            // The key can't contain '=', so everything after the first '=' is the value, even if
            // it holds more '=' signs.
            var value = line[(line.IndexOf('=') + 1)..];
            foreach (var id in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Repeated lines and repeated ids are merged, keeping each id where it first
                // appears.
                if (!ids.Contains(id)) ids.Add(id);
            }
        }
        return ids;
    }

    /// <summary>
    /// Rewrites <paramref name="lines"/> so <paramref name="type"/> (the folder type unless given) opens with <paramref name="ids"/>
    /// — where it was, one entry only, the section made if the list had none, and the entry left
    /// out when there are no ids — every other line, comment and set value untouched, and
    /// trailing blank lines dropped.
    /// </summary>
    internal static List<string> SetFolderDefaults(IReadOnlyList<string> lines, IReadOnlyList<string> ids, string type = FolderType)
    {
        var entry = ids.Count > 0 ? $"{type}={string.Join(';', ids)};" : null;
        var kept = new List<string>();
        var inSection = false;
        var at = -1;
        var written = false;
        foreach (var fromFile in lines)
        {
            var line = fromFile.Trim();
            if (line.StartsWith('['))
            {
                inSection = line == DefaultsSection;
                kept.Add(fromFile);
                // The entry is placed right after the first Default Applications header, which is
                // where a missing entry goes.
                if (inSection && at < 0) at = kept.Count;
                continue;
            }
            if (inSection && KeyOf(line) == type)
            {
                // Only the first folder line is replaced; any later duplicate is dropped, so the
                // section ends with one entry.
                if (!written && entry != null) kept.Add(entry);
                written = true;
                continue;
            }
            kept.Add(fromFile);
        }
        if (!written && entry != null)
        {
            if (at >= 0) kept.Insert(at, entry);
            else
            {
                // A blank line is added before the new section, unless the file is empty or
                // already ends with one.
                if (kept.Count > 0 && kept[^1].Trim().Length > 0) kept.Add("");
                kept.Add(DefaultsSection);
                kept.Add(entry);
            }
        }
        while (kept.Count > 0 && kept[^1].Trim().Length == 0) kept.RemoveAt(kept.Count - 1);
        return kept;
    }

    /// <summary>
    /// The key of <paramref name="line"/> — desktop ids, mime types, glob patterns and groups can't
    /// have `=` in them — or <c>null</c> for a comment or a line without one.
    /// </summary>
    private static string? KeyOf(string line) =>
        !line.StartsWith('#') && line.IndexOf('=') is var at and >= 0 ? line[..at].Trim() : null;

    private string? FallbackName()
    {
        try
        {
            var lists = new List<string>();
            foreach (var dir in new[] { _dirs.ConfigHome }.Concat(_dirs.ConfigDirs))
                lists.AddRange(MimeAppsLists(_dirs, dir));
            var dataDirs = new[] { _dirs.DataHome }.Concat(_dirs.DataDirs).ToList();
            foreach (var dir in dataDirs)
            {
                lists.AddRange(MimeAppsLists(_dirs, Path.Combine(dir, "applications")));
                lists.Add(Path.Combine(dir, "applications", "defaults.list"));
            }
            // Lists come first, user before system, then mimeinfo.cache; the first id whose
            // desktop file has a name wins.
            var ids = lists.SelectMany(list => FolderDefaults(ReadLines(list), DefaultsSection))
                .Concat(dataDirs.SelectMany(dir =>
                    FolderDefaults(ReadLines(Path.Combine(dir, "applications", "mimeinfo.cache")), "[MIME Cache]")));
            foreach (var id in ids)
            {
                // The app's own id is skipped because the fallback must be some other viewer.
                if (id == DesktopId) continue;
                var path = dataDirs
                    .Select(dir => FindDesktopFile(Path.Combine(dir, "applications"), id))
                    .FirstOrDefault(path => path != null);
                var name = path != null ? NameIn(path) : null;
                if (name != null) return name;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return null;
    }

    internal static IEnumerable<string> MimeAppsLists(XdgDirectories dirs, string dir) => dirs.CurrentDesktops
        .Select(desktop => Path.Combine(dir, $"{desktop.ToLowerInvariant()}-mimeapps.list"))
        .Append(Path.Combine(dir, "mimeapps.list"));

    /// <summary>
    /// The file a desktop-file id names in <paramref name="applications"/>, or else the one in the
    /// subdirectory named by the part of the id before its first dash, or <c>null</c>.
    /// </summary>
    private static string? FindDesktopFile(string applications, string id)
    {
        // An id with '/' or ".." could point outside the applications directory, so it is never
        // looked up.
        if (id.Contains('/') || id.Contains("..", StringComparison.Ordinal)) return null;
        var file = Path.Combine(applications, id);
        if (File.Exists(file)) return file;
        var dash = id.IndexOf('-');
        // Example: "kde-dolphin.desktop" is also looked for as "kde/dolphin.desktop".
        return dash > 0 && File.Exists(Path.Combine(applications, id[..dash], id[(dash + 1)..]))
            ? Path.Combine(applications, id[..dash], id[(dash + 1)..])
            : null;
    }

    /// <summary>
    /// The first <c>Name=</c> in a desktop entry's own section, or <c>null</c> if there is none
    /// or it is empty.
    /// </summary>
    private static string? NameIn(string desktopFile)
    {
        var inEntry = false;
        foreach (var line in ReadLines(desktopFile))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('['))
            {
                inEntry = trimmed == EntrySection;
                continue;
            }
            if (inEntry && KeyOf(trimmed) == "Name")
            {
                var name = trimmed[(trimmed.IndexOf('=') + 1)..].Trim();
                return name.Length > 0 ? name : null;
            }
        }
        return null;
    }

    /// <summary>
    /// The lines in <paramref name="path"/>, or none if there's no such file; a file over 1 MiB
    /// is refused.
    /// </summary>
    internal static List<string> ReadLines(string path)
    {
        if (!File.Exists(path)) return [];
        // 1 << 20 is 1,048,576 bytes.
        if (new FileInfo(path).Length > 1 << 20)
            throw new IOException($"{path} is too big to be a list of default apps.");
        // Splitting on '\n' leaves a trailing empty item when the file ends with a newline;
        // SetFolderDefaults drops it again.
        return File.ReadAllText(path).Replace("\r\n", "\n").Split('\n').ToList();
    }

    internal static void WriteAtomically(string path, string text)
    {
        // A link is written through to the file it points at, and what it points at that isn't
        // there is left as it is rather than replaced with an empty copy.
        var target = path;
        if (new FileInfo(path).LinkTarget != null)
        {
            target = File.ResolveLinkTarget(path, true)?.FullName ?? path;
            if (!File.Exists(target))
                throw new IOException($"{path} is a link to {target}, which isn't there; it was left as it is.");
        }
        var directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits beside the target so the move stays within one file system and
        // replaces the target in one step; the leading dot keeps it hidden, and the random name
        // keeps two writers from sharing one temporary file.
        var temp = Path.Combine(directory, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            if (!OperatingSystem.IsWindows() && File.Exists(target))
            {
#pragma warning disable CA1416 // Only runs on Unix, which is where the rest of this code does.
                // The new file takes the old one's permission bits, so replacing a list never
                // widens or narrows who can read it.
                File.SetUnixFileMode(temp, File.GetUnixFileMode(target));
#pragma warning restore CA1416
            }
            // Readers see either the whole old list or the whole new one, never a half-written
            // file; if the move fails, the finally block removes the temporary copy.
            File.Move(temp, target, overwrite: true);
        }
        finally { TryDelete(temp); }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void Change(Action change)
    {
        try
        {
            change();
        }
        catch (UnauthorizedAccessException e)
        {
            // Permission failures are turned into IOException so callers only have to handle one
            // exception type.
            throw new IOException(e.Message, e);
        }
    }
}
