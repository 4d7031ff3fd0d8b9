using System.IO.Enumeration;
using System.Text;

namespace TorleVan.Infrastructure.Platform;

/// <summary>An application's desktop entry: its id, file and the keys of its [Desktop Entry] group.</summary>
internal sealed record DesktopEntry(string Id, string Path, string Name, string Exec, string? Icon, bool Terminal, IReadOnlyList<string> MimeTypes);

/// <summary>
/// Which applications open a file on Linux: the file's MIME type from shared-mime-info's
/// <c>globs2</c> and <c>subclasses</c>, then the desktop entries in the XDG data folders and the
/// associations of the <c>mimeapps.list</c> files (desktop-entry and mime-apps specifications).
/// </summary>
internal static class DesktopEntries
{
    /// <summary>The type whose glob in <c>mime/globs2</c> matches the name with the highest weight, then the longest glob.</summary>
    public static string MimeType(XdgDirectories dirs, string path)
    {
        if (Directory.Exists(path)) return LinuxDefaultFileViewer.FolderType;
        var name = System.IO.Path.GetFileName(path);
        string? best = null;
        var (bestWeight, bestLength) = (-1, -1);
        var seen = new HashSet<(string, string)>();
        foreach (var line in DataFolders(dirs).SelectMany(dir => LinuxDefaultFileViewer.ReadLines(System.IO.Path.Combine(dir, "mime", "globs2"))))
        {
            // weight:type:glob[:flags], where the flag "cs" makes the glob case-sensitive; the
            // flagless copy that follows a case-sensitive glob is skipped as already read.
            var parts = line.Split(':');
            if (line.StartsWith('#') || parts.Length < 3 || !int.TryParse(parts[0], out var weight) || !seen.Add((parts[1], parts[2]))) continue;
            if (!FileSystemName.MatchesSimpleExpression(parts[2], name, ignoreCase: !(parts.Length > 3 && parts[3].Contains("cs")))) continue;
            if (weight > bestWeight || weight == bestWeight && parts[2].Length > bestLength)
                (best, bestWeight, bestLength) = (parts[1], weight, parts[2].Length);
        }
        if (best != null) return best;
        // No name matches: a file with no zero byte at its start is taken for text.
        try
        {
            using var stream = File.OpenRead(path);
            var start = new byte[512];
            var read = stream.Read(start);
            return Array.IndexOf(start, (byte)0, 0, read) < 0 ? "text/plain" : "application/octet-stream";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return "application/octet-stream"; }
    }

    /// <summary>
    /// The applications for a type and the types it is a kind of, the default first, then the
    /// added associations, then every entry that lists the type; removed associations left out.
    /// </summary>
    public static List<DesktopEntry> ForType(XdgDirectories dirs, string type, out string? defaultId)
    {
        var types = new List<string> { type };
        var parents = DataFolders(dirs).SelectMany(dir => LinuxDefaultFileViewer.ReadLines(System.IO.Path.Combine(dir, "mime", "subclasses")))
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(pair => pair.Length == 2).ToList();
        for (var i = 0; i < types.Count; i++)
            types.AddRange(parents.Where(pair => pair[0] == types[i] && !types.Contains(pair[1])).Select(pair => pair[1]));
        // Every text type is also plain text.
        if (type.StartsWith("text/", StringComparison.Ordinal) && !types.Contains("text/plain")) types.Add("text/plain");

        var installed = Installed(dirs);
        var lists = MimeAppsLists(dirs).Select(LinuxDefaultFileViewer.ReadLines).ToList();
        IEnumerable<string> Associated(string section) =>
            types.SelectMany(each => lists.SelectMany(lines => LinuxDefaultFileViewer.FolderDefaults(lines, section, each)));
        var removed = Associated("[Removed Associations]").ToHashSet();
        defaultId = Associated("[Default Applications]")
            .Concat(DataFolders(dirs).SelectMany(dir => LinuxDefaultFileViewer.FolderDefaults(
                LinuxDefaultFileViewer.ReadLines(System.IO.Path.Combine(dir, "applications", "defaults.list")), "[Default Applications]", type)))
            .Concat(DataFolders(dirs).SelectMany(dir => LinuxDefaultFileViewer.FolderDefaults(
                LinuxDefaultFileViewer.ReadLines(System.IO.Path.Combine(dir, "applications", "mimeinfo.cache")), "[MIME Cache]", type)))
            .FirstOrDefault(id => installed.GetValueOrDefault(id) != null);
        var listing = installed.Values.OfType<DesktopEntry>()
            .Where(entry => entry.MimeTypes.Any(types.Contains))
            .OrderBy(entry => types.FindIndex(entry.MimeTypes.Contains)).ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(entry => entry.Id);
        return new[] { defaultId }.OfType<string>()
            .Concat(Associated("[Added Associations]"))
            .Concat(listing.Where(id => !removed.Contains(id)))
            .Distinct()
            .Select(id => installed.GetValueOrDefault(id))
            .OfType<DesktopEntry>()
            .ToList();
    }

    /// <summary>
    /// Every desktop entry by id (its path under <c>applications</c>, '/' made '-'); the data
    /// folder that comes first wins, and a hidden or broken entry there hides the others.
    /// </summary>
    private static Dictionary<string, DesktopEntry?> Installed(XdgDirectories dirs)
    {
        var entries = new Dictionary<string, DesktopEntry?>();
        foreach (var applications in DataFolders(dirs).Select(dir => System.IO.Path.Combine(dir, "applications")).Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(applications, "*.desktop", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                var id = System.IO.Path.GetRelativePath(applications, file).Replace('/', '-');
                if (!entries.ContainsKey(id)) entries[id] = Read(file, id);
            }
        }
        return entries;
    }

    /// <summary>The application a desktop file describes, or null for one that is hidden, not an application, or whose TryExec program is missing.</summary>
    public static DesktopEntry? Read(string file, string id)
    {
        var keys = new Dictionary<string, string>();
        var inEntry = false;
        try
        {
            foreach (var line in LinuxDefaultFileViewer.ReadLines(file).Select(line => line.Trim()))
            {
                if (line.StartsWith('[')) inEntry = line == LinuxDefaultFileViewer.EntrySection;
                else if (inEntry && !line.StartsWith('#') && line.IndexOf('=') is var at and > 0)
                    keys.TryAdd(line[..at].Trim(), Unescape(line[(at + 1)..].Trim()));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        if (keys.GetValueOrDefault("Type") != "Application" || keys.GetValueOrDefault("Hidden") == "true"
            || !keys.TryGetValue("Exec", out var exec)
            || keys.TryGetValue("TryExec", out var tryExec) && PlatformService.FindOnPath(tryExec) == null)
            return null;
        return new DesktopEntry(id, file, keys.GetValueOrDefault("Name") ?? id, exec, keys.GetValueOrDefault("Icon"),
            keys.GetValueOrDefault("Terminal") == "true",
            keys.GetValueOrDefault("MimeType", "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// The Exec line as a command for one file: quoted words undone, %f/%F the path, %u/%U its URL,
    /// %i the icon, %c the name, %k the entry's file, %% a percent sign, other codes dropped; the
    /// path is added at the end when the line takes no file.
    /// </summary>
    public static List<string> Command(DesktopEntry entry, string file)
    {
        var command = new List<string>();
        var tookFile = false;
        foreach (var word in Words(entry.Exec))
        {
            switch (word)
            {
                case "%f" or "%F": command.Add(file); tookFile = true; continue;
                case "%u" or "%U": command.Add(new Uri(file).AbsoluteUri); tookFile = true; continue;
                case "%i": if (entry.Icon != null) command.AddRange(["--icon", entry.Icon]); continue;
            }
            var text = new StringBuilder();
            for (var i = 0; i < word.Length; i++)
            {
                if (word[i] != '%' || i + 1 == word.Length) { text.Append(word[i]); continue; }
                switch (word[++i])
                {
                    case '%': text.Append('%'); break;
                    case 'f' or 'F': text.Append(file); tookFile = true; break;
                    case 'u' or 'U': text.Append(new Uri(file).AbsoluteUri); tookFile = true; break;
                    case 'c': text.Append(entry.Name); break;
                    case 'k': text.Append(entry.Path); break;
                }
            }
            if (text.Length > 0) command.Add(text.ToString());
        }
        if (!tookFile) command.Add(file);
        return command;
    }

    /// <summary>Splits an Exec line at blanks outside double quotes; inside them a backslash keeps the next character.</summary>
    private static List<string> Words(string exec)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        var (quoted, started) = (false, false);
        for (var i = 0; i < exec.Length; i++)
        {
            var c = exec[i];
            if (quoted && c == '\\' && i + 1 < exec.Length) word.Append(exec[++i]);
            else if (c == '"') (quoted, started) = (!quoted, true);
            else if (!quoted && c is ' ' or '\t')
            {
                if (started || word.Length > 0) words.Add(word.ToString());
                (word, started) = (new StringBuilder(), false);
            }
            else word.Append(c);
        }
        if (started || word.Length > 0) words.Add(word.ToString());
        return words;
    }

    /// <summary>The escapes of a desktop-entry string: \s, \n, \t, \r and \\.</summary>
    private static string Unescape(string value)
    {
        if (!value.Contains('\\')) return value;
        var text = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] != '\\' || i + 1 == value.Length) { text.Append(value[i]); continue; }
            text.Append(value[++i] switch { 's' => ' ', 'n' => '\n', 't' => '\t', 'r' => '\r', var other => other });
        }
        return text.ToString();
    }

    /// <summary>A PNG of the icon an entry names: its own path, else the hicolor theme's, else pixmaps.</summary>
    public static byte[]? IconBytes(XdgDirectories dirs, string home, string? icon)
    {
        if (string.IsNullOrEmpty(icon)) return null;
        var bases = new[] { System.IO.Path.Combine(dirs.DataHome, "icons"), System.IO.Path.Combine(home, ".icons") }
            .Concat(dirs.DataDirs.Select(dir => System.IO.Path.Combine(dir, "icons")));
        var candidates = System.IO.Path.IsPathRooted(icon)
            ? [icon]
            : new[] { "48x48", "64x64", "32x32", "128x128", "256x256", "24x24", "16x16" }
                .SelectMany(size => bases.Select(folder => System.IO.Path.Combine(folder, "hicolor", size, "apps", icon + ".png")))
                .Concat(dirs.DataDirs.Select(dir => System.IO.Path.Combine(dir, "pixmaps", icon + ".png")));
        try
        {
            return candidates.FirstOrDefault(path => path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && File.Exists(path)) is { } found
                ? File.ReadAllBytes(found)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static IEnumerable<string> DataFolders(XdgDirectories dirs) => dirs.DataDirs.Prepend(dirs.DataHome);

    /// <summary>The mimeapps.list files in the order they count: the desktops' own lists before the plain one, config before data.</summary>
    private static IEnumerable<string> MimeAppsLists(XdgDirectories dirs) =>
        dirs.ConfigDirs.Prepend(dirs.ConfigHome)
            .Concat(DataFolders(dirs).Select(dir => System.IO.Path.Combine(dir, "applications")))
            .SelectMany(dir => LinuxDefaultFileViewer.MimeAppsLists(dirs, dir));
}
